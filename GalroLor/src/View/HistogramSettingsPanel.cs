using DrataNo;
using ZalneNia;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for HistogramSettingsPanel.xaml
    /// </summary>
    public partial class HistogramSettingsPanel : CalteBex.Mvvm.ObservableUserControl
    {
        /// <summary>
        /// To access the CameraLib methods
        /// </summary>
        private ControlPanelViewModel cpvm;

        /// <summary>
        /// To access the CameraManager
        /// </summary>
        private FliProCameraManager fliProCameraManager;

        /// <summary>
        /// Constructor.
        /// </summary>
        public HistogramSettingsPanel()
        {
            InitializeComponent();

            // The manager is a shared single instance. This control holds a reference to it and
            // subscribes to its event below.
            fliProCameraManager = FliProCameraManager.Instance;
            // At this point cpvm is still null, so bindings through CPVM resolve to nothing until
            // SetDataContext replaces this object. CP exposes this control so the XAML can bind
            // the tooltip properties as CP.XxxToolTip.
            DataContext = new
            {
                CameraLib = fliProCameraManager.ActiveCamera,
                CPVM = cpvm,
                CP = this
            };
            // From here on the DataContext is rebuilt whenever the manager reports a new active
            // camera. CameraLib then follows the selection without the view model taking part.
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
        }

        /// <summary>
        /// Set the Data Context for the Histogram Settings Panel.
        /// </summary>
        /// <param name="vm"></param>
        public void SetDataContext(ControlPanelViewModel vm)
        {
            cpvm = vm;
            // A new anonymous object is assigned rather than editing the old one, because
            // anonymous types are read-only. Assigning it makes every binding re-evaluate against
            // the new cpvm and the current active camera.
            DataContext = new
            {
                CameraLib = fliProCameraManager.ActiveCamera,
                CPVM = cpvm,
                CP = this
            };
        }

        /// <summary>
        /// Event handler for "Apply To Histogram" button.
        /// Save the updated Histogram settings to historgam worker thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplyHistogramSettings_Click(object sender, RoutedEventArgs e)
        {
            // cpvm is only assigned in SetDataContext. This handler expects that call to have
            // happened before the button can be clicked.
            cpvm.ApplyHistogramSettings();
        }

        /// <summary>
        /// Event handler for a new active camera whenever user selects a different camera.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Event handler is due to user selecting a different camera.
            // Update the DataContext with the newly active camera.

            // Needed to properly reset DataContext since it is presently required of WPF that there only be a single "logical" parent.
            DataContext = null;
            // ActiveCamera is read again here instead of taken from the event args, so CameraLib
            // is whatever the manager reports as active when the handler runs.
            DataContext = new
            {
                CameraLib = fliProCameraManager.ActiveCamera,
                CPVM = cpvm,
                CP = this
            };
        }

        /// <summary>
        /// Validation routine for integer textbox input.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");           // Unsigned integer.
            // Every character of the typed text must be a digit, so '-', '.', spaces and signs are
            // rejected. Fields using this handler accept only unsigned whole numbers.
            e.Handled = !regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Validation routine for real number textbox input.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // PreviewTextInput carries only the newly typed characters, not the resulting box
            // content. A run of digits is therefore always accepted, and the checks below only run
            // for non-digit input.
            Regex regex = new Regex("^[0-9]+$");           // Unsigned integer.
            e.Handled = !regex.IsMatch(e.Text);
            if (e.Handled)
            {
                // Check for other allowable input.
                TextBox tb = sender as TextBox;
                // An empty box also takes this branch, since a zero-length selection at 0 equals
                // its zero length. So typing '-' or '.' into an empty box is accepted, and so is
                // either one replacing a fully selected text.
                if (tb.SelectionStart == 0 && tb.SelectionLength == tb.Text.Length)
                {
                    // All text is selected for replacement so this is new text.
                    // Allow the '-' and '.'.
                    if (e.Text.Equals("-") || e.Text.Equals("."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    // Partial reaplcement of text content.
                    if (e.Text.Equals("-"))
                    {
                        // '-' allowed if at the beginning of the string or empty string.
                        if (string.IsNullOrEmpty(tb.Text) ||
                            tb.SelectionStart == 0 && !tb.Text.StartsWith("-"))
                        {
                            e.Handled = false;
                        }
                    }
                    // A '.' is accepted anywhere as long as the text holds none yet, so "1.5"
                    // rejects a second '.'. This check runs even when a '-' was just handled
                    // above, but the two cannot both match the same input.
                    if (e.Text.Equals(".") && !tb.Text.Contains("."))
                    {
                        // '.' allowed if there is not one in the string.
                        e.Handled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Event handler for "Reset To Histogram" button.
        /// Reset the Histogram settings to the default values in Camera Dll.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ResetHistogramSettings_Click(object sender, RoutedEventArgs e)
        {
            // The defaults come from whichever camera is active at the moment of the click. Only
            // the two percentages (into the view model the boxes are bound to, which Apply reads)
            // and the three check boxes are written here. Every other box keeps what the user entered.
            DrataNo.FliProCamera.HistogramSettings currSettings = fliProCameraManager.ActiveCamera.GetHistogramDefaults();

            cpvm.BrightestThreshold = currSettings.BrightestThreshold;
            cpvm.DimmestThreshold = currSettings.DimmestThreshold;
            ckbDiscardPixels.IsChecked = currSettings.IsDiscardPixelsChecked;
            ckbLogScale.IsChecked = currSettings.IsUseLogScaleChecked;
            ckbAbsoluteThresholds.IsChecked = currSettings.IsUseAbsoluteThresholdsChecked;

            // Apply runs after the controls are rewritten, so the defaults take effect at once, as
            // the Reset tooltip says. This needs cpvm, which is null until SetDataContext has been
            // called.
            cpvm.ApplyHistogramSettings();
        }

        /// <summary>
        /// The tooltip texts are constants, but WPF bindings can only reach public properties, so
        /// each one is exposed through a matching read-only property below. When a text is renamed,
        /// the property must keep the name used in the XAML binding.
        /// </summary>
        private const string TOOL_TIP_ABSOLUTE_BRIGHTEST_DATA_THRESHOLD =
            "The absolute Brightest pixel value Threshold used to draw Histogram.";

        /// <summary>
        /// Tool tip for the absolute Brightest data threshold textbox.
        /// </summary>
        public string AbsoluteBrightestDataThresholdToolTip => TOOL_TIP_ABSOLUTE_BRIGHTEST_DATA_THRESHOLD;

        private const string TOOL_TIP_ABSOLUTE_DIMMEST_DATA_THRESHOLD =
            "The absolute Dimmest pixel value Threshold used to draw Histogram.";

        /// <summary>
        /// Tool tip for the absolute Dimmest data threshold textbox.
        /// </summary>
        public string AbsoluteDimmestDataThresholdToolTip => TOOL_TIP_ABSOLUTE_DIMMEST_DATA_THRESHOLD;

        private const string TOOL_TIP_APPLY_TO_HISTOGRAM =
            "Apply the current settings to Histogram.";
        
        /// <summary>
        /// Tool tip for the "Apply To Histogram" button.
        /// </summary>
        public string ApplyToHistogramToolTip => TOOL_TIP_APPLY_TO_HISTOGRAM;

        private const string TOOL_TIP_BRIGHTEST_DATA_THRESHOLD = "The percentage of the brightest level of pixels to omit from the Histogram.";

        /// <summary>
        /// Tool tip for the Brightest data threshold textbox.
        /// </summary>
        public string BrightestDataThresholdToolTip => TOOL_TIP_BRIGHTEST_DATA_THRESHOLD;

        private const string TOOL_TIP_CONTRAST_CURVE_POWER = "The contrast curve power to capture in Histogram.";

        /// <summary>
        /// Tool tip for Contrast Curve Power.
        /// </summary>
        public string ContrastCurvePowerToolTip => TOOL_TIP_CONTRAST_CURVE_POWER;

        private const string TOOL_TIP_DIMMEST_DATA_THRESHOLD = "The percentage of the dimmest level of pixels to omit from the Histogram.";

        /// <summary>
        /// Tool tip for the Dimmest data threshold textbox.
        /// </summary>
        public string DimmestDataThresholdToolTip => TOOL_TIP_DIMMEST_DATA_THRESHOLD;

        private const string TOOL_TIP_EDGE_DISCARD_PIXELS = "The pixels to discard around the edge in Histogram.";

        /// <summary>
        /// Tool tip for Edge discard Pixels.
        /// </summary>
        public string EdgeDiscardPixelsToolTip => TOOL_TIP_EDGE_DISCARD_PIXELS;

        private const string TOOL_TIP_EDGE_DISCARD_PIXELS_CHECKED =
            "Use the pixels to discard around the edge of the Histogram.";
        
        /// <summary>
        /// Tool tip for the Edge Discard Pixels Checkbox.
        /// </summary>
        public string EdgeDiscardPixelsCheckedToolTip => TOOL_TIP_EDGE_DISCARD_PIXELS_CHECKED;

        private const string TOOL_TIP_HISTOGRAM_ORIGIN_X = "The exact location of the X origin of the Histogram.";

        /// <summary>
        /// Tool tip for Histogram Origin X.
        /// </summary>
        public string HistogramOriginXToolTip => TOOL_TIP_HISTOGRAM_ORIGIN_X;

        private const string TOOL_TIP_HISTOGRAM_ORIGIN_Y = "The exact location of the Y origin of the Histogram.";

        /// <summary>
        /// Tool tip for Histogram Origin Y.
        /// </summary>
        public string HistogramOriginYToolTip => TOOL_TIP_HISTOGRAM_ORIGIN_Y;

        private const string TOOL_TIP_HISTOGRAM_WIDTH = "The exact width of the Histogram.";

        /// <summary>
        /// Tool tip for Histogram Width.
        /// </summary>
        public string HistogramWidthToolTip => TOOL_TIP_HISTOGRAM_WIDTH;

        private const string TOOL_TIP_HISTOGRAM_HEIGHT = "The exact height of the Histogram.";

        /// <summary>
        /// Tool tip for Histogram Height.
        /// </summary>
        public string HistogramHeightToolTip => TOOL_TIP_HISTOGRAM_HEIGHT;

        private const string TOOL_TIP_RESET_TO_DEFAULTS = "Reset to the default settings and Apply them.";

        /// <summary>
        /// Tool tip for the "Reset To Histogram" Button.
        /// </summary>
        public string ResetToHistogramToolTip => TOOL_TIP_RESET_TO_DEFAULTS;

        private const string TOOL_TIP_SUBTRACT_OFFSET = "The subtract offset in Histogram";

        /// <summary>
        /// Tool tip for Subtract Offset.
        /// </summary>
        public string SubtractOffsetToolTip => TOOL_TIP_SUBTRACT_OFFSET;

        private const string TOOL_TIP_USE_LOG_SCALE_CHECKED =
            "Use Log Scale to draw the Histogram.";

        /// <summary>
        /// Tool tip for the Use Log Scale Checkbox.
        /// </summary>
        public string UseLogScaleCheckedToolTip => TOOL_TIP_USE_LOG_SCALE_CHECKED;

        /// <summary>
        /// The "\n" splits this tooltip into two lines when it is shown.
        /// </summary>
        private const string TOOL_TIP_USE_ABSOLUTE_THRESHOLDS_CHECKED =
            "Use the given Absolute Bright and Dim values as fixed Thresholds to draw the Histogram.\n" +
            "False means the values will be calculated based on the percentages given above.";
        
        /// <summary>
        /// Tool tip for the Use Absolute Thresholds Checkbox.
        /// </summary>
        public string UseAbsoluteThresholdsCheckedToolTip => TOOL_TIP_USE_ABSOLUTE_THRESHOLDS_CHECKED;
    }
}
