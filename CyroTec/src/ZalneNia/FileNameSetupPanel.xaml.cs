/*
 * Lets the user set up how capture file names are put together, working directly on the object
 * returned by FliProCameraManager.Instance. The XAML binds to that object and to this control
 * through an anonymous DataContext. Most tooltips are fixed strings. The preamble and raw file
 * name tooltips show the current text instead, and are re-announced on each TextChanged and on
 * RefreshToolTips. Order boxes take digits only, and their value is kept between 1 and one past
 * the largest NameEntryType value.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CalteBex.Mvvm;

using DrataNo;

using System.Text.RegularExpressions;

namespace ZalneNia
{

    /// <summary>
    /// Interaction logic for FileNameSetupPanel.xaml
    /// </summary>
    public partial class FileNameSetupPanel : ObservableUserControl
    {
        #region Fields

        // Member variables
        private readonly FliProCameraManager fliProCameraManager;

        #endregion

        #region Constructors

        public FileNameSetupPanel()
        {
            // Must run before DataContext is set, so the XAML elements exist when the bindings
            // attach.
            InitializeComponent();

            // The other panels read the same static Instance property, and the bindings read and
            // write through this reference.
            fliProCameraManager = FliProCameraManager.Instance;

            // Bindings in the XAML use paths through these anonymous member names, such as
            // FliProCameraManager.Preamble and FileNameSetupPanelView.OrderToolTip. Renaming
            // a member here breaks the matching bindings without any compile error.
            DataContext = new
            {
                FliProCameraManager = fliProCameraManager,
                FileNameSetupPanelView = this
            };
        }

        #endregion Constructors

        // Member constants

        #region Private Constants

        const string TOOL_TIP_BINNING = "Include the Binning in the file name.";
        const string TOOL_TIP_CAMERA_MODEL = "Include the Camera Model in the file name.";
        const string TOOL_TIP_CANCEL_BUTTON = "Undo any changes made and close the popup.";
        const string TOOL_TIP_DATE = "Include the Date in the file name.";
        const string TOOL_TIP_EXPOSURE_TIME = "Include the Exposure Time in the file name.";
        const string TOOL_TIP_FRAME_NUMBER = "Include the Frame Number in the file name.";
        const string TOOL_TIP_FRAME_TYPE = "Include the Frame Type in the file name.";
        const string TOOL_TIP_GAIN = "Include the Gain in the file name.";
        const string TOOL_TIP_ORDER = "The Order in which the given field will be placed in the File Name.";
        const string TOOL_TIP_PREAMBLE = "Include the Preamble in the file name.";
        const string TOOL_TIP_RAW_FILE_NAME = "The File Name that will be used when saving Frames to File.";
        const string TOOL_TIP_RESET_DEFAULTS_BUTTON = "Reset the fields to the default selections.";
        const string TOOL_TIP_SAVE_BUTTON = "Save the settings and use this structure when generating File Names.";
        const string TOOL_TIP_SENSOR_TEMPERATURE = "Include the Sensor Temperature in the file name.";

        #endregion

        #region Public Properties

        //-------------------------------
        public string BinningToolTip
        {
            get => TOOL_TIP_BINNING;
        }

        //-------------------------------
        public string CameraModelToolTip
        {
            get => TOOL_TIP_CAMERA_MODEL;
        }

        //-------------------------------
        public string CancelButtonToolTip
        {
            get => TOOL_TIP_CANCEL_BUTTON;
        }

        //-------------------------------
        public string DateToolTip
        {
            get => TOOL_TIP_DATE;
        }

        //-------------------------------
        public string ExposureTimeToolTip
        {
            get => TOOL_TIP_EXPOSURE_TIME;
        }

        //-------------------------------
        public string FrameNumberToolTip
        {
            get => TOOL_TIP_FRAME_NUMBER;
        }

        //-------------------------------
        public string FrameTypeToolTip
        {
            get => TOOL_TIP_FRAME_TYPE;
        }

        //-------------------------------
        public string GainToolTip
        {
            get => TOOL_TIP_GAIN;
        }

        //-------------------------------
        public string OrderToolTip
        {
            get => TOOL_TIP_ORDER;
        }

        //-------------------------------
        public string PreambleTextBoxToolTip
        {
            get
            {
                // A non-empty preamble is shown as its own tooltip, so the full text can be read
                // even when the box is narrow. A null or empty preamble falls back to the generic
                // hint.
                return string.IsNullOrEmpty(fliProCameraManager.Preamble) ?
                    TOOL_TIP_PREAMBLE : fliProCameraManager.Preamble;
            }
        }

        //-------------------------------
        public string PreambleToolTip
        {
            get => TOOL_TIP_PREAMBLE;
        }
        //-------------------------------
        public string RawFileNameTextBoxToolTip
        {
            get
            {
                // Same rule as PreambleTextBoxToolTip: show the current raw file name when there
                // is one, otherwise the generic hint.
                return string.IsNullOrEmpty(fliProCameraManager.RawFileName) ? 
                    TOOL_TIP_RAW_FILE_NAME : fliProCameraManager.RawFileName;
            }
        }

        //-------------------------------
        public string RawFileNameToolTip
        {
            get => TOOL_TIP_RAW_FILE_NAME;
        }

        //-------------------------------
        public string ResetDefaultsButtonToolTip
        {
            get => TOOL_TIP_RESET_DEFAULTS_BUTTON;
        }

        //-------------------------------
        public string SaveButtonToolTip
        {
            get => TOOL_TIP_SAVE_BUTTON;
        }

        //-------------------------------
        public string SensorTemperatureToolTip
        {
            get => TOOL_TIP_SENSOR_TEMPERATURE;
        }



        #endregion // public properties

        #region Public Methods

        //-------------------------------
        public void RefreshToolTips()
        {
            // Only these two tooltips are computed from changing data; the rest are constants and
            // never need a notification. A caller that changes Preamble or RawFileName without
            // typing in the boxes can use this to keep the tooltips current.
            base.OnPropertyChanged("PreambleTextBoxToolTip");
            base.OnPropertyChanged("RawFileNameTextBoxToolTip");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Preview handler for an order box: setting e.Handled to true throws away the typed text
        /// before it reaches the box. It builds the text the box would hold after the keystroke and
        /// checks that value against the allowed range.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var tb = (TextBox)sender;

            // Matches any run of non-digits, so input such as "a" or "1-" is rejected outright.
            Regex r = new Regex("[^0-9]+");
            e.Handled = r.IsMatch(e.Text);

            if(!e.Handled) //valid so far, but might be testing for leading zeroes
            {
                string str;
                // Text before the caret or selection. The typed text is added next, and the part
                // after the selection follows, so any selected characters count as replaced.
                str = tb.Text.Substring(0, tb.SelectionStart); //"09"
                str += e.Text; //"09" + "9" = "099"; index = 2
                //             // "0" + "9" = "09" ; index = 2
                if (tb.Text.Length > (tb.SelectionStart + tb.SelectionLength))
                {
                    // Example: text "12" with "2" selected (start 1, length 1) and "3" typed gives
                    // "1" + "3" + "" = "13".
                    str += tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);
                    //since (index + SelectionLength) doesn't equal Text length, then there is more text following.
                }

                // At this point str holds only digits, so the conversion reads a plain number, and
                // leading zeros drop out ("09" becomes 9).
                long val = Convert.ToInt32(str);
                // One past the largest underlying value of NameEntryType. For example, if the
                // largest value is 7, max is 8.
                long max = Enum.GetValues(typeof(FliProCameraManager.NameEntryType)).Cast<int>().Max() + 1;

                // With max 8, typing "0" into an empty box, or making "15", sets the box to "8"
                // and discards the keystroke.
                if (val == 0 || val > max)
                {
                    tb.Text = max.ToString();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// The key filter cannot stop a box from being emptied by deleting. This refills an empty
        /// order box with the maximum allowed value when focus leaves.
        /// </summary>
        private void Order_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;

            if (string.IsNullOrEmpty(tb.Text))
            {
                long max = Enum.GetValues(typeof(FliProCameraManager.NameEntryType)).Cast<int>().Max() + 1;

                tb.Text = max.ToString();
            }
        }

        //-------------------------------
        private void Preamble_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Tells the binding to read PreambleTextBoxToolTip again, so the tooltip follows each
            // edit.
            base.OnPropertyChanged("PreambleTextBoxToolTip");
        }

        //-------------------------------
        private void RawFileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            base.OnPropertyChanged("RawFileNameTextBoxToolTip");
        }


        #endregion // private methods
    }
}
