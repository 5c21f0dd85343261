/*
 * Code-behind for an auxiliary ports test panel; it gives its XAML fixed tooltip strings for each
 * port test and exposes the panel and the shared tester view model together as the data context.
 */
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    public partial class AuxiliaryPortsPanel : ObservableUserControl
    {
        TesterRoutinesViewModel trvm;

        private const string TOOL_TIP_EXTERNAL_TRIGGER =
                "Checks the cameras external trigger input by programming the camera for external trigger\n" +
                "and verifying it exposes on a rising edge, then programming for external trigger\n" +
                "and verifying it exposes for a falling edge.";

        private const string TOOL_TIP_AUXILIARY_PINS_1_AND_2 =
                "Checks Auxiliary pins 1 & 2 by doing a Dark exposure and making sure they are both Low,\n" +
                "then doing a Normal exposure and making sure they are both Low as well.";

        private const string TOOL_TIP_AUXILIARY_IO_PIN_CHECK =
                "Checks ADC2 digital value for aux 4 signal for each state by setting the signal High,\n" +
                "and reading the results, the setting the signal Low and reading the results.";

        private const string TOOL_TIP_PORT_TEST = "Choose the test to be executed when Start is selected.";

        public AuxiliaryPortsPanel() : base()
        {
            InitializeComponent();
            trvm = TesterRoutinesViewModel.Instance;
            // Bindings reach this panel's tooltip properties through View and the shared test
            // state through SubViewModel. The anonymous object holds the references taken at
            // construction.
            this.DataContext = new { View = this, SubViewModel = trvm };
        }

        /// <summary>
        /// Each of these four tooltip getters returns a constant, so none of them ever needs a
        /// change notification.
        /// </summary>
        public string IsCheckedExternalTriggerToolTip
        {
            get { return TOOL_TIP_EXTERNAL_TRIGGER; }
        }

        public string IsCheckedAuxiliaryPins1and2ToolTip
        {
            get { return TOOL_TIP_AUXILIARY_PINS_1_AND_2; }
        }

        public string IsCheckedAuxiliaryIOPinCheckToolTip
        {
            get { return TOOL_TIP_AUXILIARY_IO_PIN_CHECK; }
        }

        public string PortTestToolTip
        {
            get { return TOOL_TIP_PORT_TEST; }
        }
    }
}
