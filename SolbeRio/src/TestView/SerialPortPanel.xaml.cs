/*
 * Code-behind for a serial-port test panel: the user picks a port, types a command and sends it,
 * and the reply is shown in Results. It binds to the shared SerialPortDriverClass singleton and to
 * its own ActivePortName, Results and SendCommand properties, which notify bindings through
 * SetValue. Two driver events keep the view current: the ports-attached event selects the first
 * listed port, and each receive-data event appends text to Results. Send_Click opens the chosen
 * port and replaces Results with the command's reply.
 */
using System.Windows;


using DalnoVel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{ /// <summary>
  /// Interaction logic for SerialPortPanel.xaml
  /// </summary>
    public partial class SerialPortPanel : ObservableUserControl
    {
        #region ToolTips
        private const string TOOL_TIP_RESULTS = "The results of the command sent to the serial port.";
        private const string TOOL_TIP_SEND_COMMAND = "Sends the 'Send Data' to the serial port.";
        private const string TOOL_TIP_SERIAL_PORTS = "The list of available serial ports.";
        #endregion ToolTips
        
        private SerialPortDriverClass SerialPortDriver;

        private string _ActivePortName = string.Empty;
        private string _Results = string.Empty;
        private string _SendCommand = string.Empty;


        public SerialPortPanel()
        {
            InitializeComponent();
            
            SerialPortDriver = SerialPortDriverClass.Instance;

            // Access the whole object graph explicitly.
            this.DataContext = new { SerialPortDriver, @this = this };

            // Hook listener for PortAttached and Receive data events.
            SerialPortDriver.PortsAttachedAction += PortsAttachedAction;
            SerialPortDriver.PortsReceiveDataAction += PortsReceiveDataAction;


            // The null and count checks cover a driver that has found no ports yet. In that case
            // ActivePortName stays empty until PortsAttachedAction selects a port.
            if (SerialPortDriver.Ports != null && SerialPortDriver.Ports.Count > 0)
            {
                ActivePortName = SerialPortDriver.Ports[0];
            }
        }


        public string ResultsToolTip
        {
            get
            {
                return TOOL_TIP_RESULTS;
            }
        }


        public string SendCommandToolTip
        {
            get
            {
                return TOOL_TIP_SEND_COMMAND;
            }
        }


        public string SerialPortsToolTip
        {
            get
            {
                return TOOL_TIP_SERIAL_PORTS;
            }
        }


        public string ActivePortName
        {
            get { return (_ActivePortName); }
            set
            {
                // The property name is passed so that bindings on ActivePortName are told about
                // the change.
                SetValue(ref _ActivePortName, value, "ActivePortName");
            }
        }


        public string Results
        {
            get { return (_Results); }
            set
            {
                SetValue(ref _Results, value, "Results");
            }
        }


        public string SendCommand
        {
            get { return (_SendCommand); }
            set
            {
                SetValue(ref _SendCommand, value, "SendCommand");
            }
        }


        private void PortsAttachedAction(object sender, System.EventArgs e)
        {
            // When no ports are listed, the earlier selection is kept rather than cleared.
            if (SerialPortDriver.Ports.Count > 0)
            {
                ActivePortName = SerialPortDriver.Ports[0];    // pick first available port
            }
        }


        private void PortsReceiveDataAction(object sender, SerialPortDriverClass.ReceiveDataEventArgs e)
        {
            // Received text builds up: each event appends e.Value, so a reply that arrives over
            // several events shows as one string.
            Results += e.Value;
        }


        // The 'Send' button procedure.
        private void Send_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent when no port is selected or when OpenPort returns false. Because of
            // short-circuit evaluation, OpenPort is never called with an empty name.
            if (!string.IsNullOrEmpty(ActivePortName) && SerialPortDriver.OpenPort(ActivePortName))
            {
                // Results is blanked and then set to what SendDataCommand returns, so any text
                // appended by receive events during the call is overwritten by that return value.
                Results = string.Empty;
                Results = SerialPortDriver.SendDataCommand(SendCommand, 1000, true);
            }
        }
    }
}
