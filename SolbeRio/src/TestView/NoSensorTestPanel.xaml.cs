/*
 * Code-behind for a panel that sets a register to allow testing with no sensor connected, or to
 * require a sensor again. It provides two fixed tool-tip strings and passes the shared
 * TesterRoutinesViewModel singleton to bindings. The DataContext is an anonymous object, so
 * bindings reach the tool tips through @this and the routine logic through trvm.
 */
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{ /// <summary>
  /// Interaction logic for NoSensorTestPanel.xaml
  /// </summary>
    public partial class NoSensorTestPanel : ObservableUserControl
    {
        #region ToolTip
        private const string TOOL_TIP_NO_SENSOR_AVAILABLE = "Will set the register to allow testing without a sensor connected.";
        private const string TOOL_TIP_SENSOR_CONNECTED = "Will set the register to require a sensor to be connected for future testing.";
        #endregion ToolTip
        
        private TesterRoutinesViewModel trvm;


        public NoSensorTestPanel()
        {
            InitializeComponent();

            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { @this = this, trvm };
        }


        public string NoSensorAvailableToolTip
        {
            get
            {
                return TOOL_TIP_NO_SENSOR_AVAILABLE;
            }
        }


        public string SensorConnectedToolTip
        {
            get
            {
                return TOOL_TIP_SENSOR_CONNECTED;
            }
        }
    }
}
