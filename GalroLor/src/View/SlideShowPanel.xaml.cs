/*
 * Code-behind for a slide-show panel that lets the user step through the frames the display camera
 * holds in memory, by slider, arrow buttons or a typed index, and sets the playback display rate.
 * Frame indices run from 1 to the frame-list count. The index is read and written directly on
 * FliProCameraManager.DisplayCamera, and AvailableFrameCount and CurrentFrameIndex change
 * notifications are raised when the frame list, the frame queue or the slide-show view model
 * reports a change. SetControlPanelDataContext must run before anything uses sspvm, since it is
 * where the slide-show view model is obtained and its event subscribed. Flags keep programmatic
 * slider moves from writing the index back.
 */
using DrataNo;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for SlideShowPanel.xaml
    /// </summary>
    public partial class SlideShowPanel : CalteBex.Mvvm.ObservableUserControl
    {
        private static AutoResetEvent autoEvent = new AutoResetEvent(false);

        /// <summary>
        /// Singleton queue whose FrameQueueAction event triggers refreshes of the count and index.
        /// </summary>
        FliFrameQueue fliFrameQueue = FliFrameQueue.Instance;
        private FliProCameraManager fliProCameraManager;
        /// <summary>
        /// Replaced by SetControlPanelDataContext; used to ask for a histogram refresh after a
        /// typed index change.
        /// </summary>
        private ZalneNia.ControlPanelViewModel cpvm;
        /// <summary>
        /// Null until SetControlPanelDataContext assigns it; DisplayRateSliderValue, the run button
        /// and the display-rate slider all dereference it.
        /// </summary>
        private ZalneNia.SlideShowPanelViewModel sspvm = null;
        /// <summary>
        /// Raised while CurrentFrameIndexTextChanged moves the slider, so
        /// slrCurrentFrame_ValueChanged does not write the index back.
        /// </summary>
        private bool IsInCurrentFrameIndexTextChanged = false;
        private int _CurrentFrameSliderValue = 1;
        private int _DisplayRateSliderValue = 10;
        /// <summary>
        /// Both of these flags are set on mouse enter and cleared on mouse leave, so they mark the
        /// pointer over the slider, not a pressed button.
        /// </summary>
        private bool DisplayRateMouseIsDown = false;
        private bool MouseIsDown = false;

        #region tool tip strings
        private const string TOOL_TIP_AVAILABLE_FRAME_COUNT = "The number of frames currently held in memory.\n" +
            "(NOTE: To change this value change the Max Frames Kept in Memory)";
        private const string TOOL_TIP_CURRENT_FRAME_INDEX = "The index in the list of frames.";
        private const string TOOL_TIP_CURRENT_FRAME_SLIDER = "From newest to oldest the list of frames held in memory.";
        private const string TOOL_TIP_DISPLAY_RATE = "Determines the rate at which the frames are presented.\n" +
            "Move left to increase, Right to decrease.";
        private const string TOOL_TIP_METADATA_FRAME_NUMBER = "The frame number stored in the metadata of the current frame.";

        public string AvailableFrameCountToolTip
        {
            get { return TOOL_TIP_AVAILABLE_FRAME_COUNT; }
        }

        public string CurrentFrameIndexToolTip
        {
            get { return TOOL_TIP_CURRENT_FRAME_INDEX; }
        }

        public string CurrentFrameSliderToolTip
        {
            get { return TOOL_TIP_CURRENT_FRAME_SLIDER; }
        }

        public string DisplayRateToolTip
        {
            get { return TOOL_TIP_DISPLAY_RATE; }
        }

        public string MetaDataFrameNumberToolTip
        {
            get { return TOOL_TIP_METADATA_FRAME_NUMBER; }
        }

        #endregion

        #region Properties with public getters
        public int AvailableFrameCount
        {
            get
            {
                // Read live from the display camera on each get; change notification comes from
                // the frame-list and frame-queue handlers.
                return fliProCameraManager.DisplayCamera.FrameList.Count;
            }
        }

        /// <summary>
        /// Passes straight through to the display camera and raises no change itself, so callers
        /// raise CurrentFrameIndex afterwards.
        /// </summary>
        public int CurrentFrameIndex
        {
            get
            {
                return fliProCameraManager.DisplayCamera.CurrentFrameIndex;
            }

            set
            {
                fliProCameraManager.DisplayCamera.CurrentFrameIndex = value;
            }
        }

        public int CurrentFrameSliderValue
        {
            get { return _CurrentFrameSliderValue; }
            set { SetValue(ref _CurrentFrameSliderValue, value, "CurrentFrameSliderValue"); }
        }
        public int DisplayRateSliderValue
        {
            get { return _DisplayRateSliderValue; }
            set
            {
                // Forwards only when SetValue reports a change; the slider value is scaled by 100,
                // so 10 becomes a DisplayRate of 1000.
                if (SetValue(ref _DisplayRateSliderValue, value, "DisplayRateSliderValue"))
                {
                    sspvm.DisplayRate = value * 100;
                }
            }
        }
        #endregion

        #region This is used to populate the exposure time drop down
        /// <summary>
        /// Pairs a display label with an exposure unit, so a drop-down can show the text and bind
        /// the enum.
        /// </summary>
        public class ExposureUnitClass
        {
            public string ValueString { get; set; }
            public FliProCamera.ExposureUnits_Enum ValueEnum { get; set; }
        }

        public List<ExposureUnitClass> ExposureUnitList { get; set; }
        #endregion

        #region Initialization code (both private and public)
        public SlideShowPanel()
        {
            InitializeComponent();
            cpvm = ZalneNia.ControlPanelViewModel.Instance;
            fliProCameraManager = FliProCameraManager.Instance;
            // Bindings use the names DisplayCamera and ssp. DisplayCamera is captured at this
            // point, so a new display camera needs a rebuilt context.
            DataContext = new { fliProCameraManager.DisplayCamera, ssp = this };
            // Fills ExposureUnitList before the event subscriptions below.
            Initialize();
            fliProCameraManager.ActiveCameraAction += new EventHandler<FliProCameraManager.ActiveCameraEventArgs>(NotifyActiveCameraActionProc);
            fliProCameraManager.NewActiveCameraActionSecondary += new EventHandler<FliProCameraManager.ActiveCameraEventArgs>(NotifyNewActiveCameraActionProc);
            fliFrameQueue.FrameQueueAction += new EventHandler<FliFrameQueue.FrameQueueEventArgs>(NotifyFrameQueueActionProc);
            // Subscribes to the frame list of the display camera present now; the new-camera
            // handler subscribes again for each later one.
            fliProCameraManager.DisplayCamera.FrameListChanged += new EventHandler<FliProCamera.FrameListEventArgs>(NotifyFrameListActionProc);
        }

        private void Initialize()
        {
            ExposureUnitList = new List<ExposureUnitClass>()
            {
                new ExposureUnitClass(){ValueString = "usec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs},
                new ExposureUnitClass(){ValueString = "msec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mSecs},
                new ExposureUnitClass(){ValueString = "secs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_secs},
                new ExposureUnitClass(){ValueString = "mins", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mins},
                new ExposureUnitClass(){ValueString = "hrs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_hours},
            };
        }

        #endregion

        #region Event Handling Methods

        private void NotifyFrameListActionProc(object sender, FliProCamera.FrameListEventArgs e)
        {
            // Inserts raise nothing here; only other frame-list changes refresh the count and the
            // index.
            if(!e.IsInsert)
            {
                OnPropertyChanged("AvailableFrameCount");
                OnPropertyChanged("CurrentFrameIndex");
            }
        }

        private void NotifyFrameQueueActionProc(object sender, FliFrameQueue.FrameQueueEventArgs e)
        {
            OnPropertyChanged("AvailableFrameCount");
            OnPropertyChanged("CurrentFrameIndex");
        }
        
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Cleared, then rebuilt with the new DisplayCamera and the current sspvm, which is
            // still null if SetControlPanelDataContext has not run.
            DataContext = null;
            DataContext = new { fliProCameraManager.DisplayCamera, sspvm, ssp = this };
            fliProCameraManager.DisplayCamera.FrameListChanged += new EventHandler<FliProCamera.FrameListEventArgs>(NotifyFrameListActionProc);
        }

        private void NotifySlideShowActionProc(object sender, ZalneNia.SlideShowPanelViewModel.SlideShowActionEventArgs e)
        {
            // An index below 1 selects the last frame, the list count: with 5 frames, an index of
            // 0 selects frame 5.
            if (e.Index < 1 )
            {
                fliProCameraManager.DisplayCamera.CurrentFrameIndex = fliProCameraManager.DisplayCamera.FrameList.Count;
            } 
            else
            {
                fliProCameraManager.DisplayCamera.CurrentFrameIndex = e.Index;
            }
            OnPropertyChanged("CurrentFrameIndex");
        }

        private void NumberValidationFrameListCountTextBox(object sender, TextCompositionEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
            if(!e.Handled)
            {
                // Builds the text the box would hold after this input: the part before the
                // selection, the typed text, then the part after the selection. "123" with "2"
                // selected and "9" typed gives "193".
                string wholeString = txt.Text.Substring(0, txt.SelectionStart) + e.Text;
                if (txt.Text.Length > txt.SelectionStart + txt.SelectionLength)
                {
                    wholeString += txt.Text.Substring(txt.SelectionStart + txt.SelectionLength);
                }
                // A space already in the box, or a run of digits too long for an int, does not
                // parse; such text is taken as the largest value, so the frame count is shown.
                int newNum;
                if (!int.TryParse(wholeString, out newNum))
                {
                    newNum = int.MaxValue;
                }
                int fCount = fliProCameraManager.DisplayCamera.FrameList.Count;
                // A value above the frame count replaces the box with the count and drops the
                // input; with 50 frames, "193" becomes "50".
                if (newNum > fCount)
                {
                    txt.Text = fliProCameraManager.DisplayCamera.FrameList.Count.ToString();
                    e.Handled = true;
                }
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Any non-digit in the typed text rejects the whole input.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Call after construction to attach the control panel's slide-show view model; until then
        /// sspvm is null.
        /// </summary>
        public void SetControlPanelDataContext(ZalneNia.ControlPanelViewModel cp)
        {
            cpvm = cp;
            sspvm = cpvm.GetSlideShowPanelViewModel();
            sspvm.SlideShowAction += new EventHandler<ZalneNia.SlideShowPanelViewModel.SlideShowActionEventArgs>(NotifySlideShowActionProc);

            // Reset to null and rebuilt so the bindings now include sspvm.
            DataContext = null;
            DataContext = new { fliProCameraManager.DisplayCamera, sspvm, ssp = this };
        }

        #endregion
        #region Button handlers

        private void ClearSavedImages_Click(object sender, RoutedEventArgs e)
        {
            fliProCameraManager.DisplayCamera.ClearFrameList();
        }

        /// <summary>
        /// The flag is raised while the slider is moved programmatically, so
        /// slrCurrentFrame_ValueChanged does not write the index back and loop. Text that is not a
        /// number that fits in an int is left alone, as an empty box is.
        /// </summary>
        private void CurrentFrameIndexTextChanged(object sender, TextChangedEventArgs e)
        {
            int frameIndex;
            if (!String.IsNullOrEmpty(CurrentFrameIndexText.Text) && int.TryParse(CurrentFrameIndexText.Text, out frameIndex))
            {
                fliProCameraManager.DisplayCamera.CurrentFrameIndex = frameIndex;
                // After a valid typed index, the control panel is told so its histogram data can
                // refresh.
                cpvm.OnHistogramDataAction(new EventArgs());
            }
            IsInCurrentFrameIndexTextChanged = true;
            // Reads the index back from the camera, so the slider still shows the current index
            // when the box is empty or cannot be parsed.
            CurrentFrameSliderValue = fliProCameraManager.DisplayCamera.CurrentFrameIndex;
            slrCurrentFrame.Value = CurrentFrameSliderValue;
            IsInCurrentFrameIndexTextChanged = false;
        }

        private void FrameDecrease_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stops at 1, the first frame. The flag lets slrCurrentFrame_ValueChanged accept a
            // slider move caused by this change.
            if (CurrentFrameSliderValue > 1)
            {
                MouseIsDown = true;
                CurrentFrameSliderValue -= 1;
                MouseIsDown = false;
            }
        }

        private void FrameIncrease_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stops at AvailableFrameCount, the last frame; the flag works as in the decrease
            // handler.
            if (CurrentFrameSliderValue < AvailableFrameCount)
            {
                MouseIsDown = true;
                CurrentFrameSliderValue += 1;
                MouseIsDown = false;
            }
        }

        private void RunSlideShow_Click(object sender, RoutedEventArgs e)
        {
            sspvm.RunSlideShowClick();
        }   

        #endregion

        private void NotifyActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // If either the frame or its metadata is null, the frame-number box is left unchanged.
            if ((fliProCameraManager.DisplayCamera.CurrentFrame != null) &&
                (fliProCameraManager.DisplayCamera.CurrentFrame.FrameMetaData != null))
            {
                CurrentFrameNumberText.Text = fliProCameraManager.DisplayCamera.CurrentFrame.FrameMetaData.FrameNumber.ToString();
            }
        }

        private void slrCurrentFrame_MouseEnter(object sender, MouseEventArgs e)
        {
            MouseIsDown = true;
        }

        private void slrCurrentFrame_MouseLeave(object sender, MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        private void slrCurrentFrame_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Writes back only changes that come from the user: not during the text-changed sync,
            // and only while MouseIsDown is set. The double is truncated to an int.
            if(!IsInCurrentFrameIndexTextChanged && MouseIsDown)
            {
                CurrentFrameIndex = (int)e.NewValue;
                OnPropertyChanged(nameof(CurrentFrameIndex));
            }
        }

        private void slrDisplayRate_MouseEnter(object sender, MouseEventArgs e)
        {
            DisplayRateMouseIsDown = true;
        }

        private void slrDisplayRate_MouseLeave(object sender, MouseEventArgs e)
        {
            DisplayRateMouseIsDown = false;
        }

        private void slrDisplayRate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (DisplayRateMouseIsDown)
            {
                // Scaled by 100 and truncated, as in DisplayRateSliderValue: 2.5 gives 250.
                sspvm.DisplayRate = (int)(e.NewValue * 100);
            }
        }
    }
}
