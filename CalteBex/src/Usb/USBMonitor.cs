/*
 * Watches USB plug and unplug events through WMI and reports matching devices to subscribers.
 * USBMonitor polls once a second for instance events on Win32_USBControllerDevice, takes the
 * Dependent device path from each event and builds a USBDeviceInfo from it. That constructor
 * parses vendor, product and interface numbers from the device ID and filters them against the
 * DeviceIDs list. On connect it also queries Win32_PnPEntity for the name, class and serial port.
 * Only devices that pass the filter raise Connected or Disconnected, and Start can first replay
 * the devices already present as Connected events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management;

namespace CalteBex.Usb
{
    /// <summary>
    /// A filter entry. An empty VID, PID or MI matches any value, and KEY is copied to the Key of a
    /// device that matches.
    /// </summary>
    public struct USBDeviceID
    {
        public string KEY;
        public string VID;
        public string PID;
        public string MI;

        public USBDeviceID(string key, string vid="", string pid="", string mi="")
        {
            KEY = key;
            VID = vid;
            PID = pid;
            MI = mi;
        }

        public override string ToString()
        {
            // Empty parts print as "*" to show they match anything.
            return "KEY '" + KEY + "'" + ", VID " + (string.IsNullOrEmpty(VID) ? "*" : VID) + ", PID " + (string.IsNullOrEmpty(PID) ? "*" : PID) + ", MI " + (string.IsNullOrEmpty(MI) ? "*" : MI);
        }
    }

    public class USBDeviceInfo
    {
        public USBDeviceInfo(string path="", bool connect=false, Collection<USBDeviceID> ids=null)
        {
            // The device ID is the text after the first "=" in the WMI object path, with
            // surrounding quotes trimmed. An empty path gives an empty ID.
            DeviceID = getField(path, "=", -1);
            DeviceID = DeviceID.Trim('"');

            // Fixed widths: 4 characters for VID and PID and 2 for MI, so
            // USB\VID_1234&PID_5678&MI_01\x gives 1234, 5678 and 01. A missing tag yields an empty
            // string.
            VID = getField(DeviceID, "\\VID_", 4);
            PID = getField(DeviceID, "&PID_", 4);
            MI = getField(DeviceID, "&MI_", 2);

            // Valid if we have no IDs, because we don't want to filter anything
            Valid = ids == null || ids.Count == 0;

            // test the IDs if we want to filter specific devices
            if (!Valid)
            {
                // The first entry whose non-empty parts all match, ignoring case, wins and
                // supplies Key. An entry with all three parts empty matches every device.
                foreach (var id in ids)
                {
                    if (string.IsNullOrEmpty(id.VID) || VID.ToLower() == id.VID.ToLower())
                    {
                        if (string.IsNullOrEmpty(id.PID) || PID.ToLower() == id.PID.ToLower())
                        {
                            if (string.IsNullOrEmpty(id.MI) || MI.ToLower() == id.MI.ToLower())
                            {
                                Key = id.KEY;
                                Valid = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (Valid)
            {
                // Extract possibly unique internal ID from path

                int i = DeviceID.LastIndexOf("\\");
                // IID is whatever follows the final backslash of the device ID. Without a
                // backslash after the first character, IID stays null.
                if (i > 0 && i < DeviceID.Length)
                {
                    IID = DeviceID.Substring(i + 1);
                }

                // Connect with hardware to find more details

                if (connect)
                {
                    // get more details about this unique USB device
                    string query = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '" + DeviceID.Replace("'", "\\'") + "'";
                    // Looks up only this device's Win32_PnPEntity record by its device ID. Single
                    // quotes in the ID are escaped so the string literal stays intact.
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query);

                    ManagementObjectCollection collection = searcher.Get();
                    foreach (ManagementObject obj in collection)
                    {
                        try
                        {
                            Name = (obj["Name"] == null ? null : obj["Name"].ToString());
                            Status = (obj["Status"] == null ? null : obj["Status"].ToString());
                            ClassGuid = (obj["ClassGuid"] == null ? null : obj["ClassGuid"].ToString());
                            Manufacturer = (obj["Manufacturer"] == null ? null : obj["Manufacturer"].ToString());
                            PNPClass = (obj["PNPClass"] == null ? null : obj["PNPClass"].ToString());
                            // WMI returns HardwareID as a string array, and its entries are joined
                            // with ";" so REV can be found in any of them: "&REV_0100" gives 0100.
                            // A null HardwareID makes the REV lookup throw, and the empty catch
                            // below then leaves REV and Port unset.
                            HardwareID = (obj["HardwareID"] == null ? null : string.Join(";", (string[])obj["HardwareID"]));

                            REV = getField(HardwareID, "&REV_", 4);

                            // For serial ports the name ends with the port in parentheses, so "USB
                            // Serial Device (COM3)" gives COM3. The n > 5 check skips names too
                            // short to hold one.
                            if (PNPClass == "Ports")
                            {
                                int n = Name.Length - 1;
                                if (n > 5 && Name[n] == ')')
                                {
                                    int p = Name.LastIndexOf("(");
                                    if (p >= 0)
                                    {
                                        Port = Name.Substring(p + 1, n-p-1);
                                    }
                                }
                            }

                        }
                        catch
                        { }
                    }
                }
            }
        }

        public bool Valid { get; private set; }

        public string Key { get; private set; }

        public string Path { get; private set; }

        public string PNPClass { get; private set; }

        public string ClassGuid { get; private set; }

        public string DeviceID { get; private set; }

        public string HardwareID { get; private set; }

        public string VID { get; private set; }

        public string PID { get; private set; }

        public string MI { get; private set; }

        public string REV { get; private set; }

        public string IID { get; private set; }

        public string Manufacturer { get; private set; }

        public string Name { get; private set; }

        public string Status { get; private set; }

        public string Port { get; private set; }

        public override string ToString()
        {
            string returnValue = "";

            if (!string.IsNullOrEmpty(Key))
                returnValue += Key + ": ";

            returnValue += "VID=" + VID + ", PID=" + PID;

            if (!string.IsNullOrEmpty(MI))
                returnValue += ", MI=" + MI;

            if (!string.IsNullOrEmpty(REV))
                returnValue += ", REV=" + REV;

            returnValue += ", IID=" + IID;

            if (!string.IsNullOrEmpty(Port))
                returnValue += ", Port=" + Port;

            if (!string.IsNullOrEmpty(Name))
                returnValue += ", \"" + Name + "\"";

            return returnValue;
        }

        private string getField(string src, string tag, int length)
        {
            // Returns an empty string when the tag is missing or sits at index 0, or when fewer
            // than length characters follow it, because Substring throws and the exception is
            // swallowed. A negative length takes everything after the tag.
            string returnValue = "";

            int i = src.IndexOf(tag);
            if (i > 0)
            {
                try
                {
                    if (length < 0)
                        returnValue = src.Substring(i + tag.Length);
                    else
                        returnValue = src.Substring(i + tag.Length, length);
                }
                catch
                { }
            }

            return returnValue;
        }
    }


    public class USBMonitor
    {
        private ManagementEventWatcher usbWatcher;

        private Collection<USBDeviceID> _DeviceIDs = new Collection<USBDeviceID>();

        public event USBMonitorEventHandler Connected;

        public event USBMonitorEventHandler Disconnected;

        /// <summary>
        /// constructor
        /// </summary>
        public USBMonitor()
        {
            // Intrinsic instance events on this class are found by polling. With WITHIN set to one
            // second, WMI checks every second, so events can lag by up to that long.
            ManagementScope scope = new ManagementScope("root\\CIMV2");

            WqlEventQuery query = new WqlEventQuery();
            // Covers creation, deletion and modification. The handler tells them apart by class
            // name.
            query.EventClassName = "__InstanceOperationEvent";
            query.Condition = "TargetInstance ISA 'Win32_USBControllerDevice'";
            query.WithinInterval = new TimeSpan(0,0,1);

            usbWatcher = new ManagementEventWatcher(scope, query);
            usbWatcher.EventArrived += new EventArrivedEventHandler(USBWMIEventHandler);
        }

        /// <summary>
        /// The filter list read by every USBDeviceInfo built here. Fill it before Start, because an
        /// empty list lets every device through.
        /// </summary>
        public Collection<USBDeviceID> DeviceIDs
        {
            get { return _DeviceIDs; }
        }

        public void Rescan()
        {
            // Reports every matching device currently present as a Connected event, whether or not
            // it was reported before.
            List<USBDeviceInfo> devices = GetDevices();
            foreach (USBDeviceInfo dev in devices)
            {
                OnConnect(new USBMonitorEventArgs(dev));
            }
        }

        public void Start(bool includeExisting=true)
        {
            if (includeExisting)
            {
                // Replayed synchronously on the caller's thread, one Connected event per matching
                // device, before watching begins.
                List<USBDeviceInfo> devices = GetDevices();
                foreach (USBDeviceInfo dev in devices)
                {
                    OnConnect(new USBMonitorEventArgs(dev));
                }
            }

            usbWatcher.Start();
        }

        public void Stop()
        {
            usbWatcher.Stop();
        }

        // Use this to query USB status without waiting for events
        //
        private List<USBDeviceInfo> GetDevices()
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

            // WMI query results
            ManagementObjectCollection collection;
            using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_USBControllerDevice"))
            {
                collection = searcher.Get();
            }

            // Passing connect as true makes each matching device run its own Win32_PnPEntity
            // query, so a scan costs one query per matching device plus the initial one.
            foreach (ManagementBaseObject device in collection)
            {
                // Just use the dependent portion of the raw path

                USBDeviceInfo info = new USBDeviceInfo(device.Properties["Dependent"].Value as string, true, DeviceIDs);

                if (info.Valid)
                {
                    devices.Add(info);
                }
            }

            return devices;
        }

        private void USBWMIEventHandler(object sender, EventArrivedEventArgs e)
        {
            // The event class name tells creation from deletion. Modification events set neither
            // flag and raise nothing.
            string change = e.NewEvent.ClassPath.ClassName;

            // Get the nested dependent event data
            string path = ((ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value).Properties["Dependent"].Value as string;

            bool isConnect = change == "__InstanceCreationEvent";
            bool isDisconnect = change == "__InstanceDeletionEvent";

            // Details are queried only on connect. A Disconnected event carries just the fields
            // parsed from the path and the filter Key.
            USBDeviceInfo info = new USBDeviceInfo(path, isConnect, DeviceIDs);

            if (info.Valid)
            {
                if (isConnect)
                {
                    OnConnect(new USBMonitorEventArgs(info));
                }
                else if (isDisconnect)
                {
                    OnDisconnect(new USBMonitorEventArgs(info));
                }
            }
        }

        private void OnConnect(USBMonitorEventArgs e)
        {
            if (Connected != null)
                Connected(this, e);
        }

        private void OnDisconnect(USBMonitorEventArgs e)
        {
            if (Disconnected != null)
                Disconnected(this, e);
        }
    }

    public delegate void USBMonitorEventHandler(object sender, USBMonitorEventArgs e);

    public class USBMonitorEventArgs : EventArgs
    {
        public USBDeviceInfo Info { get; private set; }

        /// <summary>
        /// Builds a device info with no filter and no WMI query, so only the fields parsed from the
        /// path are set.
        /// </summary>
        public USBMonitorEventArgs(string path="")
            : this(new USBDeviceInfo(path))
        { }

        public USBMonitorEventArgs(USBDeviceInfo info)
        {
            Info = info;
        }
    }
}
