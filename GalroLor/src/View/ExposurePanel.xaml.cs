/*
 * Code-behind for a WPF panel that edits a camera's exposure, clearing exposure, clearing LED
 * on-time, exposure delay and frame interval, each through a text box, a slider and a unit combo
 * box. All reads and writes go through the ActiveCamera of the FliProCameraManager singleton. The
 * DataContext exposes that camera as Camera and this control as This for the bindings. Typed
 * digits are checked and limited by the camera's GetExposureTimeLimit, then mirrored to a slider
 * position and a clock string; slider drags run the other way, through a piecewise scale back to a
 * time. Two flags shared by all handlers, IsInExposureTimeTextChanged and MouseIsDown, decide
 * whether a slider change counts as user input.
 */
namespace GalroLor.View
{
    using DrataNo;
	using CalteBex.Mvvm;
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
 
    public partial class ExposurePanel : ObservableUserControl
    {
        /// <summary>
        /// Set in the constructor from the manager singleton. Every handler reads ActiveCamera
        /// through it at the moment it runs, so after a camera switch the handlers act on the new
        /// camera without being wired again.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        private FliFrameQueue fliFrameQueue = FliFrameQueue.Instance;
        static AutoResetEvent autoEvent = new AutoResetEvent(false);

        //---------------------------------------------------
        // Constantants 
        //---------------------------------------------------
        #region Constants

        private const string TOOL_TIP_CLEARING_EXPOSURE             = "The amount of time the Clearing Exposure will last.";
        private const string TOOL_TIP_CLEARING_LED_ON_TIME          = "The amount of time the LED will be on during the Clearing Exposure.";
        private const string TOOL_TIP_EXPOSURE_DELAY                = "The amount of time to Delay from the end of an Exposure to the start of the next.";
        private const string TOOL_TIP_EXPOSURE_FRAME_INTERVAL       = "The amount of time between the start of consecutive Exposures.";
        private const string TOOL_TIP_EXPOSURE                      = "The amount of time the Exposure will last.";
        private const string TOOL_TIP_EXPOSURE_UNIT                 = "The time unit of the amount of time selected.";
        private const string TOOL_TIP_EXPOSURE_UNIT_USEC            = "The time will be truncated to 10 uSec units automatically.";
        private const string TOOL_TIP_FINISH_FLUSH                  = "Tells the sensor to complete clearing the rows before starting the exposure.";
        private const string TOOL_TIP_IMMEDIATE                     = "Tells the sensor to start the exposure at the current row being cleared on the sensor.\n(ie. Don't return to row zero of the sensor to start the exposure)";
        private const string TOOL_TIP_USE_CLEARING_EXPOSURE         = "True sends a clearing exposure, base on the below settings,\nwhich is ignored before sending the target exposure.";

        #endregion

        #region Properties

        /// <summary>
        /// Pairs the text shown in a unit combo box with the camera enum value it selects.
        /// Instances are created only by Initialize.
        /// </summary>
        public class ExposureUnitClass
        {
            public string ValueString { get; set; }
            public FliProCamera.ExposureUnits_Enum ValueEnum { get; set; }

        }

        /// <summary>
        /// Fixed tooltips return their constant; bindings reach them through the This member of the
        /// DataContext.
        /// </summary>
        public string ClearingExposureToolTip                 { get { return TOOL_TIP_CLEARING_EXPOSURE; } }
        public string ClearingLEDOnTimeToolTip                { get { return TOOL_TIP_CLEARING_LED_ON_TIME; } }
        /// <summary>
        /// Unit tooltips are worked out from the camera's current units each time they are read:
        /// microseconds get the note about 10 uSec truncation, and every other unit gets the
        /// generic text. Nothing here watches those units, so the unit handlers raise
        /// OnPropertyChanged with these property names after a change, or the tooltip would keep
        /// its old text.
        /// </summary>
        public string ClearingExposureUnitToolTip             { get { if (fliProCameraManager.ActiveCamera.ClearingExposureUnits != FliProCamera.ExposureUnits_Enum.units_uSecs) return TOOL_TIP_EXPOSURE_UNIT; else return TOOL_TIP_EXPOSURE_UNIT_USEC; } }
        public string ClearingLEDOnTimeUnitToolTip            { get { if (fliProCameraManager.ActiveCamera.ClearingLEDOnTimeUnits != FliProCamera.ExposureUnits_Enum.units_uSecs) return TOOL_TIP_EXPOSURE_UNIT; else return TOOL_TIP_EXPOSURE_UNIT_USEC; } }
        public string ExposureDelayToolTip                    { get { return TOOL_TIP_EXPOSURE_DELAY; } }
        public string ExposureFrameIntervalToolTip            { get { return TOOL_TIP_EXPOSURE_FRAME_INTERVAL; } }
        public string ExposureToolTip                         { get { return TOOL_TIP_EXPOSURE; } }
        public string ExposureUnitToolTip                     { get { if (fliProCameraManager.ActiveCamera.ExposureUnits != FliProCamera.ExposureUnits_Enum.units_uSecs) return TOOL_TIP_EXPOSURE_UNIT; else return TOOL_TIP_EXPOSURE_UNIT_USEC; } }
        public string ExposureDelayTimeUnitToolTip            { get { if (fliProCameraManager.ActiveCamera.ExposureDelayUnits != FliProCamera.ExposureUnits_Enum.units_uSecs) return TOOL_TIP_EXPOSURE_UNIT; else return TOOL_TIP_EXPOSURE_UNIT_USEC; } }
        public string ExposureFrameIntervalUnitToolTip        { get { if (fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits != FliProCamera.ExposureUnits_Enum.units_uSecs) return TOOL_TIP_EXPOSURE_UNIT; else return TOOL_TIP_EXPOSURE_UNIT_USEC; } }
        public string ImmediateToolTip                        { get { return TOOL_TIP_IMMEDIATE; } }
        public string UseClearingExposureToolTip              { get { return TOOL_TIP_USE_CLEARING_EXPOSURE; } }

        /// <summary>
        /// Slider positions are stored here and raised through SetValue. Clearing exposure, LED
        /// on-time and exposure start at position 1, while delay and frame interval start at 0.
        /// </summary>
        long _ClearingExposureTimeSliderValue = 1;
        public long ClearingExposureTimeSliderValue { get { return _ClearingExposureTimeSliderValue; } set { SetValue(ref _ClearingExposureTimeSliderValue, value); } }

        long _ClearingLEDOnTimeSliderValue = 1;
        public long ClearingLEDOnTimeSliderValue { get { return _ClearingLEDOnTimeSliderValue; } set { SetValue(ref _ClearingLEDOnTimeSliderValue, value); } }

        /// <summary>
        /// The delay and frame-interval clock strings live on this control, while the exposure and
        /// clearing-exposure clocks are stored on the camera. Handlers must write each clock to the
        /// matching owner.
        /// </summary>
        protected string _ExposureDelayClock = "00:00:00.000";
        public string ExposureDelayClock { get { return _ExposureDelayClock; } set { SetValue(ref _ExposureDelayClock, value); } }

        long _ExposureDelayTimeSliderValue = 0;
        public long ExposureDelayTimeSliderValue { get { return _ExposureDelayTimeSliderValue; } set { SetValue(ref _ExposureDelayTimeSliderValue, value); } }

        protected string _ExposureFrameIntervalClock = "00:00:00.000";
        public string ExposureFrameIntervalClock { get { return _ExposureFrameIntervalClock; } set { SetValue(ref _ExposureFrameIntervalClock, value); } }

        long _ExposureFrameIntervalTimeSliderValue = 0;
        public long ExposureFrameIntervalTimeSliderValue { get { return _ExposureFrameIntervalTimeSliderValue; } set { SetValue(ref _ExposureFrameIntervalTimeSliderValue, value); } }

        long _ExposureTimeSliderValue = 1;
        public long ExposureTimeSliderValue { get { return _ExposureTimeSliderValue; } set { SetValue(ref _ExposureTimeSliderValue, value); } }

        /// <summary>
        /// Filled once per instance by Initialize, in order from the smallest unit to the largest,
        /// and shared by the unit combo boxes through This.
        /// </summary>
        public List<ExposureUnitClass>  ExposureUnitList        { get; set; }

        #endregion

        #region Constructor / Initialize

        //-------------------------------------------------------------------------------------------------
        // Constructor 
        //-------------------------------------------------------------------------------------------------

        public ExposurePanel()
        {
            // Must run first so that the named controls the handlers use, such as slrExposure and
            // ExposureTimeText, exist before anything touches them.
            this.InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            // The unit list is made before the DataContext, which holds the camera that is active
            // at construction time. NotifyNewActiveCameraActionProc rebuilds it when the active
            // camera changes.
            Initialize();

            // Bindings reach camera settings through Camera and this control's own tooltips,
            // clocks and slider values through This.
            this.DataContext = new { Camera = fliProCameraManager.ActiveCamera, This = this };

            // When the manager reports a new active camera, NotifyNewActiveCameraActionProc
            // rebuilds the DataContext so the bindings move to that camera.
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc; 
        }

        //-------------------------------------------------------------------------------------------------
        // Initialize
        //-------------------------------------------------------------------------------------------------

        private void Initialize()
        {
            // Each entry maps a display string to the enum value the camera uses. The unit
            // tooltips compare only against units_uSecs, the first entry.
            ExposureUnitList = new List<ExposureUnitClass>
            {
                new ExposureUnitClass{ ValueString = "usec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs },
                new ExposureUnitClass{ ValueString = "msec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mSecs },
                new ExposureUnitClass{ ValueString = "secs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_secs },
                new ExposureUnitClass{ ValueString = "mins", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mins },
                new ExposureUnitClass{ ValueString = "hrs",  ValueEnum = FliProCamera.ExposureUnits_Enum.units_hours  },
            };
        }
        #endregion

        #region Notification Event Procedures

        //-------------------------------------------------------------------------------------------------
        // Notification Event Procedures 
        //-------------------------------------------------------------------------------------------------

        #region Exposure, Delay, FrameInterval Time 

        bool IsInExposureTimeTextChanged = false;

        /// <summary>
        /// Rebuilds the delay, frame-interval and exposure clock strings from the camera's stored
        /// times and units. GetClockFromTimeDisplay writes its result into ClockString by
        /// reference, and the same variable is reused for all three calls, so each assignment has
        /// to come straight after its own call. Nothing is refreshed while the camera reports its
        /// force-property-change flag as set.
        /// </summary>
        private void NotifyExposureTimeActionProc(Object sender, EventArgs e)
        {
            String ClockString = String.Empty;

            if (!fliProCameraManager.ActiveCamera.GetForcePropertyChange())
            {
                //--------------------------
                // Exposure Delay time
                //--------------------------
                fliProCameraManager.ActiveCamera.GetClockFromTimeDisplay(
                                FliProCamera.ExposureClockType_Enum.delay,
                                fliProCameraManager.ActiveCamera.ExposureDelayTime,
                                fliProCameraManager.ActiveCamera.ExposureDelayUnits,
                                ref ClockString);
                ExposureDelayClock = ClockString;

                //--------------------------
                // Exposure Frame Interval
                //--------------------------
                fliProCameraManager.ActiveCamera.GetClockFromTimeDisplay(
                                FliProCamera.ExposureClockType_Enum.interval,
                                fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime,
                                fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits,
                                ref ClockString);
                ExposureFrameIntervalClock = ClockString;

                //--------------------------
                // Exposure time
                //--------------------------
                fliProCameraManager.ActiveCamera.GetClockFromTimeDisplay(
                                FliProCamera.ExposureClockType_Enum.exposure,
                                fliProCameraManager.ActiveCamera.ExposureTime,
                                fliProCameraManager.ActiveCamera.ExposureUnits,
                                ref ClockString);
                // Unlike the two clocks above, the exposure clock is written to the camera rather
                // than to this control.
                fliProCameraManager.ActiveCamera.ExposureClock = ClockString;
            }
        }
        #endregion

        #region Active Camera
        /// <summary>
        /// Ignores its arguments and reads the new camera from the manager, so it stays correct
        /// whatever the event carries.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(Object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            this.DataContext = null;  // Need this to update combobox selection. 
            this.DataContext = new { Camera = fliProCameraManager.ActiveCamera, This = this };

        }
        #endregion

        #endregion

        #region UI Event procedures

        //-------------------------------------------------------------------------------------------------
        // UI Event procedures
        //-------------------------------------------------------------------------------------------------

        #region NumberValidationTextBox
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // The cast assumes this handler is attached only to TextBox controls; any other sender
            // would throw InvalidCastException.
            TextBox tb = (TextBox)sender;
            // e.Text holds only the newly typed chunk, not the whole box. Marking the event
            // handled when the chunk has any non-digit keeps that chunk out of the box.
            Regex regex = new Regex(@"^[0-9]+$");

            e.Handled = !regex.IsMatch(e.Text);

            if (!e.Handled) 
            {
                // Rebuilds the text as it would read after this keystroke, with any selection
                // replaced. For "123" with "2" selected, typing "9" gives "1" + "9" + "3" = "193".
                String newText = tb.Text.Substring(0, tb.SelectionStart) + e.Text;

                // The tail after the selection is appended only when text remains past it. A caret
                // at the end has nothing to add.
                if (tb.Text.Length > tb.SelectionStart + tb.SelectionLength)
                {
                    newText += tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);
                }

                // Digits past the range of long are treated as long.MaxValue, so the cap below
                // applies. The only check before this point is that the text is all digits.
                long newValue;
                if (!long.TryParse(newText, out newValue)) newValue = long.MaxValue;

                //--------------------------------------------------------
                // Truncate the value at 100000, which is Exposure Time 
                // Slider 170 with the highest units of Secs.    
                //--------------------------------------------------------
                if (newValue > 100000)
                {
                    // Writing the capped text and marking the event handled drops the keystroke.
                    // For example, "99999" followed by "9" would give 999999, so the box shows
                    // "100000" instead.
                    tb.Text = "100000";
                    newText = "100000";
                    e.Handled = true; 
                }
                      
                // After the cap, newText holds at most "100000" and is all digits, so the
                // conversion to int cannot overflow.
                newValue = Convert.ToInt32(newText);
                long OldValue = newValue;

                // GetExposureTimeLimit is called with the exposure units and a false flag. The
                // text is rewritten and the keystroke swallowed only when its result differs from
                // the typed value; otherwise the keystroke goes into the box unchanged.
                newValue = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(newValue, fliProCameraManager.ActiveCamera.ExposureUnits, false);

                if (newValue != OldValue)
                {
                    tb.Text = newValue.ToString();
                    e.Handled = true;
                }
            }
        }
        #endregion

        #region ClearingExposureTimeTextChanged 
        private void ClearingExposureTimeText_LostFocus(Object sender, RoutedEventArgs e)
        {
            // Settles the clearing exposure value when the box loses focus. The cast assumes the
            // sender is a TextBox.
            TextBox tb = (TextBox)sender;

            if (String.IsNullOrEmpty(tb.Text))
            {
                // An empty box becomes "0", so the limit call below always gets a number.
                tb.Text = "0";
            }

            long newValue;
            // Text that does not parse as a long is taken as long.MaxValue, so the limit call
            // below decides what is kept.
            if (!long.TryParse(tb.Text, out newValue)) newValue = long.MaxValue;
            long OldValue = newValue;

            // The true flag here differs from the false used per keystroke. The clearing units are
            // passed rather than the exposure units.
            newValue = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(newValue, fliProCameraManager.ActiveCamera.ClearingExposureUnits, true);

            if (newValue != OldValue)
            {
                tb.Text = newValue.ToString();
                // Called directly with nulls. ClearingExposureTimeTextChanged ignores its
                // arguments and reads ClearingExposureTimeText by name, so the slider and clock
                // follow the corrected text.
                this.ClearingExposureTimeTextChanged(null, null);
            }
        }
        #endregion

        #region ClearingExposureTimeTextChanged 
        private void ClearingExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Stays 0 when the box is empty or its text does not parse.
            long ExposureClearingTimeValue = 0;

            if (!String.IsNullOrEmpty(ClearingExposureTimeText.Text))
            {
                long.TryParse(ClearingExposureTimeText.Text, out ExposureClearingTimeValue);
            }

            // Raised around the slider update because slrClearingExposure_ValueChanged also fires
            // for changes made by code. Without it, that handler could work out a time from the
            // new slider position and overwrite the value just typed.
            this.IsInExposureTimeTextChanged = true;

            // The manager turns the typed time into a slider position, stored through the bound
            // property.
            ClearingExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(ExposureClearingTimeValue);

            // The clock is built from the typed value, not the camera's stored time, using the
            // current clearing units.
            fliProCameraManager.ActiveCamera.ClearingExposureClock = FliProCamera.GetClockFromTime(ExposureClearingTimeValue, fliProCameraManager.ActiveCamera.ClearingExposureUnits);
            
            // Cleared so that later user drags on the slider are handled again.
            this.IsInExposureTimeTextChanged = false;
        }
        #endregion

        #region ClearingExposureUnits_SelectionChanged 
        private void ClearingExposureUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Builds the clock from the stored ClearingExposureTime, so it also works when the
            // slider handler calls it with null arguments just after storing a new time.
            fliProCameraManager.ActiveCamera.ClearingExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ClearingExposureTime, fliProCameraManager.ActiveCamera.ClearingExposureUnits);

            // Refreshes the unit tooltip, which changes text when microseconds are picked or left.
            OnPropertyChanged("ClearingExposureUnitToolTip");
        }
        #endregion

        #region ClearingLEDOnTimeTextChanged 
        private void ClearingLEDOnTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // An int here, where the other text handlers use long. Digits beyond int.MaxValue fail
            // to parse and count as 0.
            int ExposureLEDOnTimeValue = 0;

            if (!String.IsNullOrEmpty(ClearingLEDOnTimeText.Text))
            {
                int.TryParse(ClearingLEDOnTimeText.Text, out ExposureLEDOnTimeValue);
            }

            this.IsInExposureTimeTextChanged = true;

            ClearingLEDOnTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(ExposureLEDOnTimeValue);
            // The slider control is also set directly. The guard flag is already raised, so
            // slrClearingLEDOnTime_ValueChanged ignores this change.
            slrClearingLEDOnTime.Value   = ClearingLEDOnTimeSliderValue;

            // Built from the typed value and the current LED on-time units, and stored on the
            // camera.
            fliProCameraManager.ActiveCamera.ClearingLEDOnTimeClock = FliProCamera.GetClockFromTime(ExposureLEDOnTimeValue, fliProCameraManager.ActiveCamera.ClearingLEDOnTimeUnits);
            
            this.IsInExposureTimeTextChanged = false;
        }
        #endregion

        #region ClearingLEDOnTimeUnits_SelectionChanged 
        private void ClearingLEDOnTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads ClearingLEDOnTimeValue, the field the LED slider handler writes, so a drag and
            // a unit change give the same clock.
            fliProCameraManager.ActiveCamera.ClearingLEDOnTimeClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ClearingLEDOnTimeValue, fliProCameraManager.ActiveCamera.ClearingLEDOnTimeUnits);

            OnPropertyChanged("ClearingLEDOnTimeUnitToolTip");
        }
        #endregion
        #region ExposureDelayTimeTextChanged 
        private void ExposureDelayTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Stays 0 when the box is empty or the text does not parse.
            long ExposureDelayValue = 0;

            if (!String.IsNullOrEmpty(ExposureDelayTimeText.Text))
            {
                long.TryParse(ExposureDelayTimeText.Text, out ExposureDelayValue);
            }

            // Same guard as the other text handlers, so the delay slider's ValueChanged ignores
            // the update below.
            this.IsInExposureTimeTextChanged = true;

            ExposureDelayTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(ExposureDelayValue);

            // The delay clock is stored on this control, using the delay units.
            ExposureDelayClock = FliProCamera.GetClockFromTime(ExposureDelayValue, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
            
            this.IsInExposureTimeTextChanged = false;
        }
        #endregion

        #region ExposureFrameIntervalTimeTextChanged 
        private void ExposureFrameIntervalTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // As in the other text handlers, text that does not parse (a space can get past
            // PreviewTextInput) counts as 0, the same as an empty box.
            long ExposureStartDelay = 0;

            if (!String.IsNullOrEmpty(ExposureFrameIntervalTimeText.Text))
            {
                long.TryParse(ExposureFrameIntervalTimeText.Text, out ExposureStartDelay);
            }

            // The guard keeps slrExposureFrameInterval_ValueChanged from turning the programmatic
            // slider change back into a time.
            this.IsInExposureTimeTextChanged = true;

            ExposureFrameIntervalTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(ExposureStartDelay);

            // The interval clock is stored on this control, using the frame interval units.
            ExposureFrameIntervalClock = FliProCamera.GetClockFromTime(ExposureStartDelay, fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits);
            
            this.IsInExposureTimeTextChanged = false;
        }
        #endregion

        #region ExposureTimeText Setters
        //------------------------------------------------------------
        // ExposureTimeText Setters
        //------------------------------------------------------------

        private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e)
        {
            // Settles the exposure value when the box loses focus. The cast assumes the sender is
            // a TextBox.
            TextBox tb = (TextBox)sender;

            if (String.IsNullOrEmpty(tb.Text))
            {
                tb.Text = "0";
            }

            long newValue;
            // Unparsable text becomes long.MaxValue, leaving the limit call to choose the kept
            // value.
            if (!long.TryParse(tb.Text, out newValue)) newValue = long.MaxValue;
            long OldValue = newValue;

            FliProCamera.ExposureUnits_Enum PropertyUnits = fliProCameraManager.ActiveCamera.ExposureUnits;
            FliProCamera.ExposureUnits_Enum PropertyDelayUnits = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            long PropertyDelayTime = fliProCameraManager.ActiveCamera.ExposureDelayTime;

            // This overload takes the exposure units and the delay time and units by reference and
            // may change any of them. The local copies are written back to the camera just after,
            // so the camera ends up with whatever the limit call chose.
            newValue = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(newValue, ref PropertyUnits, ref PropertyDelayTime, ref PropertyDelayUnits, true);
            fliProCameraManager.ActiveCamera.ExposureUnits = PropertyUnits;

            fliProCameraManager.ActiveCamera.ExposureDelayTime  = PropertyDelayTime;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = PropertyDelayUnits;

            // Only a changed value rewrites the box and reruns the text handler. Units or delay
            // adjusted by the limit call are stored either way.
            if (newValue != OldValue)
            {
                tb.Text = newValue.ToString();
                // Called directly with nulls. The handler reads ExposureTimeText by name, so the
                // slider and clock match the corrected value.
                this.ExposureTimeTextChanged(null, null);
            }
        }

        private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Stays 0 when the box is empty or the text does not parse as a long.
            long ExposureTimeValue = 0;

            if (!String.IsNullOrEmpty(ExposureTimeText.Text))
            {
                long.TryParse(ExposureTimeText.Text, out ExposureTimeValue);
            }

            this.IsInExposureTimeTextChanged = true;

            ExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(ExposureTimeValue);
            // Sets the slider control as well as the bound property, while the guard flag keeps
            // slrExposure_ValueChanged from reacting.
            this.slrExposure.Value = ExposureTimeSliderValue;

            // The exposure clock goes to the camera, built from the typed value and the current
            // exposure units.
            fliProCameraManager.ActiveCamera.ExposureClock = FliProCamera.GetClockFromTime(ExposureTimeValue, fliProCameraManager.ActiveCamera.ExposureUnits);

            this.IsInExposureTimeTextChanged = false;
        }
        #endregion

        #region ExposureTimeSliders
        //------------------------------------------------------------
        // ExposureTimeSliders
        //------------------------------------------------------------
        bool MouseIsDown = false;
        private void slrClearingExposure_MouseEnter(object sender, MouseEventArgs e)
        {
            // MouseIsDown becomes true when the pointer enters a slider and false when it leaves,
            // not on a button press. It is one field shared by every slider handler here.
            MouseIsDown = true;
        }

        private void slrClearingExposure_MouseLeave(object sender, MouseEventArgs e)
        {
            // Once cleared, value changes on any slider are ignored until the pointer enters a
            // slider again.
            MouseIsDown = false;
        }

        private void slrClearingExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // This changed event is also raised when we programatically change the value of the slider, so only
            // update the Exposure Time if the value changed event properly detects it was a mouse change. 
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                // Slider positions map to times on a piecewise scale: positions below 11 are the
                // time itself, so position 7 gives 7 before limiting.
                if (e.NewValue < 11)
                {
                    // Convert.ToInt32 rounds a double to the nearest integer, with halves going to
                    // the even neighbour, so 6.5 gives 6 and 7.5 gives 8.
                    fliProCameraManager.ActiveCamera.ClearingExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ClearingExposureUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    // Steps of 5 from 10: position 11 gives 10 + 1*5 = 15, and 28 gives 10 + 18*5
                    // = 100.
                    fliProCameraManager.ActiveCamera.ClearingExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ClearingExposureUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    // Steps of 10 from 100: position 29 gives 100 and 118 gives 100 + 89*10 = 990.
                    fliProCameraManager.ActiveCamera.ClearingExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ClearingExposureUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    // Steps of 100 from 1000: position 119 gives 1000 and 208 gives 1000 + 89*100
                    // = 9900.
                    fliProCameraManager.ActiveCamera.ClearingExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ClearingExposureUnits, true);
                }
                else
                {
                    // Steps of 1000 from 10000: position 209 gives 10000 and 250 gives 10000 +
                    // 41*1000 = 51000.
                    fliProCameraManager.ActiveCamera.ClearingExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ClearingExposureUnits, true);
                }

                // Reuses the unit handler to rebuild the clearing clock from the time just stored
                // and refresh its tooltip.
                ClearingExposureUnits_SelectionChanged(null, null);
            }
        }

        private void slrClearingLEDOnTime_MouseEnter(object sender, MouseEventArgs e)
        {
            // Shares MouseIsDown with the other sliders.
            MouseIsDown = true;
        }

        private void slrClearingLEDOnTime_MouseLeave(object sender, MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        private void slrClearingLEDOnTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // This changed event is also raised when we programatically change the value of the slider, so only
            // update the Exposure Time if the value changed event properly detects it was a mouse change. 
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                if (e.NewValue < 11)
                {
                    // Same scale as the clearing exposure slider, but converted with
                    // Convert.ToInt64 and stored in ClearingLEDOnTimeValue.
                    fliProCameraManager.ActiveCamera.ClearingLEDOnTimeValue = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt64(e.NewValue), fliProCameraManager.ActiveCamera.ClearingLEDOnTimeUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    fliProCameraManager.ActiveCamera.ClearingLEDOnTimeValue = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt64((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ClearingLEDOnTimeUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    fliProCameraManager.ActiveCamera.ClearingLEDOnTimeValue = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt64((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ClearingLEDOnTimeUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    fliProCameraManager.ActiveCamera.ClearingLEDOnTimeValue = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt64((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ClearingLEDOnTimeUnits, true);
                }
                else
                {
                    fliProCameraManager.ActiveCamera.ClearingLEDOnTimeValue = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt64((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ClearingLEDOnTimeUnits, true);
                }

                // Rebuilds the LED clock from the value just stored and refreshes its tooltip.
                ClearingLEDOnTimeUnits_SelectionChanged(null, null);
            }
        }

        private void slrExposure_MouseEnter(object sender, MouseEventArgs e)
        {
            // Shares MouseIsDown with the clearing sliders.
            MouseIsDown = true;
        }

        private void slrExposure_MouseLeave(object sender, MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        private void slrExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // This changed event is also raised when we programatically change the value of the slider, so only
            // update the Exposure Time if the value changed event properly detects it was a mouse change. 
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                if (e.NewValue < 11)
                {
                    // Same piecewise scale as the clearing sliders, limited with the exposure
                    // units and stored in ExposureTime.
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }

                // Units_SelectionChanged rebuilds all three clocks, so the exposure clock picks up
                // the new ExposureTime.
                Units_SelectionChanged(null, null);
            }
        }

        private void slrExposureDelay_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // This changed event is also raised when we programatically change the value of the slider, so only
            // update the Exposure Time if the value changed event properly detects it was a mouse change. 
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                // The delay slider limits its value using ExposureDelayUnits, and the delay clock
                // is built with ExposureDelayUnits.
                if (e.NewValue < 11)
                {
                    // Same scale again, stored in ExposureDelayTime.
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }
                else
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }

                // Refreshes the delay clock on this control through the shared unit handler.
                Units_SelectionChanged(null, null);
            }
        }

        private void slrExposureFrameInterval_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // This changed event is also raised when we programatically change the value of the slider, so only
            // update the Exposure Time if the value changed event properly detects it was a mouse change. 
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                // The frame interval slider limits its value using ExposureFrameIntervalUnits, as
                // its clock does.
                if (e.NewValue < 11)
                {
                    // Same scale, stored in ExposureFrameIntervalTime.
                    fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits, true);
                }
                else
                {
                    fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits, true);
                }

                // Refreshes the interval clock through the shared unit handler.
                Units_SelectionChanged(null, null);
            }
        }
        #endregion

        #region Units_SelectionChanged 
        private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rebuilds the exposure, delay and frame-interval clocks from the camera's stored
            // times. It serves all three unit combo boxes and the three slider handlers, so
            // whichever one changed, every clock matches.
            fliProCameraManager.ActiveCamera.ExposureClock           = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);

            ExposureDelayClock                               = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
            ExposureFrameIntervalClock                       = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime, fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits);

            // The three unit tooltips depend on the current units, so they are raised here to make
            // bindings read them again.
            OnPropertyChanged("ExposureUnitToolTip");
            OnPropertyChanged("ExposureDelayTimeUnitToolTip");
            OnPropertyChanged("ExposureFrameIntervalUnitToolTip");
        }
        #endregion

        #region RBSelectionModeChanges
        //----------------------------------------
        // Handle checkbox changes
        //----------------------------------------
        private void UseExposureDelay_Checked(object sender, RoutedEventArgs e)
        {
            // Delay and frame interval are alternatives. Checking delay shows its text box, unit
            // box and slider and hides the frame-interval ones.
            ExposureDelayTimeText.Visibility        = System.Windows.Visibility.Visible;
            ExposureDelayTimeUnits.Visibility       = System.Windows.Visibility.Visible;
            slrExposureDelay.Visibility             = System.Windows.Visibility.Visible;

            // Hidden, unlike Collapsed, keeps the hidden controls' space in the layout, so the
            // panel does not shift when switching.
            ExposureFrameIntervalTimeText.Visibility = System.Windows.Visibility.Hidden;
            ExposureFrameIntervalTimeUnits.Visibility= System.Windows.Visibility.Hidden;
            slrExposureFrameInterval.Visibility      = System.Windows.Visibility.Hidden;
        }

        private void UseExposureFrameInterval_Checked(object sender, RoutedEventArgs e)
        {
            // The reverse of UseExposureDelay_Checked: the delay controls are hidden and the
            // frame-interval controls shown.
            ExposureDelayTimeText.Visibility = System.Windows.Visibility.Hidden;
            ExposureDelayTimeUnits.Visibility = System.Windows.Visibility.Hidden;
            slrExposureDelay.Visibility = System.Windows.Visibility.Hidden;

            ExposureFrameIntervalTimeText.Visibility = System.Windows.Visibility.Visible;
            ExposureFrameIntervalTimeUnits.Visibility = System.Windows.Visibility.Visible;
            slrExposureFrameInterval.Visibility = System.Windows.Visibility.Visible;

            // Only the exposure unit tooltip is raised here. The interval unit tooltip is
            // refreshed by Units_SelectionChanged.
            OnPropertyChanged("ExposureUnitToolTip");
        }


        #endregion

        #endregion
    }
}
