// Driver for the tester's serial port (the light box the test routines talk to), on System.IO.Ports: it lists
// the machine's serial ports, opens one, sends a command and returns the reply, and tells its listeners when
// ports attach, when the open port closes and when the box sends text that no command asked for.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using CalteBex.Mvvm;

namespace DalnoVel
{
    /// <summary>
    /// One instance per process, made on the first use of Instance. Its constructor starts a
    /// thread-pool timer that rescans the ports every two seconds, so Ports changes and the attach
    /// and close events arrive off the UI thread. Received data also arrives on the port's own
    /// event thread.
    /// </summary>
    public class SerialPortDriverClass : ObservableProperties
    {
        #region Nested types

        /// <summary>
        /// Text that arrived on the open port outside a command's reply.
        /// </summary>
        public class ReceiveDataEventArgs : EventArgs
        {
            public ReceiveDataEventArgs(string value)
            {
                Value = value;
            }

            public string Value { get; private set; }
        }

        #endregion

        #region Private variables

        private const int PORT_SCAN_INTERVAL_MS = 2000;
        /// <summary>
        /// Appended to every command; a reply counts as complete at its first CR or LF.
        /// </summary>
        private const string COMMAND_TERMINATOR = "\r";

        /// <summary>
        /// Volatile for the double-checked lock in Instance: a thread that sees it non-null outside
        /// the lock sees the finished object.
        /// </summary>
        private static volatile SerialPortDriverClass _instance;
        private static readonly object syncRoot = new object();

        /// <summary>
        /// portLock guards port and serialises opening, sending and the scan's close; replyLock
        /// guards reply and awaitingReply and is the monitor that SendDataCommand waits on.
        /// </summary>
        private readonly object portLock = new object();
        private readonly object replyLock = new object();
        private readonly StringBuilder reply = new StringBuilder();
        private readonly Timer scanTimer;
        private SerialPort port;
        /// <summary>
        /// True only while SendDataCommand waits; it decides whether received text goes into reply
        /// or out through PortsReceiveDataAction.
        /// </summary>
        private bool awaitingReply;
        private List<string> _Ports;

        #endregion

        #region Events

        public event EventHandler PortsAttachedAction;
        public event EventHandler PortsClosedAction;
        public event EventHandler<ReceiveDataEventArgs> PortsReceiveDataAction;

        #endregion

        private SerialPortDriverClass()
        {
            // Ports is filled before the first tick, so that tick reports only changes made since
            // construction.
            _Ports = GetPortNames();
            scanTimer = new Timer(ScanPorts, null, PORT_SCAN_INTERVAL_MS, PORT_SCAN_INTERVAL_MS);
        }

        #region Properties

        public static SerialPortDriverClass Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new SerialPortDriverClass();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The serial ports present on the machine, sorted by name.
        /// </summary>
        public List<string> Ports
        {
            get { return _Ports; }
            private set { SetValue(ref _Ports, value); }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Opens the named port, closing another one that is open. Returns true when the port is open.
        /// </summary>
        public bool OpenPort(string portName)
        {
            lock (portLock)
            {
                // The same port is already open, so it is kept with its pending input; names
                // compare without case, e.g. "com3" matches "COM3".
                if (port != null && port.IsOpen && string.Equals(port.PortName, portName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // The old port is closed, and PortsClosedAction is raised, before the new one is
                // tried, even when the new one then fails to open.
                ClosePort();
                SerialPort newPort = new SerialPort(portName);
                try
                {
                    // The handler is attached before Open and removed on failure, so a port that
                    // failed keeps no reference to this driver.
                    newPort.DataReceived += Port_DataReceived;
                    newPort.Open();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
                {
                    Debug.WriteLine("SerialPortDriverClass: cannot open " + portName + ": " + ex.Message);
                    newPort.DataReceived -= Port_DataReceived;
                    newPort.Dispose();
                    return false;
                }
                // port is set only after Open succeeded, so after a failed open port is null.
                port = newPort;
                return true;
            }
        }

        /// <summary>
        /// Sends a command to the open port and returns its reply line without the line end, or what
        /// arrived before timeoutMs passed (empty when nothing did). With showErrors a port that is not
        /// open or fails to write is reported in a message box.
        /// </summary>
        public string SendDataCommand(string command, int timeoutMs, bool showErrors)
        {
            lock (portLock)
            {
                if (port == null || !port.IsOpen)
                {
                    ReportError("The serial port to the tester is not open.", showErrors);
                    return string.Empty;
                }
                lock (replyLock)
                {
                    // Reply capture is armed before the write, so the answer cannot escape through
                    // PortsReceiveDataAction.
                    reply.Clear();
                    awaitingReply = true;
                }
                try
                {
                    // Drops input not yet read, such as leftovers from an earlier exchange.
                    port.DiscardInBuffer();
                    port.Write(command + COMMAND_TERMINATOR);
                    Stopwatch watch = Stopwatch.StartNew();
                    lock (replyLock)
                    {
                        // Each wait is bounded by the time left, at least 1 ms, and
                        // Port_DataReceived's PulseAll wakes it early. With timeoutMs of 0 or less
                        // the loop never runs, and whatever has arrived so far is returned.
                        while (!HasLine() && watch.ElapsedMilliseconds < timeoutMs)
                        {
                            Monitor.Wait(replyLock, (int)Math.Max(1, timeoutMs - watch.ElapsedMilliseconds));
                        }
                        // Only leading and trailing CR and LF characters are trimmed; text after
                        // the first line end stays, e.g. "OK\r\nX" comes back as "OK\r\nX".
                        return reply.ToString().Trim('\r', '\n');
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is TimeoutException)
                {
                    ReportError("Serial port " + port.PortName + ": " + ex.Message, showErrors);
                    return string.Empty;
                }
                finally
                {
                    lock (replyLock)
                    {
                        // Cleared in finally, so data arriving after a timeout or an error goes
                        // out through PortsReceiveDataAction again.
                        awaitingReply = false;
                    }
                }
            }
        }

        #endregion

        #region Private methods

        private static List<string> GetPortNames()
        {
            try
            {
                // The default string order puts "COM10" before "COM2".
                return SerialPort.GetPortNames().Distinct().OrderBy(name => name).ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
            {
                // A failed listing counts as no ports, so the next scan treats every port as gone
                // and closes the open one.
                return new List<string>();
            }
        }

        private bool HasLine()
        {
            // Only the first CR or LF is checked: "OK\r" is complete, while "\r\nOK\r" is not,
            // because its first line end is at index 0.
            for (int i = 0; i < reply.Length; i++)
            {
                if (reply[i] == '\r' || reply[i] == '\n')
                {
                    return i > 0;
                }
            }
            return false;
        }

        private void ClosePort()
        {
            if (port == null)
            {
                return;
            }
            // The handler is removed first, so the closing port delivers no more text here.
            port.DataReceived -= Port_DataReceived;
            try
            {
                // An IOException from Close is ignored, so the port is still disposed and cleared.
                port.Close();
            }
            catch (IOException)
            {
            }
            port.Dispose();
            port = null;
            // Both callers, OpenPort and ScanPorts, hold portLock, so handlers run inside that
            // lock on the caller's thread.
            PortsClosedAction?.Invoke(this, EventArgs.Empty);
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string text;
            try
            {
                // ReadExisting returns whatever is buffered now: part of a line, or several lines.
                text = ((SerialPort)sender).ReadExisting();
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
            {
                return;
            }
            lock (replyLock)
            {
                // Everything that arrives during a wait joins the reply, including text unrelated
                // to the command.
                if (awaitingReply)
                {
                    reply.Append(text);
                    Monitor.PulseAll(replyLock);
                    return;
                }
            }
            // Raised after replyLock is released, so a slow handler does not hold up a command
            // that is waiting on that lock.
            PortsReceiveDataAction?.Invoke(this, new ReceiveDataEventArgs(text));
        }

        private void ScanPorts(object state)
        {
            List<string> current = GetPortNames();
            // attached means a name is new. Ports is replaced when any name appears or vanishes,
            // e.g. {COM1, COM3} to {COM1, COM4} is both.
            bool attached = current.Except(Ports).Any();
            if (attached || Ports.Except(current).Any())
            {
                Ports = current;
            }
            lock (portLock)
            {
                // The open port's name has left the list, so it is closed and PortsClosedAction
                // fires.
                if (port != null && !current.Contains(port.PortName))
                {
                    ClosePort();
                }
            }
            // Raised only for new names, after Ports was replaced; a removal alone raises nothing.
            if (attached)
            {
                PortsAttachedAction?.Invoke(this, EventArgs.Empty);
            }
        }

        private static void ReportError(string message, bool showErrors)
        {
            Debug.WriteLine("SerialPortDriverClass: " + message);
            if (showErrors)
            {
                // The box has no owner window and blocks its caller, which in SendDataCommand
                // still holds portLock until the box is closed.
                MessageBox.Show(message, "Serial Port", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        #endregion
    }
}
