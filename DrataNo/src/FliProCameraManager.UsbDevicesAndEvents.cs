/*
 * Reacts to USB arrivals and removals for cameras, filter wheels and test devices, and raises the
 * manager's events. Each Examine method looks for an existing entry in AvailableCameras,
 * AvailableFilterWheels or AvailableNewTesters by instance ID or serial number. If there is none
 * it builds a new entry; otherwise it refreshes the old one. It then connects the device, retrying
 * where shown, and makes it the active device. For cameras, it then loads the per-serial settings
 * file when _instance is set. Monitor_Disconnected does the reverse by matching the instance ID
 * and disconnecting. Most event raisers wrap the handler call in MvvmUtils.Invoke; three of them
 * call the handler directly.
 */
using CalteBex.Mvvm;
using CalteBex.Usb;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace DrataNo {
    public partial class FliProCameraManager : FliPro {
        #region Constants
        /// <summary>
        /// ExamineFliProCamera compares this value with USBDeviceInfo.PID. A device with this
        /// product ID is only examined when its Manufacturer is exactly "PixeLINK"; any other
        /// manufacturer, or an empty one, makes the method return at once.
        /// </summary>
        private const string FLI_PRO_CAMERA_PIXELINK_PID = "0030";
        #endregion

        #region Class Methods
        /// <summary>
        /// Handles a removal reported by the USB monitor and dispatches on e.Info.Key. A legacy
        /// filter wheel key disconnects only the first wheel whose instance ID matches. Every other
        /// key is treated as a camera removal. Matching list entries stay in their lists; only
        /// their devices are disconnected.
        /// </summary>
        void Monitor_Disconnected(object sender, CalteBex.Usb.USBMonitorEventArgs e) {
            NameThread("Monitor_Disconnected");
            switch (e.Info.Key) {
                // Only the first matching wheel is handled because of the break.
                // FilterWheelConnectText is re-announced through MvvmUtils.Invoke so bound
                // controls can show the new state.
                case FLI_LEGACY_FILTER_WHEEL_KEY:
                    for (int i = 0; i < AvailableFilterWheels.Count; i++) {
                        if (AvailableFilterWheels[i].usbDeviceInfo.IID.Equals(e.Info.IID)) {
                            AvailableFilterWheels[i].FilterWheel.Disconnect();
                            MvvmUtils.Invoke(() => OnPropertyChanged("FilterWheelConnectText"));
                            break;
                        }
                    }
                    break;
                default:
                    // Runs before any camera is disconnected, for every non-filter-wheel removal,
                    // even if no camera entry turns out to match.
                    UpdateToolSettings(true);
                    // Does not stop at the first hit: every camera entry with this instance ID is
                    // disconnected and refreshed. Entries with a null usbDeviceInfo are skipped;
                    // the PCIe path creates entries like that.
                    for (int i = 0; i < AvailableCameras.Count; i++) {
                        if (AvailableCameras[i].usbDeviceInfo != null && e.Info.IID.Equals(AvailableCameras[i].usbDeviceInfo.IID)) {
                            AvailableCameras[i].Camera.Disconnect();
                            AvailableCameras[i].Refresh();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds a filter wheel entry for a newly seen USB device, unless an entry with the same
        /// instance ID already exists. If one exists, the method does nothing, and in particular
        /// does not reconnect.
        /// </summary>
        private void ExamineFliFilterWheel(USBDeviceInfo usbDeviceInfo) {
            int i = 0;
            int index = -1;
            int k = -1;
            try {
                for (i = 0; i < AvailableFilterWheels.Count; i++) {
                    if (usbDeviceInfo.IID.Equals(AvailableFilterWheels[i].usbDeviceInfo.IID)) {
                        index = i;
                        break;
                    }
                }
                if (index < 0) {
                    // The filter wheel device list is searched for a device whose Name equals the
                    // USB instance ID. If none matches, the first listed device is used instead.
                    // For example, with two devices and no name match, k ends at 2, which is at
                    // least the count, so k becomes 0. An empty list returns without adding
                    // anything.
                    List<FliDeviceId> deviceList = GetDeviceList(DeviceDomain.USB_FILTERWHEEL);
                    for (k = 0; k < deviceList.Count; k++) {
                        if (deviceList[k].Name.Equals(usbDeviceInfo.IID))
                            break;
                    }
                    if (k >= deviceList.Count) {
                        if (deviceList.Count == 0)
                            return;
                        k = 0;
                    }
                    FliProFilterWheel fliProFilterWheel = new FliProFilterWheel(deviceList[k]);
                    FliProFilterWheelListEntry fliProFilterWheelListEntry = new FliProFilterWheelListEntry(fliProFilterWheel);
                    fliProFilterWheelListEntry.usbDeviceInfo = usbDeviceInfo;
                    AvailableFilterWheels.Add(fliProFilterWheelListEntry);
                    // The new wheel is always the last entry, so the active index becomes Count -
                    // 1. For example, with 2 wheels before the Add, the active index becomes 2.
                    // The wheel is made active but is not connected here; FilterWheelConnect does
                    // that.
                    this.ActiveFilterWheelIndex = this.AvailableFilterWheelCount - 1;
                    this.ActiveFilterWheel = AvailableFilterWheels[this.ActiveFilterWheelIndex].FilterWheel;
                    FilterWheelIsEnabled = true;
                    OnPropertyChanged("FilterWheelConnectText");
                }
            } catch (System.Exception ex) {
                System.Windows.MessageBox.Show("Error in ExamineFliFilterWheel:\n" + ex.Message + "\n\n" + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Works like ExamineFliFilterWheel for the test device domain. It also requires a non-null
        /// usbDeviceInfo whose Name equals USB_NEW_TESTER_NAME; any other device is ignored
        /// silently.
        /// </summary>
        private void ExamineFliNewTester(USBDeviceInfo usbDeviceInfo) {
            int i = 0;
            int index = -1;

            try {
                if (usbDeviceInfo != null && usbDeviceInfo.Name.Equals(USB_NEW_TESTER_NAME)) {
                    for (i = 0; i < AvailableNewTesters.Count; i++) {
                        if (usbDeviceInfo.IID.Equals(AvailableNewTesters[i].usbDeviceInfo.IID)) {
                            index = i;
                            break;
                        }
                    }
                    if (index < 0) {
                        int j = 0;
                        // An unmatched instance ID falls back to the first listed device. An empty
                        // list returns with nothing added.
                        List<FliDeviceId> deviceList = GetDeviceList(DeviceDomain.USB_NEWTESTER);
                        for (j = 0; j < deviceList.Count; j++) {
                            if (deviceList[j].Name.Equals(usbDeviceInfo.IID))
                                break;
                        }
                        if (j >= deviceList.Count) {
                            if (deviceList.Count == 0)
                                return;
                            j = 0;
                        }
                        FliNewTester fliProNewTester = new FliNewTester(deviceList[j]);
                        FliProNewTesterListEntry fliProNewTesterListEntry = new FliProNewTesterListEntry(fliProNewTester);
                        fliProNewTesterListEntry.usbDeviceInfo = usbDeviceInfo;
                        AvailableNewTesters.Add(fliProNewTesterListEntry);
                        this.ActiveNewTesterIndex = this.AvailableNewTesterCount - 1;
                        this.ActiveNewTester = AvailableNewTesters[this.ActiveNewTesterIndex].NewTester;
                        NewTesterIsEnabled = true;
                        OnPropertyChanged("NewTesterConnectText");
                    }
                }
            } catch (System.Exception ex) {
                System.Windows.MessageBox.Show("Error in ExamineFliNewTester:\n" + ex.Message + "\n\n" + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Toggles the active filter wheel. It connects when the button text equals
        /// FILTER_WHEEL_CONNECT and disconnects otherwise. Nothing happens when
        /// ActiveFilterWheelIndex is not below the list count.
        /// </summary>
        public void FilterWheelConnect() {
            int status = -1;
            if (ActiveFilterWheelIndex < AvailableFilterWheels.Count) {
                FliProFilterWheel fw = AvailableFilterWheels[ActiveFilterWheelIndex].FilterWheel;
                if (FilterWheelConnectText == FILTER_WHEEL_CONNECT) {
                    status = fw.Connect();
                    // A failed connect returns early, so isConnected stays false and
                    // FilterWheelConnectText is not re-announced.
                    if (status < 0) {
                        System.Windows.MessageBox.Show("Error encountered trying to connect to " + AvailableFilterWheels[ActiveFilterWheelIndex].usbDeviceInfo.Name + " - " + AvailableFilterWheels[ActiveFilterWheelIndex].usbDeviceInfo.IID,
                            "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    } else
                        AvailableFilterWheels[ActiveFilterWheelIndex].isConnected = true;
                } else {
                    // A failed disconnect shows a warning but still marks the entry disconnected
                    // and re-announces the text.
                    status = fw.Disconnect();
                    if (status < 0) {
                        System.Windows.MessageBox.Show("Error encountered trying to disconnect to " + AvailableFilterWheels[ActiveFilterWheelIndex].usbDeviceInfo.Name + " - " + AvailableFilterWheels[ActiveFilterWheelIndex].usbDeviceInfo.IID,
                            "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    AvailableFilterWheels[ActiveFilterWheelIndex].isConnected = false;
                }
                OnPropertyChanged("FilterWheelConnectText");
            }
        }

        /// <summary>
        /// Handles a USB camera arrival. It filters by vendor, polls the driver until a camera is
        /// reported, and picks the reported camera whose serial matches the instance ID. It then
        /// reuses or creates the list entry, connects with one retry, makes it active and loads its
        /// settings. A wait cursor is shown during polling only when a WPF Application exists.
        /// </summary>
        private void ExamineFliProCamera(USBDeviceInfo usbDeviceInfo) {
            try {
                List<FPRODEVICEINFO> fliProCameras = new List<FPRODEVICEINFO>();
                int i = 0;
                int index = 0;
                int status = -1;
                if (Application.Current != null) Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                if (usbDeviceInfo.PID == FLI_PRO_CAMERA_PIXELINK_PID &&
                    (string.IsNullOrEmpty(usbDeviceInfo.Manufacturer) || !usbDeviceInfo.Manufacturer.Equals("PixeLINK"))) {
                    if (Application.Current != null) Mouse.OverrideCursor = null;
                    return;
                }
                // Waits one second first, then polls up to 30 times, sleeping one second after
                // each empty result. If no camera ever appears, that is about 31 seconds in total
                // before the warning.
                System.Threading.Thread.Sleep(1000);
                for (int attempts = 0; attempts < 30; attempts++) {
                    fliProCameras = GetConnectedCameras();
                    if (fliProCameras.Count > 0)
                        break;
                    System.Threading.Thread.Sleep(1000);
                }
                if (Application.Current != null) Mouse.OverrideCursor = null;
                if (fliProCameras.Count == 0) {
                    System.Windows.MessageBox.Show("Could not find the attached camera.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                //Just assume only one camera matches its cSerialNo and the USBDeviceInfo instance ID
                for (i = 0; i < fliProCameras.Count; i++) {
                    if (usbDeviceInfo.IID.Equals(fliProCameras[i].cSerialNo))
                        break;
                }
                if (i >= fliProCameras.Count)
                    i = 0;
                FPRODEVICEINFO devInfo = fliProCameras[i];
                // Looks for an existing Gen2 entry with the same serial. If that entry is
                // currently on a fiber connection, it is disconnected so it can be reconnected
                // through USB. If the loop finishes without a match, index equals
                // AvailableCameras.Count, which marks the camera as new.
                for (index = 0; index < AvailableCameras.Count; index++) {
                    if (AvailableCameras[index].IsGen2Camera) {
                        if (devInfo.cSerialNo.Equals(AvailableCameras[index].DeviceInfo.cSerialNo) == true) {
                            if (AvailableCameras[index].DeviceInfo.conInfo.eConnType == FliPro.FProConnection.FPRO_CONNECTION_FIBER)
                                AvailableCameras[index].Camera.Disconnect();
                            break;
                        }
                    }
                }

                PublishStatus("Camera Found...", false);
                if (index >= AvailableCameras.Count) {
                    try {
                        FliProCamera fliProCamera = new FliProCameraGen2(devInfo);
                        fliProCamera.ActivateLogging(this.LoggingActive);
                        FliProCameraListEntry fliProCameraListEntry = new FliProCameraListEntry(fliProCamera);
                        fliProCamera.EngineeringBuild = EngineeringBuild;
                        // Shows immediate exposure in engineering builds or for any trigger mode
                        // other than INTERNAL, and always hides it for DATE_TIME. For example,
                        // EngineeringBuild false with INTERNAL gives false, and EngineeringBuild
                        // true with DATE_TIME also gives false.
                        fliProCamera.ImmediateExposureVisible = (EngineeringBuild || fliProCamera.TriggerMode != FliTriggerMode.INTERNAL) && fliProCamera.TriggerMode != FliTriggerMode.DATE_TIME;
                        fliProCameraListEntry.usbDeviceInfo = usbDeviceInfo;
                        // Makes up to two connect attempts, one second apart. A
                        // WIN_USB_TIMER_FIRED status ends the whole method at once, with no
                        // warning and no entry added.
                        for (int attempts = 0; attempts < 2; attempts++) {
                            fliProCamera.LogEvent("Calling Camera.Connect() for new camera.");
                            status = fliProCamera.Connect();
                            fliProCamera.LogEvent("Camera.Connect() returned status of: " + status.ToString());
                            if (status < 0) {
                                //This is a hack to ensure the acquisition device is fully set up
                                //so that all supported values of the acquisition device is correct.
                                if (status == WIN_USB_TIMER_FIRED)
                                    return;
                                System.Threading.Thread.Sleep(1000);
                            } else
                                break;
                        }
                        if (status < 0) {
                            System.Windows.MessageBox.Show("Error encountered trying to connect to " + devInfo.cFriendlyName + " - " + devInfo.cSerialNo,
                                "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            return;
                        }

                        // EngineeringBuild and ImmediateExposureVisible are set again after a
                        // successful Connect, using the TriggerMode the camera reports at that
                        // point.
                        fliProCamera.EngineeringBuild = EngineeringBuild;
                        fliProCamera.ImmediateExposureVisible = (EngineeringBuild || fliProCamera.TriggerMode != FliTriggerMode.INTERNAL) && fliProCamera.TriggerMode != FliTriggerMode.DATE_TIME;
                        // The entry is added only after a successful connect, so the new camera
                        // sits at Count - 1.
                        AvailableCameras.Add(fliProCameraListEntry);
                        index = AvailableCameras.Count - 1;
                    } catch (System.Exception exception3) {
                        System.Windows.MessageBox.Show("Error in ExamineFliProCamera in new camera found: " + exception3.ToString(),
                                "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                } else {
                    // Reuses the existing entry. It stamps the insert time and attaches the new
                    // USB and driver info to both the entry and the camera.
                    // IsInitializedFromSettings is cleared before reconnecting.
                    AvailableCameras[index].insertDate = DateTime.Now;
                    AvailableCameras[index].usbDeviceInfo = usbDeviceInfo;
                    AvailableCameras[index].DeviceInfo = devInfo;
                    AvailableCameras[index].Camera.DeviceInfo = devInfo;
                    AvailableCameras[index].Camera.IsInitializedFromSettings = false;
                    AvailableCameras[index].Camera.LogEvent("Camera Found...");
                    // Uses the same two-attempt connect rule as for a new camera.
                    // WIN_USB_TIMER_FIRED returns silently, and any other failure left after both
                    // attempts shows a warning.
                    for (int attempts = 0; attempts < 2; attempts++) {
                        AvailableCameras[index].Camera.LogEvent("Calling Camera.Connect()");
                        status = AvailableCameras[index].Camera.Connect();
                        AvailableCameras[index].Camera.LogEvent("Camera.Connect() returned status of: " + status.ToString());

                        if (status < 0) {
                            //This is a hack to ensure the acquisition device is fully set up
                            //so that all supported values of the acquisition device is correct.
                            if (status == WIN_USB_TIMER_FIRED)
                                return;
                            System.Threading.Thread.Sleep(1000);
                        } else
                            break;
                    }
                    if (status < 0) {
                        System.Windows.MessageBox.Show("Error encountered trying to connect to " + devInfo.cFriendlyName + " - " + devInfo.cSerialNo,
                            "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    }
                    AvailableCameras[index].Camera.LogEvent("Camera Connected");
                    // SetDeviceInfo is called only after a successful connect, and the entry is
                    // refreshed afterwards.
                    AvailableCameras[index].Camera.SetDeviceInfo(devInfo);
                    AvailableCameras[index].Refresh();
                }
                // ActiveCamera is assigned before ActiveIndex. gb_PopulatingUI is true only while
                // ActiveIndex is set, and only when _instance is non-null; it is cleared straight
                // afterwards.
                this.ActiveCamera = AvailableCameras[index].Camera;
                this.ActiveCamera.LogEvent("Setting ActiveIndex.");
                this.gb_PopulatingUI = _instance != null;
                this.ActiveIndex = index;
                this.gb_PopulatingUI = false;
                this.ActiveCamera.LogEvent("Calling OnActiveCameraAction.");
                OnActiveCameraAction(new ActiveCameraEventArgs(AvailableCameras[index].Camera));
                // Settings are applied only when _instance is set. The file is named after the
                // serial number plus ".xml". Forced property change notification is switched on
                // for the load-and-populate step and switched off again afterwards.
                if (_instance != null) {
                    this.ActiveCamera.SetForcePropertyChange(true);
                    this.ActiveCamera.LogEvent("Calling LoadToolSettings.");
                    LoadToolSettings(this.ActiveCamera.SerialNumber + ".xml", false, false);
                    this.ActiveCamera.LogEvent("Calling PopulateCameraWithToolSettings.");
                    PopulateCameraWithToolSettings(this.ActiveCamera, this.ActiveFilterWheel, this.UseSavedSettings);
                    this.ActiveCamera.SetForcePropertyChange(false);
                    this.ActiveCamera.LogEvent("Camera Populated.");
                }
            } catch (System.Exception exception2) {
                System.Windows.MessageBox.Show("Error in ExamineFliProCamera: " + exception2.ToString(),
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

            }
        }

        /// <summary>
        /// Looks for a camera on a fiber connection instead of one signalled by a USB arrival. It
        /// gives the driver two polls one second apart. It always re-enables the rescan button and
        /// publishes "Done" in the finally block, early returns included.
        /// </summary>
        private void ExamineFliProCameraPCIE() {
            try {
                NameThread("ExamineFliProCameraPCIE");
                List<FPRODEVICEINFO> fliProCameras = new List<FPRODEVICEINFO>();
                int i = 0;
                int index = 0;
                int status = -1;
                for (int attempts = 0; attempts < 2; attempts++) {
                    fliProCameras = GetConnectedCameras();
                    if (fliProCameras.Count > 0)
                        break;
                    System.Threading.Thread.Sleep(1000);
                }
                // Takes the first reported camera whose connection type is fiber. If no camera is
                // on fiber, the method returns and only the finally block runs.
                for (i = 0; i < fliProCameras.Count; i++) {
                    if (fliProCameras[i].conInfo.eConnType == FliPro.FProConnection.FPRO_CONNECTION_FIBER)
                        break;
                }
                if (i >= fliProCameras.Count)
                    return;
                FPRODEVICEINFO devInfo = fliProCameras[i];

                for (index = 0; index < AvailableCameras.Count; index++) {
                    if (AvailableCameras[index].IsGen2Camera) {
                        if (devInfo.cSerialNo.Equals(AvailableCameras[index].DeviceInfo.cSerialNo) == true) {
                            // An existing Gen2 entry with this serial that is connected and has
                            // USB info is left alone, so a camera already on USB is not taken over
                            // by this path.
                            if (AvailableCameras[index].Camera.IsConnected == true && AvailableCameras[index].usbDeviceInfo != null) {
                                return;
                            }
                            break;
                        }
                    }
                }

                if (index >= AvailableCameras.Count) {
                    FliProCamera fliProCamera = new FliProCameraGen2(devInfo);
                    fliProCamera.ActivateLogging(this.LoggingActive);
                    FliProCameraListEntry fliProCameraListEntry = new FliProCameraListEntry(fliProCamera);
                    fliProCamera.EngineeringBuild = EngineeringBuild;
                    fliProCamera.ImmediateExposureVisible = (EngineeringBuild || fliProCamera.TriggerMode != FliTriggerMode.INTERNAL) && fliProCamera.TriggerMode != FliTriggerMode.DATE_TIME;
                    // A null usbDeviceInfo marks the entry as not tied to a USB device.
                    // Monitor_Disconnected skips entries like this.
                    fliProCameraListEntry.usbDeviceInfo = null;
                    // Makes two connect attempts with a one-second pause between them. Unlike the
                    // USB path, no status code causes an early silent return.
                    for (int attempts=0; attempts < 2; attempts++) {
                        status = fliProCamera.Connect();
                        if (status < 0)
                            System.Threading.Thread.Sleep(1000);
                        else
                            break;
                    }
                    if (status < 0) {
                        System.Windows.MessageBox.Show("Error encountered trying to connect to " + devInfo.cFriendlyName + " - " + devInfo.cSerialNo,
                            "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    }
                    fliProCamera.EngineeringBuild = EngineeringBuild;
                    fliProCamera.ImmediateExposureVisible = (EngineeringBuild || fliProCamera.TriggerMode != FliTriggerMode.INTERNAL) && fliProCamera.TriggerMode != FliTriggerMode.DATE_TIME;
                    // The Add goes through MvvmUtils.Invoke. The index is then read as Count - 1
                    // on the assumption that the entry is already in the list.
                    MvvmUtils.Invoke(() => AvailableCameras.Add(fliProCameraListEntry));
                    index = AvailableCameras.Count - 1;
                } else {
                    AvailableCameras[index].insertDate = DateTime.Now;
                    AvailableCameras[index].usbDeviceInfo = null;
                    AvailableCameras[index].DeviceInfo = devInfo;
                    AvailableCameras[index].Camera.DeviceInfo = devInfo;
                    AvailableCameras[index].Camera.IsInitializedFromSettings = false;
                    status = AvailableCameras[index].Camera.Connect();
                    if (status < 0) {
                        System.Windows.MessageBox.Show("Error encountered trying to connect to " + devInfo.cFriendlyName + " - " + devInfo.cSerialNo,
                            "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    }
                    AvailableCameras[index].Camera.SetDeviceInfo(devInfo);
                    AvailableCameras[index].Refresh();
                    // Sets ActiveIndex to -1 and then back to its old value, so its setter sees a
                    // change even when the index is the same. For example, 0 becomes -1 and then 0
                    // again.
                    int ndx = ActiveIndex;
                    ActiveIndex = -1;
                    ActiveIndex = ndx;
                }
                this.ActiveCamera = AvailableCameras[index].Camera;
                this.ActiveIndex = index;
                OnActiveCameraAction(new ActiveCameraEventArgs(AvailableCameras[index].Camera));
                if (_instance != null) {
                    this.ActiveCamera.SetForcePropertyChange(true);
                    LoadToolSettings(this.ActiveCamera.SerialNumber + ".xml", false, false);
                    PopulateCameraWithToolSettings(this.ActiveCamera, this.ActiveFilterWheel, this.UseSavedSettings);
                    this.ActiveCamera.SetForcePropertyChange(false);
                }
            } catch (System.Exception exception3) {
                System.Windows.MessageBox.Show("Error in ExamineFliProCameraPCIE:\n" + exception3.Message + "\n\n" + exception3.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            } finally {
                RescanButtonEnabled = true;
                PublishStatus("Done", true);
            }
        }

        /// <summary>
        /// Handles a legacy USB camera. The driver's device list has no instance IDs, so each
        /// candidate is connected to read its serial number, which is then compared with the USB
        /// instance ID without regard to case.
        /// </summary>
        private void ExamineLegacyCamera(USBDeviceInfo usbDeviceInfo) {
            try {
                int i = 0;
                int index = -1;
                List<int> connectedIndexes = new List<int>();
                int status = -1;
                // In one pass over legacy entries, this records the entry with the same instance
                // ID, if any. It also records which legacy entries are connected, so their cameras
                // can be reused instead of being opened a second time.
                for (i = 0; i < AvailableCameras.Count; i++) {
                    if (AvailableCameras[i].IsLegacyCamera) {
                        if (usbDeviceInfo.IID.Equals(AvailableCameras[i].usbDeviceInfo.IID))
                            index = i;
                        if (AvailableCameras[i].Camera.IsConnected) {
                            connectedIndexes.Add(i);
                        }
                    }
                }
                if (index < 0) {
                    List<FliDeviceId> deviceList = GetDeviceList(DeviceDomain.USB_CAMERA);
                    FliProCameraLegacy fliProCameraLegacy = null;
                    for (i = 0; i < deviceList.Count; i++) {
                        int j = 0;
                        // Checks whether this candidate device is already open through a connected
                        // entry, by comparing device names. If it is, j stops below the count and
                        // that camera object is reused.
                        for (j = 0; j < connectedIndexes.Count; j++) {
                            int n = connectedIndexes[j];
                            if (deviceList[i].Name.Equals(((FliProCameraLegacy)(AvailableCameras[n].Camera)).Name))
                                break;
                        }
                        // A candidate that is not already open is connected on the spot. A failed
                        // connect on any candidate ends the whole search with a warning.
                        if (j >= connectedIndexes.Count) {
                            fliProCameraLegacy = new FliProCameraLegacy(deviceList[i]);
                            status = fliProCameraLegacy.Connect();
                            if (status < 0) {
                                System.Windows.MessageBox.Show("Error encountered trying to connect to " + usbDeviceInfo.Name + " - " + usbDeviceInfo.IID,
                                    "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                return;
                            }
                        } else
                            fliProCameraLegacy = (FliProCameraLegacy)(AvailableCameras[connectedIndexes[j]].Camera);
                        // A serial match stops the loop with i pointing at the matching device. A
                        // non-matching camera that this loop opened is disconnected again; a
                        // reused camera stays connected.
                        if (usbDeviceInfo.IID.Equals(fliProCameraLegacy.SerialNumber, StringComparison.OrdinalIgnoreCase))
                            break;
                        if (j >= connectedIndexes.Count)
                            fliProCameraLegacy.Disconnect();
                    }
                    // If no candidate matched, i equals deviceList.Count and nothing is added.
                    if (i >= deviceList.Count)
                        return;
                    fliProCameraLegacy.ActivateLogging(this.LoggingActive);
                    FliProCameraListEntry fliProCameraListEntry = new FliProCameraListEntry(fliProCameraLegacy);
                    fliProCameraListEntry.LegacyDeviceId = deviceList[i];
                    fliProCameraListEntry.usbDeviceInfo = usbDeviceInfo;
                    AvailableCameras.Add(fliProCameraListEntry);
                    index = AvailableCameras.Count - 1;
                } else {
                    // For a known entry, this updates the insert time and USB info and then
                    // reconnects. On success the entry is refreshed.
                    AvailableCameras[index].insertDate = DateTime.Now;
                    AvailableCameras[index].usbDeviceInfo = usbDeviceInfo;
                    status = ((FliProCameraLegacy)(AvailableCameras[index].Camera)).Connect();
                    if (status < 0) {
                        System.Windows.MessageBox.Show("Error encountered trying to connect to " + usbDeviceInfo.Name + " - " + usbDeviceInfo.IID,
                            "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    }
                    AvailableCameras[index].Refresh();
                }
                // The same activation sequence as the USB path: set ActiveCamera, then
                // ActiveIndex, then raise the event, then apply per-serial settings when _instance
                // is set.
                this.ActiveCamera = AvailableCameras[index].Camera;
                this.ActiveIndex = index;
                OnActiveCameraAction(new ActiveCameraEventArgs(AvailableCameras[index].Camera));
                if (_instance != null) {
                    this.ActiveCamera.SetForcePropertyChange(true);
                    LoadToolSettings(this.ActiveCamera.SerialNumber + ".xml", false, false);
                    PopulateCameraWithToolSettings(this.ActiveCamera, this.ActiveFilterWheel, this.UseSavedSettings);
                    this.ActiveCamera.SetForcePropertyChange(false);
                }
            } catch (System.Exception exception4) {
                System.Windows.MessageBox.Show("Error in ExamineLegacyCamera:\n" + exception4.Message + "\n\n" + exception4.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }

        }

        /// <summary>
        /// Removes a filter wheel entry and makes the last remaining wheel active. When the list
        /// becomes empty, the active wheel is set to null, the index to -1, and the wheel controls
        /// are disabled. For example, removing index 0 from three wheels leaves the active index at
        /// 1.
        /// </summary>
        private void RemoveFilterWheelIndex(int index) {
            AvailableFilterWheels.RemoveAt(index);
            if (AvailableFilterWheels.Count > 0) {
                this.ActiveFilterWheelIndex = AvailableFilterWheels.Count - 1;
                this.ActiveFilterWheel = AvailableFilterWheels[this.ActiveFilterWheelIndex].FilterWheel;
            } else {
                this.ActiveFilterWheel = null;
                this.ActiveFilterWheelIndex = -1;
                FilterWheelIsEnabled = false;
            }
        }

        /// <summary>
        /// Calls ResetCalculations on the camera of every entry in AvailableCameras.
        /// </summary>
        private void ResetCameraCalculations() {
            for (int i = 0; i < AvailableCameras.Count; i++)
                AvailableCameras[i].Camera.ResetCalculations();
        }

        /// <summary>
        /// Copies the active camera's histogram and threshold settings onto the given camera.
        /// EdgeDiscardPixels is cast to short, so a value outside the short range is truncated.
        /// Passing ActiveCamera itself copies its values onto themselves.
        /// </summary>
        private void SetHistogramSettings(FliProCamera camera) {
            camera.AbsoluteBrightestThreshold = ActiveCamera.AbsoluteBrightestThreshold;
            camera.AbsoluteDimmestThreshold = ActiveCamera.AbsoluteDimmestThreshold;
            camera.BrightestThreshold = ActiveCamera.BrightestThreshold;
            camera.ContrastCurvePower = ActiveCamera.ContrastCurvePower;
            camera.DimmestThreshold = ActiveCamera.DimmestThreshold;
            camera.EdgeDiscardPixels = (short) ActiveCamera.EdgeDiscardPixels;
            camera.IsDiscardPixelsChecked = ActiveCamera.IsDiscardPixelsChecked;
            camera.IsUseLogScaleChecked = ActiveCamera.IsUseLogScaleChecked;
            camera.IsUseAbsoluteThresholdsChecked = ActiveCamera.IsUseAbsoluteThresholdsChecked;
            camera.SubtractOffset = ActiveCamera.SubtractOffset;
        }
        #endregion
        #region Events
        public event EventHandler<ActiveBackgroundWriteFileEventArgs> ActiveBackgroundWriteFileAction;
        /// <summary>
        /// Copies the delegate to a local before the null check, so a handler removed between the
        /// check and the call cannot cause a null call. The call is wrapped in MvvmUtils.Invoke.
        /// </summary>
        public virtual void OnActiveBackgroundWriteFile(ActiveBackgroundWriteFileEventArgs e) {
            EventHandler<ActiveBackgroundWriteFileEventArgs> handler = ActiveBackgroundWriteFileAction;
            if (handler != null) {
                MvvmUtils.Invoke(() => handler(this, e));
            }
        }

        public event EventHandler<ActiveCameraEventArgs> ActiveCameraAction;
        /// <summary>
        /// Raised by each Examine camera method after ActiveIndex is set. The raise goes through
        /// MvvmUtils.Invoke.
        /// </summary>
        public virtual void OnActiveCameraAction(ActiveCameraEventArgs e) {
            EventHandler<ActiveCameraEventArgs> handler = ActiveCameraAction;
            if (handler != null) {
                MvvmUtils.Invoke(() => handler(this, e));
            }

        }

        public event EventHandler<ActiveJobCompleteEventArgs> ActiveJobCompleteAction;
        public virtual void OnActiveJobCompleteAction(ActiveJobCompleteEventArgs e) {
            EventHandler<ActiveJobCompleteEventArgs> handler = ActiveJobCompleteAction;
            if (handler != null) {
                MvvmUtils.Invoke(() => handler(this, e));
            }
        }

        /// <summary>
        /// Declared here, but raised by OnExposureTimeAction further down.
        /// </summary>
        public event EventHandler<EventArgs> ExposureTimeAction;
        public event EventHandler<ActiveProcessingFilesEventArgs> ActiveProcessingFilesAction;
        public virtual void OnActiveProcessingFiles(ActiveProcessingFilesEventArgs e) {
            EventHandler<ActiveProcessingFilesEventArgs> handler = ActiveProcessingFilesAction;
            if (handler != null) {
                MvvmUtils.Invoke(() => handler(this, e));
            }
        }
        public virtual void OnExposureTimeAction(EventArgs e) {
            EventHandler<EventArgs> handler = ExposureTimeAction;
            if (handler != null) {
                MvvmUtils.Invoke(() => handler(this, e));
            }
        }



        public event EventHandler<FinishDialogEventArgs> FinishDialogAction;
        /// <summary>
        /// Stores the file name, message and title on the manager before raising, even when nobody
        /// is subscribed. The handler is called directly on the caller's thread, not through
        /// MvvmUtils.Invoke.
        /// </summary>
        public virtual void OnFinishDialogAction(FinishDialogEventArgs e) {
            EventHandler<FinishDialogEventArgs> handler = FinishDialogAction;
            FinishDialogFilename = e.Filename;
            FinishDialogMessage = e.Message;
            FinishDialogTitle = e.Title;
            if (handler != null) {
                handler(this, e);
            }
        }

        public event EventHandler<EventArgs> ImageDummyDataAction;

        /// <summary>
        /// Calls its handler directly on the caller's thread, without MvvmUtils.Invoke.
        /// </summary>
        protected virtual void OnImageDummyDataAction(EventArgs e) {
            EventHandler<EventArgs> handler = ImageDummyDataAction;
            if (handler != null) {
                handler(this, e);
            }
        }

        public event EventHandler<EventArgs> RefreshAllImagesAction;

        /// <summary>
        /// Like the other wrapped raisers, this captures the handler in the lambda, so the delegate
        /// used is the one read at the time of the call.
        /// </summary>
        protected virtual void OnRefreshAllImagesAction(EventArgs e) {
            EventHandler<EventArgs> handler = RefreshAllImagesAction;
            if (handler != null) {
                MvvmUtils.Invoke(() => handler(this, e));
            }
        }

        public event EventHandler<ActiveCameraEventArgs> NewActiveCameraActionPrimary;
        /// <summary>
        /// Same raise pattern as OnActiveCameraAction, for primary subscribers.
        /// </summary>
        protected virtual void OnNewActiveCameraActionPrimary(ActiveCameraEventArgs e) {
            EventHandler<ActiveCameraEventArgs> handler = NewActiveCameraActionPrimary;
            if (handler != null) {
                MvvmUtils.Invoke(() => handler(this, e));
            }
        }

        public event EventHandler<ActiveCameraEventArgs> NewActiveCameraActionSecondary;

        /// <summary>
        /// Same raise pattern as OnActiveCameraAction, for secondary subscribers.
        /// </summary>
        protected virtual void OnNewActiveCameraActionSecondary(ActiveCameraEventArgs e) {
            EventHandler<ActiveCameraEventArgs> handler = NewActiveCameraActionSecondary;
            if (handler != null) {
                MvvmUtils.Invoke(() => handler(this, e));
            }
        }

        public event EventHandler<EventArgs> SettingsAction;
        #region OnSettingsAction
        /// <summary>
        /// Raises SettingsAction directly on the caller's thread. The local copy g guards against
        /// the handler being removed between the null check and the call.
        /// </summary>
        protected virtual void OnSettingsAction(EventArgs e) {
            EventHandler<EventArgs> g = this.SettingsAction;
            if (g != null) {
                g(this, e);
            }
        }
        #endregion
        #endregion


    }
}
