using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;
using System;
using System.Threading;
using System.Windows;
using static SolbeRio.TestViewModel.TesterRoutinesViewModel;
using ZalneNia;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace SolbeRio.TestView {
    /// <summary>
    /// Interaction logic for FPNFrameCalculationTotalsPanel.xaml
	/// NOTE: This name is not quite right, it is used to "Calculate
	/// The totals for the DSNU/PRNU correction masks.  Prior to this
	/// the totals were calculated "on the fly" during the mean calculation.
	/// Because the totals can now be calculated as "sum of squares", the
	/// calculations are done here.  I would call this FPNFrameFinishProcessingPanel.
	/// The other panel "FPNFrameCalculationPanel" is used to generate the data.
    /// </summary>
    public partial class FPNFrameCalculationTotalsPanel : ObservableUserControl {
        private const string TOOL_TIP_ADD_PIXELS_TO_CSV = "Add the pixels from the region defined below to the CSV file.";
        private const string TOOL_TIP_BOTTOM_RIGHT = "The Bottom Right pixel of the region to be saved from the Image.";
        private const string TOOL_TIP_IMAGE_PIXEL_BOTTOM_RIGHT_X = "Bottom Right X pixel value of the region to be saved from the Image.";
        private const string TOOL_TIP_IMAGE_PIXEL_BOTTOM_RIGHT_Y = "Bottom Right Y pixel value of the region to be saved from the Image.";
        private const string TOOL_TIP_IMAGE_PIXEL_TOP_LEFT_X = "Top Left X pixel value of the region to be saved from the Image.";
        private const string TOOL_TIP_IMAGE_PIXEL_TOP_LEFT_Y = "Top Left Y pixel value of the region to be saved from the Image.";
        private const string TOOL_TIP_PIXEL_BOX = "The pixel box of the region to be saved from the Image.";
        private const string TOOL_TIP_PIXEL_BOX_X = "The X pixel values of the region to be saved from the Image.";
        private const string TOOL_TIP_PIXEL_BOX_Y = "The Y pixel values of the region to be saved from the Image.";
        private const string TOOL_TIP_TOP_LEFT = "The Top Left pixel of the region to be saved from the Image.";
        private const string TOOL_TIP_USE_PRNU_FILES_IN_CORRECTION = "Include PRNU data when correcting the images.\nFalse means only the DSNU data will be subtracted from the Image data.";

        private ControlPanelViewModel cpvm;
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        public FPNFrameCalculationTotalsPanel() {
            fliProCameraManager = FliProCameraManager.Instance;

            trvm = TesterRoutinesViewModel.Instance;
            cpvm = ControlPanelViewModel.Instance;

            InitializeComponent();

            DataContext = new {
                This = this,
                Cpvm = cpvm,
                Trvm = trvm,
                Camera = fliProCameraManager.ActiveCamera
            }
            ;

            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        public class DSNUUnitClass {
            public string ValueString { get; set; }
            public int NumberOfBits { get; set; }
        }

        public string AddPixelsToCSVToolTip { get { return TOOL_TIP_ADD_PIXELS_TO_CSV; } }
        public string BottomRightToolTip { get { return TOOL_TIP_BOTTOM_RIGHT; } }
        public string ImagePixelBottomRightXToolTip { get { return TOOL_TIP_IMAGE_PIXEL_BOTTOM_RIGHT_X; } }
        public string ImagePixelBottomRightYToolTip { get { return TOOL_TIP_IMAGE_PIXEL_BOTTOM_RIGHT_Y; } }
        public string ImagePixelTopLeftXToolTip { get { return TOOL_TIP_IMAGE_PIXEL_TOP_LEFT_X; } }
        public string ImagePixelTopLeftYToolTip { get { return TOOL_TIP_IMAGE_PIXEL_TOP_LEFT_Y; } }
        public string PixelBoxToolTip { get { return TOOL_TIP_PIXEL_BOX; } }
        public string PixelBoxXToolTip { get { return TOOL_TIP_PIXEL_BOX_X; } }
        public string PixelBoxYToolTip { get { return TOOL_TIP_PIXEL_BOX_Y; } }

        public string TopLeftToolTip { get { return TOOL_TIP_TOP_LEFT; } }
        public string UsePRNUFilesInCorrectionToolTip { get { return TOOL_TIP_USE_PRNU_FILES_IN_CORRECTION; } }

        #region Number Validation For Upper Limit Textbox
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
            // Each PreviewTextInput event carries only the newly typed text, so this rejects any
            // keystroke that is not all digits, including an empty string. Pasted text bypasses
            // this check.
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        #endregion //Number Validation For Upper Limit Textbox


        #region Init

        private void BrowseDSNUFiles_Click(object sender, RoutedEventArgs e) {
            // The whole selection replaces the previous list, including the result of a cancelled
            // dialog.
            trvm.DSNUFiles = trvm.OpenImageFileList("DSNU Files");
            txtDSNUFiles.Focus();
            txtDSNUFiles.CaretIndex = txtDSNUFiles.Text.Length;
        }

        private void BrowseImageFiles_Click(object sender, RoutedEventArgs e) {
            trvm.ImageFrameFiles = trvm.OpenImageFileList("Image Files");
            txtImageFiles.Focus();
            txtImageFiles.CaretIndex = txtImageFiles.Text.Length;
        }

        private void BrowsePixelCSVFile_Click(object sender, RoutedEventArgs e) {
            trvm.OpenPixelCSVFile();
            txtPixelCSVFilePath.Focus();
            txtPixelCSVFilePath.CaretIndex = txtPixelCSVFilePath.Text.Length;
        }
        private void BrowsePRNUFiles_Click(object sender, RoutedEventArgs e) {
            trvm.PRNUFiles = trvm.OpenImageFileList("PRNU Files");
            txtPRNUFiles.Focus();
            txtPRNUFiles.CaretIndex = txtPRNUFiles.Text.Length;
        }

        private void BrowsePRNU_DSNUFiles_Click(object sender, RoutedEventArgs e) {
            trvm.PRNU_DSNUFiles = trvm.OpenImageFileList("PRNU DSNU Files");
            txtPRNU_DSNUFiles.Focus();
            txtPRNU_DSNUFiles.CaretIndex = txtPRNU_DSNUFiles.Text.Length;
        }

        /// <summary>
        /// This functions "does" something when the user selects 
        /// the FPN frame calculation panel.  This routine
        /// parallels the routine within the class RatioCalculationPanel".
        /// </summary>
        /// <param name="sender">Standard Param</param>
        /// <param name="e">Standard Param</param>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e) {
            if (trvm.ActiveRoutine == Routine_Enum.Routine_FPNFrameCalculationTotals) {
                bool understandPS = trvm.UsePixelSumming;
                // Pixel summing is forced on while the fields refresh and the factor is
                // recomputed. The saved value is restored at the end, so the caller's setting is
                // unchanged afterwards.
                trvm.UsePixelSumming = true;

                // Each path box is focused in turn and its caret moved to the end. Focus finishes
                // on the pixel CSV box because it is handled last.
                txtDSNUFiles.Focus();
                txtDSNUFiles.CaretIndex = txtDSNUFiles.Text.Length;
                txtImageFiles.Focus();
                txtImageFiles.CaretIndex = txtImageFiles.Text.Length;
                txtPRNUFiles.Focus();
                txtPRNUFiles.CaretIndex = txtPRNUFiles.Text.Length;
                txtPRNU_DSNUFiles.Focus();
                txtPRNU_DSNUFiles.CaretIndex = txtPRNU_DSNUFiles.Text.Length;
                txtPixelCSVFilePath.Focus();
                txtPixelCSVFilePath.CaretIndex = txtPixelCSVFilePath.Text.Length;

                // This repeats the caret move for the PRNU DSNU box after it has already lost
                // focus, so it has no visible effect on where focus lands.
                txtPRNU_DSNUFiles.CaretIndex = txtPRNU_DSNUFiles.Text.Length;

                // The high-gain factor is rebuilt from the low-gain factor every time the panel is
                // shown, so any earlier high-gain value is replaced. The cast to int drops the
                // fraction; for example, 100 * 2.5 = 250 and 37 * 1.5 = 55.5, which becomes 55.
                trvm.HighGainDiffFactorDSNU = (int)(trvm.LowGainDiffFactorDSNU * cpvm.GainRatio);

                // This restore must stay after every step that reads pixel summing, or those steps
                // would see the saved value instead of the forced one.
                trvm.UsePixelSumming = understandPS;
            }
        }

        /// <summary>
        /// Kick off a thread to "handle" calling the routine
        /// "NotifyVisibilityChanged".
        /// </summary>
        /// <param name="sender">Standard Param</param>
        /// <param name="e">Standard Param</param>
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e) {
            // Only a change to visible starts the deferred refresh, and each such change starts a
            // new thread.
            if (IsVisible) {
                Thread notifyVisibleChanged = new Thread(
                    new ThreadStart(NotifyVisibilityChanged)
                )
                ;

                notifyVisibleChanged.Start();
            }
        }

        /// <summary>
        /// Ensure that the thread handle is named for debug purposes, wait a little while
        /// and then call the routine "NotifyVisibilityChangeActionProc".  This seems to be
        /// enough time to ensure that the panel becomes visible BEFORE executing the
        /// routine "NotifyVisibilityChangeActionProc".  At least that is what appears
        /// to be happening during test.
        /// </summary>
        private void NotifyVisibilityChanged() {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            // The 200 ms wait lets the panel finish becoming visible before its text boxes are
            // focused. The length comes from observed behaviour, not from any signal.
            Thread.Sleep(200);
            // Invoke blocks this worker thread until the refresh has run on the UI thread, which
            // owns the text boxes and view-model bindings touched there.
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }


        #endregion Init

        private void TopLeft_KeyUp(object sender, KeyEventArgs e) {
        }
    }
}
