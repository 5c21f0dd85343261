/*
 * Code-behind for a camera grab panel. It binds the singleton camera manager, its active camera, a
 * grab view model and the panel itself into one DataContext, and rebuilds that context when the
 * control panel view model arrives or the manager reports a new active camera. Each grab button
 * sets the active camera's frame type and frame-count type, then calls Grab_Click, which hands off
 * to the grab view model. The changingContext flag stops the selection handlers from reacting
 * while bindings are reset. Text-input handlers restrict numeric entry, and the visibility
 * properties are derived from the manager's UseButtons setting and the active camera's frame-count
 * type.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalneNia;
using DrataNo;
using static DrataNo.FliPro;

namespace GalroLor.View
{
    public partial class GrabPanel : CalteBex.Mvvm.ObservableUserControl
    {
        /// <summary>
        /// Taken from FliProCameraManager.Instance in the constructor. Every grab and visibility
        /// member reads ActiveCamera through it, so they depend on the manager having an active
        /// camera.
        /// </summary>
        FliProCameraManager fliProCameraManager;
        ControlPanelViewModel cpvm;
        /// <summary>
        /// Null until SetDataContext runs, so the DataContext built in the constructor carries a
        /// null gpvm, and the selection handlers check for null before using it.
        /// </summary>
        GrabPanelViewModel gpvm;

        private System.Drawing.Brush _SaveToFileActiveTextColor = System.Drawing.Brushes.Black;
        /// <summary>
        /// True only while DataContext is being cleared and rebuilt. Rebinding can make bound
        /// selectors raise SelectionChanged, and this flag keeps those events from re-enabling grab
        /// buttons or retitling the grab button.
        /// </summary>
        bool changingContext = false;
        public GrabPanel()
        {
            InitializeComponent();

            // Set up data binding
            fliProCameraManager = FliProCameraManager.Instance;
            // An anonymous type stores ActiveCamera's value as it is now and does not track it.
            // That is why the whole context is rebuilt whenever the active camera changes.
            this.DataContext = new
            {
                fliProCameraManager.ActiveCamera,
                fliProCameraManager,
                gpvm,
                grabPanel = this
            };

            // Register for new active camera
            fliProCameraManager.NewActiveCameraActionPrimary -= NotifyNewActiveCameraActionProc;
            // Removing the handler before adding it means this instance is attached only once, so
            // each camera change rebuilds the context a single time.
            fliProCameraManager.NewActiveCameraActionPrimary += NotifyNewActiveCameraActionProc;
        }
        /// <summary>
        /// Must be called before any grab, end or tab handler runs, because cpvm and gpvm are null
        /// until here. The grab view model is taken from the control panel view model and given
        /// that same view model.
        /// </summary>
        public void SetDataContext(ControlPanelViewModel vm)
        {
            cpvm = vm;
            gpvm = cpvm.GetGrabPanelViewModel();
            gpvm.SetDataContext(vm);

            // The flag is raised before the context is cleared and dropped only after the new one
            // is in place, so every SelectionChanged raised during the swap is ignored.
            changingContext = true;
            // Reset binding
            this.DataContext = null;
            this.DataContext = new
            {
                fliProCameraManager.ActiveCamera,
                fliProCameraManager,
                gpvm,
                grabPanel = this
            };
            changingContext = false;
        }
        /// <summary>
        /// Rebuilds the same context shape so bindings pick up the manager's new ActiveCamera. The
        /// existing gpvm is kept.
        /// </summary>
        void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            changingContext = true;
            // Reset binding
            this.DataContext = null;
            this.DataContext = new
            {
                fliProCameraManager.ActiveCamera,
                fliProCameraManager,
                gpvm,
                grabPanel = this
            };
            changingContext = false;
        }

        /// <summary>
        /// Tooltip texts are constants exposed through read-only properties, so XAML can reach them
        /// through the grabPanel entry of the DataContext.
        /// </summary>
        private const string TOOL_TIP_BIAS_GRAB_BUTTON = "Starts the Bias Grab using the defined Image Coordinates.";
        public string BiasGrabButtonToolTip
        {
            get
            {
                return TOOL_TIP_BIAS_GRAB_BUTTON;
            }
        }

        private const string TOOL_TIP_BINNING = "The Binning used for Image capture.";
        public string BinningToolTip
        {
            get
            {
                return TOOL_TIP_BINNING;
            }
        }

        private const string TOOL_TIP_CAMERA_MODE = "The Mode used for Image capture.";
        public string CameraModeToolTip
        {
            get
            {
                return TOOL_TIP_CAMERA_MODE;
            }
        }

        private const string TOOL_TIP_CONTINUOUS_GRAB_BUTTON = "Starts the Continuous Grab using the defined Image Coordinates.";
        public string ContinuousGrabButtonToolTip
        {
            get
            {
                return TOOL_TIP_CONTINUOUS_GRAB_BUTTON;
            }
        }

        private const string TOOL_TIP_END_GRAB_BUTTON = "Ends the Grab and returns as much data as has been captured during the time of the exposure.";
        public string EndGrabButtonToolTip
        {
            get
            {
                return TOOL_TIP_END_GRAB_BUTTON;
            }
        }

        private const string TOOL_TIP_EXPOSURE = "The amount of time the Exposure should last.";
        public string ExposureToolTip
        {
            get
            {
                return TOOL_TIP_EXPOSURE;
            }
        }

        private const string TOOL_TIP_EXPOSURE_UNIT = "The time unit of the amount of time the Exposure should last.";
        public string ExposureUnitToolTip
        {
            get
            {
                return TOOL_TIP_EXPOSURE_UNIT;
            }
        }

        private const string TOOL_TIP_GRAB_BUTTON = "Starts the Grab with the selected Grab Mode using the defined Image Coordinates.";
        public string GrabButtonToolTip
        {
            get
            {
                return TOOL_TIP_GRAB_BUTTON;
            }
        }

        private const string TOOL_TIP_GRAB_COUNTS = "The Counts which will be used when Grab is selected.";
        public string GrabCountsToolTip
        {
            get
            {
                return TOOL_TIP_GRAB_COUNTS;
            }
        }

        private const string TOOL_TIP_GRAB_MODE = "The Mode which will be used when Grab is selected.";
        public string GrabModeToolTip
        {
            get
            {
                return TOOL_TIP_GRAB_MODE;
            }
        }

        private const string TOOL_TIP_HISTOGRAM_AT_DEFAULT = "To be True, all of the Histogram settings must be at their default value.";
        public string HistogramAtDefaultToolTip
        {
            get
            {
                return TOOL_TIP_HISTOGRAM_AT_DEFAULT;
            }
        }

        private const string TOOL_TIP_MULTIPLE_FRAME_COUNT = "The number of frames to grab.";
        public string MultipleFrameCountToolTip
        {
            get
            {
                return TOOL_TIP_MULTIPLE_FRAME_COUNT;
            }
        }

        private const string TOOL_TIP_MULTIPLE_GRAB_BUTTON = "Starts the Multiple Grab using the defined Image Coordinates.";
        public string MultipleGrabButtonToolTip
        {
            get
            {
                return TOOL_TIP_MULTIPLE_GRAB_BUTTON;
            }
        }

        private const string TOOL_TIP_SAVE_TO_FILE = "To be True, the File Path and at least one of the File formats must be checked.";
        public string SaveToFileToolTip
        {
            get
            {
                return TOOL_TIP_SAVE_TO_FILE;
            }
        }

        private const string TOOL_TIP_SENSOR_TEMP_VALUE = "The current Sensor Temperature.";
        public string SensorTempValueToolTip
        {
            get
            {
                return TOOL_TIP_SENSOR_TEMP_VALUE;
            }
        }

        private const string TOOL_TIP_SINGLE_GRAB_BUTTON = "Starts the Single Grab using the defined Image Coordinates.";
        public string SingleGrabButtonToolTip
        {
            get
            {
                return TOOL_TIP_SINGLE_GRAB_BUTTON;
            }
        }

        private const string TOOL_TIP_USE_BUTTONS = "Switch the display to have several Grab buttons defined.";
        public string UseButtonsToolTip
        {
            get
            {
                return TOOL_TIP_USE_BUTTONS;
            }

        }

        private const string TOOL_TIP_USE_DROPDOWN = "Switch the display to have Grab choices accessed via a Dropdown.";
        public string UseDropdownToolTip
        {
            get
            {
                return TOOL_TIP_USE_DROPDOWN;
            }
        }

        /// <summary>
        /// Visible when the active camera's frame-count type is MULTIPLE or STREAM_MULTIPLE, or
        /// when button mode is on. Hidden rather than Collapsed keeps its layout space. It raises
        /// no change notice of its own, so FrameCounts_SelectionChanged and RadioButton_Checked
        /// announce it.
        /// </summary>
        public Visibility MultipleFrameCountVisibility
        {
            get
            {
                if ((fliProCameraManager.ActiveCamera.FrameCountType == FliFrameCount.MULTIPLE || fliProCameraManager.ActiveCamera.FrameCountType == FliFrameCount.STREAM_MULTIPLE)
                    || fliProCameraManager.UseButtons)
                {
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }

        public System.Drawing.Brush SaveToFileActiveTextColor
        {
            get { return _SaveToFileActiveTextColor; }
            set
            {
                // The setter goes through the base class's SetValue with the property's own name.
                SetValue(ref _SaveToFileActiveTextColor, value, nameof(SaveToFileActiveTextColor));
            }
        }

        /// <summary>
        /// UsingButtons and UsingDropdown are always opposite, since both read UseButtons.
        /// RadioButton_Checked re-announces them after the mode changes.
        /// </summary>
        public Visibility UsingButtons
        {
            get
            {
                if (fliProCameraManager.UseButtons)
                {
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }

        public Visibility UsingDropdown
        {
            get
            {
                if (!fliProCameraManager.UseButtons)
                {
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }

        /// <summary>
        /// A bias grab is a DARK frame with a SINGLE count. Both camera settings are written before
        /// the shared grab path runs, so GrabClick sees them.
        /// </summary>
        private void BiasGrab_Click(object sender, RoutedEventArgs e)
        {
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.DARK;
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.SINGLE;
            Grab_Click(sender, e);
        }

        private void ContinuousGrab_Click(object sender, RoutedEventArgs e)
        {
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.CONTINUOUS;
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
            Grab_Click(sender, e);
        }

        /// <summary>
        /// All grab buttons and the end button are disabled before ending, so neither a new grab
        /// nor a second end can be issued from here meanwhile. EndExposure is called only while the
        /// camera reports it is capturing.
        /// </summary>
        private void EndGrab_Click(object sender, RoutedEventArgs e)
        {
            gpvm.GrabButtonsEnabled(false);
            gpvm.EndGrabButtonIsEnabled = false;

            OnPropertyChanged("GrabButtonIsEnabled");
            OnPropertyChanged("EndGrabButtonIsEnabled");
            if (fliProCameraManager.ActiveCamera.IsCapturing)
            {
                fliProCameraManager.ActiveCamera.EndExposure();
            }
        }

        /// <summary>
        /// Ignored while the context is being rebuilt. Otherwise a new frame-count choice
        /// re-enables grabbing, refreshes the button title and re-evaluates
        /// MultipleFrameCountVisibility, which depends on FrameCountType.
        /// </summary>
        private void FrameCounts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gpvm != null && !changingContext)
            {
                gpvm.GrabButtonsEnabled(true);
                gpvm.GrabButtonTitle = gpvm.GetGrabTitle();
                OnPropertyChanged("MultipleFrameCountVisibility");
            }
        }

        /// <summary>
        /// The common endpoint for every grab button. The grab uses whatever frame settings are
        /// already on ActiveCamera.
        /// </summary>
        public void Grab_Click(object sender, RoutedEventArgs e)
        {
            gpvm.GrabClick();
        }

        /// <summary>
        /// Same guard and refresh as FrameCounts_SelectionChanged, but without the visibility
        /// update, because the grab mode does not affect it.
        /// </summary>
        private void GrabMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gpvm != null && !changingContext)
            {
                gpvm.GrabButtonsEnabled(true);
                gpvm.GrabButtonTitle = gpvm.GetGrabTitle();
            }
        }

        private void MultipleGrab_Click(object sender, RoutedEventArgs e)
        {
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.MULTIPLE;
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
            Grab_Click(sender, e);
        }

        /// <summary>
        /// Maps each clicked setting text to the settings tab that edits it, by the indices the
        /// ControlPanel registers: 1 for exposure, 3 for mode and binning, 6 for cooler (Camera tab)
        /// and 13 for histogram. Any other TextBlock falls back to tab 1.
        /// </summary>
        private void SettingsDisplay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The cast assumes this handler is attached only to TextBlocks. Matching compares Name
            // against the named elements of this panel.
            TextBlock tb = (TextBlock)sender;
            int tabIndex = 1;
            if (tb.Name.Equals(ExposureTextCtr.Name))
            {
                tabIndex = 1;
            }
            else if (tb.Name.Equals(CoolerTempTextCtr.Name))
            {
                tabIndex = 6;
            }
            else if(tb.Name.Equals(CameraModeTextCtr.Name))
            {
                tabIndex = 3;
            }
            else if(tb.Name.Equals(BinningTextCtr.Name))
            {
                tabIndex = 3;
            }
            else if(tb.Name.Equals(HistogramAtDefaultTextCtr.Name))
            {
                tabIndex = 13;
            }
            else if(tb.Name.Equals(SaveToFileTextCtr.Name))
            {
                // The Save to File text opens tab 8.
                tabIndex = 8;
            }
            cpvm.SetTab(tabIndex);
        }

        private void SettingsDisplay_MouseEnter(object sender, MouseEventArgs e)
        {
            TextBlock tb = (TextBlock)sender;
            tb.FontWeight = FontWeights.Bold;

            // OverrideCursor applies to the whole application, so SettingsDisplay_MouseLeave must
            // set it back.
            Mouse.OverrideCursor = Cursors.Hand;
        }

        private void SettingsDisplay_MouseLeave(object sender, MouseEventArgs e)
        {
            TextBlock tb = (TextBlock)sender;
            tb.FontWeight = FontWeights.Normal;

            Mouse.OverrideCursor = Cursors.Arrow;
        }


        private void SingleGrab_Click(object sender, RoutedEventArgs e)
        {
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.SINGLE;
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
            Grab_Click(sender, e);
        }

        /// <summary>
        /// Normalizes the frame count when focus leaves the box. Empty, non-numeric, overflowing or
        /// below-1 text becomes "1": for example "0", "abc" and "-3" each become "1", while "12"
        /// stays.
        /// </summary>
        private void MultipleFrameCountText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;

            if (String.IsNullOrEmpty(tb.Text))
            {
                tb.Text = "1";
            }

            int v;
            if (!Int32.TryParse(tb.Text, out v) || v < 1)
            {
                tb.Text = "1";
            }
        }

        /// <summary>
        /// Filters each piece of typed text before it enters the box. Digits always pass. When the
        /// whole text is selected (an empty box included), "-" or "." also pass. Otherwise "-"
        /// passes only at caret position 0 if the text does not already start with "-", and "."
        /// passes only if none is present. Example: "-" typed at position 0 of "12" gives "-12",
        /// while a second "." typed into "1.5" is blocked.
        /// </summary>
        private void NumberRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
            if (e.Handled)
            {
                TextBox t = (TextBox)sender;
                if((t.SelectionStart == 0) && (t.SelectionLength == t.Text.Length))
                {
                    if (e.Text.Equals("-") || e.Text.Equals("."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    if (e.Text.Equals("-"))
                    {
                        if (String.IsNullOrEmpty(t.Text))
                        {
                            e.Handled = false;
                        }
                        else if((t.SelectionStart == 0) && !t.Text.StartsWith("-"))
                        {
                            e.Handled = false;
                        }
                    }
                    else if (e.Text.Equals("."))
                    {
                        if (!t.Text.Contains("."))
                        {
                            e.Handled = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Digits only: any typed text with a non-digit character is marked handled and so never
        /// reaches the box.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

         /// <summary>
         /// In dropdown mode the RowSingle grid row shrinks to zero height; otherwise it sizes to
         /// its content. The three visibility properties are then re-announced because they read
         /// UseButtons and raise no notices themselves.
         /// </summary>
         private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if(fliProCameraManager.UseDropdown)
            {
                RowSingle.Height = new GridLength(0);
            }
            else
            {
                RowSingle.Height = GridLength.Auto;
            }
            OnPropertyChanged("UsingButtons");
            OnPropertyChanged("UsingDropdown");
            OnPropertyChanged("MultipleFrameCountVisibility");
        }
    }
}
