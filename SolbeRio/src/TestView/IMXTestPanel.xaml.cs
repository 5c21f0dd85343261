using SolbeRio.TestViewModel;
using DrataNo;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for IMXTestPanel.xaml
    /// </summary>
    public partial class IMXTestPanel : ObservableUserControl
    {

        #region Member

        private ZalneNia.ControlPanelViewModel cpvm = null;
        private DrataNo.FliProCameraManager fliProCameraManager = null;
        private TesterRoutinesViewModel trvm = null;
        /// <summary>
        /// Reentry guard shared by the text handler and the slider handler.
        /// </summary>
        private bool IsInExposureTimeTextChanged = false;
        /// <summary>
        /// Set while the pointer is over the exposure slider. Only then are slider changes sent to
        /// the camera.
        /// </summary>
        private bool MouseIsDown = false; 

        // Tool tips to display next to each control
        private const string TOOL_TIP_ADC_READING =
            "The values in the Current Output Registers.";
        private const string TOOL_TIP_BLUE_LED_ON =
            "Toggles the state of the Blue LED.";
        private const string TOOL_TIP_CHECK_DATA_TEST =
            "Use the internal bit comparison functionality to validate the generated images.\nCannot be run with the ISB Test.";
        private const string TOOL_TIP_IMAGE_FILES_FOLDER =
            "The Folder containing the files to be used for Exposure Sequence.\nThe folder needs to contain 'dark-master.fit' and\nfiles with the name format: *-001-01.fit where\n001 is the exposure number at the current exposure time and\n01 is the exposure time index.";
        private const string TOOL_TIP_IMX_183_BOARD_TEST =
            "Tests to validate the IMX 183 Board.";
        private const string TOOL_TIP_ISB_TEST_ACTIVE =
            "Use the ISB Test Series of Exposures to validate the data.\nCannot be run with the Check Data Test.";
        private const string TOOL_TIP_INPUT_PINS =
            "The Input Pins Register Value.";
        private const string TOOL_TIP_MULTIPLE_FRAME_COUNT =
            "The number of frames to use during the Check Data Test.";
        private const string TOOL_TIP_OUTPUT_PINS =
            "The Output Pins Register Value.";
        private const string TOOL_TIP_RED_LED_ON =
            "Toggles the state of the Red LED.";
        private const string TOOL_TIP_TEST_PATTERN_NUMBER =
            "The particular Test Pattern Number to be used in the test.\nValid numbers are:\n2 = Every pixel is 0x555\n3 = Every pixel is 0xAAA\n4 = Alternating pixels of 0x555 0xAAA\n5 = Alternating pixels of 0xAAA 0x555\n6 = Alternating pixels of 0x000 0x555\n7 = Alternating pixels of 0x555 0x000\n8 = Alternating pixels of 0x000 0xFFF\n9 = Alternating pixels of 0xFFF 0x000";
        private const string TOOL_TIP_USE_IMAGE_FILES_FOR_EXPOSURE_SEQUENCE =
            "Use previously generated Image Files to calculate ISB values.";
        private const string TOOL_TIP_USE_TEST_PATTERN =
            "Use the Camera's internal test pattern generator to make images.";

        #endregion Member

        #region Properties

        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }

        #endregion Properties

        public IMXTestPanel()
        {
            InitializeComponent();
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            // The unit list is filled before the DataContext, so the units box binds to a filled list.
            Initialize();

            // Define the DataContext for this Panel
            this.DataContext = new
            {
                ActiveCamera = fliProCameraManager.ActiveCamera,
                FliProCameraManager = fliProCameraManager,
                TesterRoutinesViewModel = trvm,
                IMXTestPanel = this,
            };
            // Rebinds the panel whenever the manager reports a different active camera.
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
            // Work that must run each time the panel is shown is triggered from here.
            this.IsVisibleChanged += this.NotifyVisibleChangedProc;
        }

        #region Event Handlers

        /// <summary>
        /// This is the call-back for the IsVisibleChanged event handler.
        /// </summary>
        /// <param name="sender">source object</param>
        /// <param name="e">event data</param>
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible == true)
            {
                // The wait below runs on a separate thread so the UI thread is not blocked while
                // the panel becomes visible.
                System.Threading.Thread thread2 = new System.Threading.Thread(NotifyVisibilityChanged);
                thread2.Start();
            }
        }

        /// <summary>
        /// This method is called when the visibility for this panel changes.
        /// </summary>
        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");

            // Let the ActiveCamera methods finish before 
            // the controls are accessed below.
            System.Threading.Thread.Sleep(200);    // 200 ms

            // Controls belong to the UI thread, so the update is marshalled back through the
            // Dispatcher after the wait.
            this.Dispatcher.Invoke(new System.Action(() => NotifyVisibilityChangeActionProc(null, null)));
        }

        /// <summary>
        /// Validator for the ExposureTimeText box that ensures that the entered 
        /// information is in acceptable range.
        /// </summary>
        /// <param name="sender">Source of the event</param>
        /// <param name="e">event data</param>
        private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            // An empty box is treated as 0, so the limit check below always has a number to work
            // on.
            if (String.IsNullOrEmpty(tb.Text))
            {
                tb.Text = 0.ToString();
            }
            Int64 tempvalue;
            if (!Int64.TryParse(tb.Text, out tempvalue))
            {
                tempvalue = 0;
                tb.Text = 0.ToString();
            }
            Int64 temp = tempvalue;
            DrataNo.FliProCamera.ExposureUnits_Enum exp = fliProCameraManager.ActiveCamera.ExposureUnits;
            DrataNo.FliProCamera.ExposureUnits_Enum expdly = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            Int64 expdlytm = fliProCameraManager.ActiveCamera.ExposureDelayTime;
            // GetExposureTimeLimit may change the units, delay time and delay units through its
            // ref arguments. All three are written back to the camera so they stay consistent with
            // the limited time.
            tempvalue = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(tempvalue, ref exp, ref expdlytm, ref expdly, true);
            fliProCameraManager.ActiveCamera.ExposureUnits = exp;
            fliProCameraManager.ActiveCamera.ExposureDelayTime = expdlytm;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = expdly;
            // Only when the limit changed the entered value is the box rewritten. The text-changed
            // handler is then re-run so the slider and clock follow the corrected value.
            if (tempvalue != temp)
            {
                tb.Text = tempvalue.ToString();
                ExposureTimeTextChanged(null, null);
            }
        }

        /// <summary>
        /// This is the event handler for when the ExposureTime text
        /// changes.
        /// </summary>
        /// <param name="sender">source object</param>
        /// <param name="e">event data</param>
        /// <returns>void</returns>
        private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty text falls back to the camera's current exposure time, so the slider and clock
            // still get a value.
            Int64 value = fliProCameraManager.ActiveCamera.ExposureTime;
            if (!String.IsNullOrEmpty(ExposureTimeText.Text))
            {
                Int64 parsed;
                if (Int64.TryParse(ExposureTimeText.Text, out parsed))
                {
                    value = parsed;
                }
            }

            // Use to protect against recursion
            bool IsInExposureTimeTextChangedReentry = IsInExposureTimeTextChanged;

            // While the flag is set, slrExposure_ValueChanged ignores the slider change caused by
            // the next two lines.
            IsInExposureTimeTextChanged = true;
            trvm.ExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(value);
            slrExposure.Value = (double)trvm.ExposureTimeSliderValue;
            trvm.ExposureClock = DrataNo.FliProCamera.GetClockFromTime(value, fliProCameraManager.ActiveCamera.ExposureUnits);

            IsInExposureTimeTextChanged = IsInExposureTimeTextChangedReentry;
        }

        /// <summary>
        /// Handler for Mouse Enter Event for the slider that changes the exposure time
        /// </summary>
        /// <param name="sender">source of event</param>
        /// <param name="e">event data</param>
        private void slrExposure_MouseEnter(object sender, MouseEventArgs e)
        {
            MouseIsDown = true;
        }

        /// <summary>
        /// Handler for Mouse Leave event for the slider that changes the exposure time
        /// </summary>
        /// <param name="sender">source of event</param>
        /// <param name="e">event daata</param>
        private void slrExposure_MouseLeave(object sender, MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        /// <summary>
        /// This call-back function is called when the Exposure Time is changed
        /// by means of the Exposure Time slider.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">event data</param>
        private void slrExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider moves count only while the pointer is over the slider, and never while
            // ExposureTimeTextChanged is setting slrExposure.Value itself. This keeps a
            // programmatic slider update from writing a rounded exposure time back to the camera.
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                // The slider position maps piecewise onto exposure time, with coarser steps
                // further right. Below 11 it maps one to one (7 gives 7). From 11 to 29 it is 10
                // plus 5 per step (20 gives 60). From 29 to 119 it is 100 plus 10 per step (50
                // gives 310). From 119 to 209 it is 1000 plus 100 per step (150 gives 4100). Above
                // that it is 10000 plus 1000 per step (250 gives 51000). Each result is then
                // passed through GetExposureTimeLimit in the current units.
                if (e.NewValue < 11)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime =
                        fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime =
                        fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime =
                        fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime =
                        fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else
                {
                    fliProCameraManager.ActiveCamera.ExposureTime =
                        fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                // Keep the clock value in step with the time just stored, so both describe the
                // same exposure.
                trvm.ExposureClock = DrataNo.FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
            }
        }

        /// <summary>
		/// This call-back function is called when the units is changed between
		/// seconds and microseconds
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">event data</param>
		/// <returns>void</returns>
		private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-limit the current exposure time under the newly selected units, then recompute
            // the clock from the limited value.
            fliProCameraManager.ActiveCamera.ExposureTime =
                fliProCameraManager.ActiveCamera.GetExposureTimeLimit(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits, true);
            trvm.ExposureClock = DrataNo.FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
        }

        /// <summary>
        /// This is the call-back for the NumberValidationTextBox control.
        /// </summary>
        /// <param name="sender">source object</param>
        /// <param name="e">event data</param>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Any typed text containing a non-digit is rejected. Setting Handled cancels the
            // input, so the boxes only receive the digits 0 to 9.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        #endregion

        /// <summary>
        /// Method called when Read Button is clicked.
        /// </summary>
        /// <param name="sender">source of button push</param>
        /// <param name="e">event data</param>
        private void Read_Click(object sender, RoutedEventArgs e)
        {
            trvm.ReadIMXRegisters(true);
        }

        /// <summary>
        /// Method called when Reboot Button is clicked.
        /// </summary>
        /// <param name="sender">source of button push</param>
        /// <param name="e">event data</param>
        private void Reboot_Click(object sender, RoutedEventArgs e)
        {
            trvm.SoftRebootIMX();
        }

        /// <summary>
        /// Method called when the Browse Button is clicked to search for
        /// the target CSV file
        /// </summary>
        /// <param name="sender">source of button push</param>
        /// <param name="e">event data</param>
        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenTargetCSVFolder("Target CSV Folder");
            txtCSVFilePath.Focus();
            // Move the caret to the end so the tail of the chosen path is visible.
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        /// <summary>
        /// Method called when the Browse Button is clicked to seach for the Image Files
        /// used during the ISB or Check Data Test.
        /// </summary>
        /// <param name="sender">source of button push</param>
        /// <param name="e">event data</param>
        private void BrowseImageFilesFolder_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.Description = "Image Folder containing Files for Exposure Sequence";
                fbd.ShowNewFolderButton = true;
                fbd.SelectedPath = fliProCameraManager.ToolSettings.ImageFilesFolder;
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    trvm.ImageFilesFolder = fbd.SelectedPath;
                    // The setting stores the parent of the chosen folder, not the folder itself.
                    // The next Browse therefore opens one level above the last selection.
                    fliProCameraManager.ToolSettings.ImageFilesFolder = System.IO.Path.GetDirectoryName(trvm.ImageFilesFolder);
                    // Persist the updated setting straight away so the next session starts from
                    // the same place.
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
            // Put the caret at the end of the text so the tail of a long path stays visible.
            txtImageFilesFolder.Focus();
            txtImageFilesFolder.CaretIndex = txtImageFilesFolder.Text.Length;

            // The folder box tooltip shows the folder path when one is set, so it is re-raised
            // after a possible change.
            OnPropertyChanged("ImageFilesFolderTextBoxToolTip");
        }

        #region Methods

        private void Initialize()
        {
            // The display strings pair with the camera unit values, from microseconds up to hours,
            // for the units combo box.
            ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>(){
                                 new TesterRoutinesViewModel.ExposureUnitClass(){ValueString = "usec", ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs},
                                 new TesterRoutinesViewModel.ExposureUnitClass(){ValueString = "msec", ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs},
                                 new TesterRoutinesViewModel.ExposureUnitClass(){ValueString = "secs", ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_secs},
                                 new TesterRoutinesViewModel.ExposureUnitClass(){ValueString = "mins", ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_mins},
                                 new TesterRoutinesViewModel.ExposureUnitClass(){ValueString = "hrs", ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_hours},
                               };

        }

        /// <summary>
        /// This method handles events when a new active camera is 
        /// identified.  Makes sure that the data context 
        /// information that the control panel is using is updated.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">event data</param>
        /// <returns>void</returns>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Clearing the DataContext first releases every binding on the old camera before the
            // new context is bound.
            this.DataContext = null;

            // Define the DataContext for this panel
            this.DataContext = new
            {
                ActiveCamera = fliProCameraManager.ActiveCamera,
                FliProCameraManager = fliProCameraManager,
                TesterRoutinesViewModel = trvm,
                IMXTestPanel = this,
            };
        }

        /// <summary>
        /// This method is called when the visibility for this panel changes.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // Each box is focused in turn only so that its caret can be moved to the end, which
            // shows the end of a long path.
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
            txtImageFilesFolder.Focus();
            txtImageFilesFolder.CaretIndex = txtImageFilesFolder.Text.Length;
            // The IMX test state is initialised every time the panel becomes visible, after the
            // controls are set.
            trvm.InitialIMXTest();
            OnPropertyChanged("ImageFilesFolderTextBoxToolTip");
        }

        /// <summary>
        /// This method stores the control panel data context.
        /// </summary>
        /// <param name="vm">Object</param>
        /// <returns>void</returns>
        public void SetDataContext(ZalneNia.ControlPanelViewModel vm)
        {
            // Kept for later use; the panel's own DataContext is not changed by this call.
            this.cpvm = vm;
        }

        #endregion Methods

        #region Properties

        public string ADCReadingToolTip
        {
            get { return TOOL_TIP_ADC_READING; }
        }

        public string BlueLEDOnToolTip
        {
            get { return TOOL_TIP_BLUE_LED_ON; }
        }

        public string CheckDataTestActiveToolTip
        {
            get { return TOOL_TIP_CHECK_DATA_TEST; }
        }

        public string ImageFilesFolderTextBoxToolTip
        {
            get 
            {
                // The path is shown when a folder is chosen. Otherwise the tooltip explains the
                // folder layout that is expected.
                if(!string.IsNullOrEmpty(trvm.ImageFilesFolder))
                    return trvm.ImageFilesFolder;
                else
                    return TOOL_TIP_IMAGE_FILES_FOLDER; 
            }
        }

        public string ImageFilesFolderToolTip
        {
            get { return TOOL_TIP_IMAGE_FILES_FOLDER; }
        }

        public string IMX183BoardTestToolTip
        {
            get { return TOOL_TIP_IMX_183_BOARD_TEST; }
        }

        public string InputPinsToolTip
        {
            get { return TOOL_TIP_INPUT_PINS; }
        }

        public string ISBTestActiveToolTip
        {
            get { return TOOL_TIP_ISB_TEST_ACTIVE; }
        }

        public string MultipleFrameCountToolTip
        {
            get { return TOOL_TIP_MULTIPLE_FRAME_COUNT; }
        }

        public string OutputPinsToolTip
        {
            get { return TOOL_TIP_OUTPUT_PINS; }
        }

        /// <summary>
        /// This returns the same tooltip text as IMX183BoardTestToolTip.
        /// </summary>
        public string ReadToolTip
        {
            get { return TOOL_TIP_IMX_183_BOARD_TEST; }
        }

        public string RedLEDOnToolTip
        {
            get { return TOOL_TIP_RED_LED_ON; }
        }

        public string TestPatternNumberToolTip
        {
            get { return TOOL_TIP_TEST_PATTERN_NUMBER; }
        }

        public string UseImageFilesForExposureSequenceToolTip
        {
            get { return TOOL_TIP_USE_IMAGE_FILES_FOR_EXPOSURE_SEQUENCE; }
        }

        public string UseTestPatternToolTip
        {
            get { return TOOL_TIP_USE_TEST_PATTERN; }
        }

        /// <summary>
        /// Indicate whether or not the Engineering Mode Button should be 
        /// visible on the Main Window.  This is based on whether or not
        /// an enginerering build was done.
        /// </summary>
        public Visibility EngineeringModeVisibility
        {
            get
            {
                // The Engineering Mode control is shown only for an engineering build and
                // collapsed otherwise.
                if (fliProCameraManager.EngineeringBuild == true)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        #endregion
    }
}
