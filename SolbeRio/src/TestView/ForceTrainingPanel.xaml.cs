/*
 * Code-behind for a force-training settings panel. It binds the XAML to itself and to the
 * singleton camera manager, and it exposes fixed tooltip text. It filters keystrokes to digits, or
 * digits with one decimal point. KeyUp handlers write each setting to the manager only when the
 * text parses, so a half-typed value is never sent. LostFocus handlers put a default value back
 * into a box left empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using SolbeRio.TestViewModel;
using DrataNo;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for ForceTrainingPanel.xaml
    /// </summary>
    public partial class ForceTrainingPanel : ObservableUserControl
    {
        /// <summary>
        /// Shared manager instance; every KeyUp and LostFocus handler writes its setting straight
        /// into it, and the XAML reaches it through the DataContext.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        public ForceTrainingPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            this.trvm = SolbeRio.TestViewModel.TesterRoutinesViewModel.Instance;
            // Bindings see an anonymous object rather than the panel, so their paths must start
            // with thisForceTrainingPanel or fliProCameraManager, e.g.
            // thisForceTrainingPanel.NoSensorAvailableToolTip.
            DataContext = new { thisForceTrainingPanel = this, fliProCameraManager = fliProCameraManager };
        }

        /// <summary>
        /// Read-only wrappers let XAML bind to the private constants below; the text never changes,
        /// so no change notification is raised.
        /// </summary>
        public string AutoForceRangeTemperatureToolTip { get { return TOOL_TIP_AUTO_FORCE_RANGE_TEMPERATURE; } }
        public string AutoForceTrainingMinutesToolTip { get { return TOOL_TIP_AUTO_FORCE_TRAINING_MINUTES; } }
        public string IsCheckedAutoForceTrainingMinutesToolTip { get { return TOOL_TIP_IS_CHECKED_AUTO_FORCE_TRAINING_MINUTES; } }
        public string IsCheckedAutoForceTrainingToolTip { get { return TOOL_TIP_IS_CHECKED_AUTO_FORCE_TRAINING; } }
        public string IsCheckedForceTrainOnXilinxToolTip { get { return TOOL_TIP_IS_CHECKED_FORCE_TRAIN_ON_XILINX; } }
        public string NoSensorAvailableToolTip { get { return TOOL_TIP_NO_SENSOR_AVAILABLE; } }
        public string SensorConnectedToolTip { get { return TOOL_TIP_SENSOR_CONNECTED; } }

        private const string TOOL_TIP_AUTO_FORCE_RANGE_TEMPERATURE = "The number of degrees the cameras temperature can change before Force Training is called.";
        private const string TOOL_TIP_AUTO_FORCE_TRAINING_MINUTES = "The number of minutes between Force Training calls.";
        private const string TOOL_TIP_IS_CHECKED_AUTO_FORCE_TRAINING = "Checked means Force Training will be called every time \n" +
                                                                    "the camera's temperature changes the given number of degrees.";
        private const string TOOL_TIP_IS_CHECKED_AUTO_FORCE_TRAINING_MINUTES = "Checked means Force Training will be called every time the given minutes expire.";
        private const string TOOL_TIP_IS_CHECKED_FORCE_TRAIN_ON_XILINX = "Checked means Force Training will be called every time \n" +
                                                                        "the camera's temperature changes the given number of degrees.";
        private const string TOOL_TIP_NO_SENSOR_AVAILABLE = "Will set the register to allow testing without a sensor connected.";
        private const string TOOL_TIP_SENSOR_CONNECTED = "Will set the register to require a sensor to be connected for future testing.";

        /// <summary>
        /// Accepts text made only of digits; otherwise only a "." is let through, and only when the
        /// whole box is selected (the point replaces it) or the box holds no point yet. Example:
        /// with "3.5" and the caret at the end, "." is refused; with "3.5" fully selected, "."
        /// replaces it.
        /// </summary>
        void NumberRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
            if (e.Handled == true)
            {
                TextBox textBox = (TextBox)sender;
                // An empty box has SelectionStart 0 and SelectionLength 0, which equals its
                // length, so it takes this branch and "." may be the first character.
                if ((textBox.SelectionStart == 0) && (textBox.SelectionLength == textBox.Text.Length))
                {
                    if (e.Text.Equals("."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    if(e.Text.Equals(".") && !textBox.Text.Contains("."))
                    {
                        e.Handled = false;
                    }
                }
            }
        }

        /// <summary>
        /// The regex matches any character outside 0-9, so marking the event handled keeps such
        /// text out and only whole numbers can be typed.
        /// </summary>
        void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text!
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Pushes minutes to the manager on every key while the box holds a whole number. An empty
        /// box is left alone here; LostFocus turns it into zero. The caret is moved to the end after
        /// each key.
        /// </summary>
        private void ForceMinutes_KeyUp(object sender, KeyEventArgs e) 
        {
            TextBox textBox = (TextBox)sender;
            int minutes;
            // int.TryParse fails for text beyond Int32 range, e.g. "99999999999", and the manager
            // then keeps its previous minutes.
            if (!(String.IsNullOrEmpty(textBox.Text)) && int.TryParse(textBox.Text, out minutes))
            {
                this.fliProCameraManager.AutoForceTrainingMinutes = minutes;
            }
            textBox.SelectionStart = textBox.Text.Length;
        }
        private void ForceRangeTemperature_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            if (!(String.IsNullOrEmpty(textBox.Text)))
            {
                double temperature;
                // double.TryParse would read "12." as 12; skipping a trailing point keeps the
                // manager on the last complete value: "12" sends 12, "12." sends nothing, "12.5"
                // sends 12.5.
                if (textBox.Text.EndsWith(".") != true && double.TryParse(textBox.Text, out temperature))
                {
                    this.fliProCameraManager.AutoForceRangeTemperature = temperature;
                }
            }
            textBox.SelectionStart = textBox.Text.Length;
        }
        private void ForceTrainOnXilinxTemperature_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            if (!(String.IsNullOrEmpty(textBox.Text)))
            {
                double temperature;
                if (textBox.Text.EndsWith(".") != true && double.TryParse(textBox.Text, out temperature))
                {
                    // Same rule as the range temperature: the manager is written only when the
                    // text has no trailing "." and parses as a number.
                    this.fliProCameraManager.AutoForceTrainOnXilinxTemperature = temperature;
                }
            }
            textBox.SelectionStart = textBox.Text.Length;
        }

        private void ForceMinutes_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            if (String.IsNullOrEmpty(textBox.Text))
            {
                // Text and manager are both set because KeyUp skipped the empty text, so without
                // this the manager would keep its old minutes while the box stays blank.
                textBox.Text = "0";
                this.fliProCameraManager.AutoForceTrainingMinutes = 0;
            }
            textBox.SelectionStart = textBox.Text.Length;
        }
        private void ForceRangeTemperature_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            if (String.IsNullOrEmpty(textBox.Text))
            {
                // An emptied range box falls back to 5.0 degrees, written to both the box and the
                // manager.
                textBox.Text = "5.0";
                this.fliProCameraManager.AutoForceRangeTemperature = 5.0;
            }
            textBox.SelectionStart = textBox.Text.Length;
        }
        private void ForceTrainOnXilinxTemperature_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            if (String.IsNullOrEmpty(textBox.Text))
            {
                // Same 5.0 default as the range temperature, applied to the Xilinx temperature
                // setting.
                textBox.Text = "5.0";
                this.fliProCameraManager.AutoForceTrainOnXilinxTemperature = 5.0;
            }
            textBox.SelectionStart = textBox.Text.Length;
        }

        /// <summary>
        /// Hides engineering-only controls unless the manager reports an engineering build; the
        /// flag is read on every get.
        /// </summary>
        public Visibility EngineeringModeVisibility
        {
            get
            {
                if (this.fliProCameraManager.EngineeringBuild == false)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
    }
}
