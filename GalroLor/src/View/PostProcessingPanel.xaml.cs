/*
 * Code-behind for a post-processing panel that exposes fixed tooltip texts to its bindings, takes
 * its data context from the FliProCameraManager singleton, and filters keyboard input for the
 * difference-factor boxes. Bindings reach this control through the pp member of an anonymous data
 * context, next to the active camera and the manager. When the panel becomes visible, a background
 * thread waits briefly and then calls NotifyVisibilityChangeActionProc on the UI thread. The
 * flat-field handler changes only the manager's status message, before the press itself is
 * processed.
 */
using DrataNo;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for PostProcessingPanel.xaml
    /// </summary>
    public partial class PostProcessingPanel : CalteBex.Mvvm.ObservableUserControl
    {
        #region Private member variables

        /// <summary>
        /// Singleton taken in the constructor; the flat-field handler reads it and the data context
        /// exposes it.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        private SolbeRio.TestViewModel.TesterRoutinesViewModel trvm = null;

        #endregion

        #region tool tip strings

        private const string TOOL_TIP_APPLY_FLAT_FILES = "Apply the Flat Files on the current image using the formula:\n" +
            "Image pixel = (Image Pixel) * (Flat File Mean) / (Corresponding Flat Pixel)";
        private const string TOOL_TIP_CORRECTED_HIGH_THRESHOLD = "Use the following rules:\n" +
            "   Corrected High <= Threshold: Use Corrected High\n" +
            "   Corrected High > Threshold: Use Corrected Low";
        private const string TOOL_TIP_HIGH_ABOVE_LOW_BELOW = "Use the following rules:\n" +
            "   (Corrected High <= Threshold) and (Corrected Low <= Threshold): Use Corrected High\n" +
            "   (Corrected High <= Threshold) and (Corrected Low > Threshold): Use Corrected Low\n" +
            "   (Corrected High > Threshold) and (Corrected Low <= Threshold): Use Corrected High\n" +
            "   (Corrected High > Threshold) and (Corrected Low > Threshold): Use Corrected Low";
        private const string TOOL_TIP_HIGH_BELOW_DIFF_LOW_HIGH_GREATER_THAN_X =
            "Use the following rules:\n" +
            "   (Corrected High <= Threshold) and (Corrected Low - Corrected High > X): Use Corrected Low\n" +
            "   (Corrected High <= Threshold) and (Corrected Low - Corrected High <= X): Use Corrected High\n" +
            "   Corrected High > Threshold: Use Corrected Low";
        private const string TOOL_TIP_HIGH_FLAT_FILE = "The High Flat file to be used to Correct the High Gain File.";
        private const string TOOL_TIP_HIGH_GAIN_DIFF_FACTOR = "The value to be added to each pixel when subtracting " +
            "the reference file from the high gain image.";
        private const string TOOL_TIP_HIGH_REFERENCE_FILE = "The High Reference file to be used to Correct the High Gain File.";
        private const string TOOL_TIP_LOW_FLAT_FILE = "The Low Flat file to be used to Correct the Low Gain File.";
        private const string TOOL_TIP_LOW_GAIN_DIFF_FACTOR = "The value to be added to each pixel when subtracting " +
            "the reference file from the low gain image.";
        private const string TOOL_TIP_LOW_REFERENCE_FILE = "The Low Reference file to be used to Correct the Low Gain File.";
        private const string TOOL_TIP_MERGE_LOW_GAIN = "Replaces Low Gain image from the camera with all the pixels recalculated using the Merge equation.";
        private const string TOOL_TIP_ORIGINAL_HIGH_THRESHOLD = "Use the following rules:\n" +
            "   Original High <= Threshold: Use Corrected High\n" +
            "   Original High > Threshold: Use Corrected Low";
        private const string TOOL_TIP_SUBTRACT_REFERENCE_FILES = "Subtract the given Reference Files from the current image\n" +
            "to eliminate Fixed Pattern Noise (FPN).";
        private const string TOOL_TIP_SUBTRACT_REFERENCE_MERGE_ALGORITHM = "The algorithms that can be to create the Merged image\n" +
            "from the corrected High and Low Gain Images.";
        private const string TOOL_TIP_USE_API_FOR_MERGE = "Use the API to do Merge (DSNU and PRNU files can be set from the Stream Tab).";
        private const string TOOL_TIP_USE_DIFFERENCE_FACTORS = "Use the given difference factors when doing Reference subtraction.";

        /// <summary>
        /// Read-only wrappers let XAML bind to the constant tooltip texts through the pp member of
        /// the data context.
        /// </summary>
        public string CorrectedHighThresholdToolTip
        {
            get { return TOOL_TIP_CORRECTED_HIGH_THRESHOLD; }
        }

        public string HighAboveLowBelowToolTip
        {
            get { return TOOL_TIP_HIGH_ABOVE_LOW_BELOW; }
        }

        public string HighBelowDiffLowHighGreaterThanXToolTip
        {
            get { return TOOL_TIP_HIGH_BELOW_DIFF_LOW_HIGH_GREATER_THAN_X; }
        }

        public string MergeLowGainToolTip
        {
            get { return TOOL_TIP_MERGE_LOW_GAIN; }
        }

        public string OriginalHighThresholdToolTip
        {
            get { return TOOL_TIP_ORIGINAL_HIGH_THRESHOLD; }
        }

        public string SubtractReferenceMergeAlgorithmToolTip
        {
            get { return TOOL_TIP_SUBTRACT_REFERENCE_MERGE_ALGORITHM; }
        }

        public string UseAPIForMergeToolTip
        {
            get { return TOOL_TIP_USE_API_FOR_MERGE; }
        }
        #endregion

        #region public methods
        public PostProcessingPanel()
        {
            InitializeComponent();
            fliProCameraManager = FliProCameraManager.Instance;
            // The members are named pp, ActiveCamera and fliProCameraManager. ActiveCamera is the
            // value captured now, so a later camera switch is not seen through that member.
            DataContext = new { pp = this, fliProCameraManager.ActiveCamera, fliProCameraManager };
            // The event fires on both showing and hiding; the handler acts only when the panel is
            // shown.
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(NotifyVisibleChangedProc);
        }

        #endregion

        #region private methods

        private void ApplyFlatFieldCorrection_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A preview event runs before the control handles the press, so the flag still holds
            // its state from before this click: set means the press will restore, clear means it
            // will apply.
            if(fliProCameraManager.ApplyFlatFieldCorrection)
            {
                fliProCameraManager.ApplyFlatFieldCorrectionMessage = "Restoring...";
            }
            else
            {
                fliProCameraManager.ApplyFlatFieldCorrectionMessage = "Applying Correction...";
            }
        }
 
        private void DiffFactor_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox txtText = (TextBox)sender;
            // An emptied box is reset to 0 when focus leaves, so the field is never left blank.
            if (String.IsNullOrEmpty(txtText.Text))
            {
                txtText.Text = "0";
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // The delay runs on its own thread so the UI thread is not blocked while waiting.
                System.Threading.Thread thread = new Thread(new ThreadStart(NotifyVisibilityChanged));
                thread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            // Waits 200 ms, then Dispatcher.Invoke runs the refresh on the UI thread and blocks
            // this thread until it finishes.
            Thread.Sleep(200);
            Dispatcher.Invoke(() =>
            {
                NotifyVisibilityChangeActionProc(null, null);
            });
        }

        /// <summary>
        /// Accepts digits, and a minus only as the first character: when the box is empty, or when
        /// the caret is at 0 and the text has no leading minus. With "12" and the caret at 0, "-"
        /// is accepted, giving "-12"; with "-12" it is rejected.
        /// </summary>
        private void NumberNegativeValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]+$");
            // Setting Handled to true drops the typed text.
            e.Handled = !regex.IsMatch(e.Text);
            if (e.Handled)
            {
                TextBox txtGainDiffFactorTextBox = (TextBox)sender;
                if (e.Text.Equals("-"))
                { 
                    if (String.IsNullOrEmpty(txtGainDiffFactorTextBox.Text) || 
                       ((txtGainDiffFactorTextBox.SelectionStart == 0) 
                        && (!txtGainDiffFactorTextBox.Text.StartsWith("-"))))
                    {
                        e.Handled = false;
                    }
                }
            }
        }

        #endregion
    }
}
