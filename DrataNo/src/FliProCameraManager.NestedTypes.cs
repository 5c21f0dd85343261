using System;
using System.Runtime.InteropServices;
using CalteBex.Mvvm;
using CalteBex.Usb;

namespace DrataNo
{
    // Types of the camera manager that its callers name as FliProCameraManager.X: the device list
    // entries, the event arguments, and the parts of a generated file name.
    public partial class FliProCameraManager : FliPro
    {
        #region File name parts

        /// <summary>
        /// The parts a generated image file name can be built from. The values run from 0 without
        /// gaps, so the highest value plus one is the number of parts (the largest order position).
        /// </summary>
        public enum NameEntryType
        {
            Binning,
            CameraModel,
            Date,
            DiagRoutine,
            ExposureTime,
            ExposureTimeCamera,
            FrameNumber,
            FrameType,
            Gain,
            Mean,
            Mode,
            SensorTemperature,
            SerialNumber
        }

        /// <summary>
        /// One slot of NameOrderArray: which part it holds and whether it is included in the name.
        /// </summary>
        private class NameOrder
        {
            public NameEntryType NameEntry;
            public bool IsChecked;

            public NameOrder(NameEntryType nameEntry, bool isChecked)
            {
                NameEntry = nameEntry;
                IsChecked = isChecked;
            }
        }

        /// <summary>
        /// One entry of the native device name list returned by FLIList: a pointer to an ANSI
        /// string, null at the end of the list.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct StringBox
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string str;
        }

        #endregion

        #region Device list entries

        /// <summary>
        /// A camera in AvailableCameras, with the USB device it was found on. The camera list combo
        /// box shows it through ToString.
        /// </summary>
        public class FliProCameraListEntry : ObservableProperties
        {
            public FliProCameraListEntry(FliProCamera camera)
            {
                Camera = camera;
                DeviceInfo = camera.DeviceInfo;
                insertDate = DateTime.Now;
            }

            public FliProCamera Camera { get; private set; }

            public CameraType Type
            {
                get { return Camera.Type; }
            }

            public USBDeviceInfo usbDeviceInfo { get; set; }

            public FPRODEVICEINFO DeviceInfo { get; set; }

            public FliDeviceId LegacyDeviceId { get; set; }

            public DateTime insertDate { get; set; }

            public bool IsGen2Camera
            {
                get { return Camera is FliProCameraGen2; }
            }

            public bool IsLegacyCamera
            {
                get { return Camera is FliProCameraLegacy; }
            }

            public bool IsFromFile
            {
                get { return Camera is FliProCameraFromFile; }
            }

            public bool IsGeneratedBitmap
            {
                get { return Camera is FliProCameraGenerated; }
            }

            /// <summary>
            /// Tells the views that the camera behind this entry has changed (connected,
            /// disconnected or found again).
            /// </summary>
            public void Refresh()
            {
                OnPropertyChanged(string.Empty);
            }

            public override string ToString()
            {
                if (IsFromFile)
                    return ((FliProCameraFromFile)Camera).FileName;
                if (IsGeneratedBitmap)
                    return ((FliProCameraGenerated)Camera).PatternName;
                return Camera.Model + " " + Camera.SerialNumber + (Camera.IsConnected ? string.Empty : " (not connected)");
            }
        }

        public class FliProFilterWheelListEntry
        {
            public FliProFilterWheelListEntry(FliProFilterWheel filterWheel)
            {
                FilterWheel = filterWheel;
            }

            public FliProFilterWheel FilterWheel { get; private set; }

            public USBDeviceInfo usbDeviceInfo { get; set; }

            public bool isConnected;

            public override string ToString()
            {
                return FilterWheel.ToString();
            }
        }

        public class FliProNewTesterListEntry
        {
            public FliProNewTesterListEntry(FliNewTester newTester)
            {
                NewTester = newTester;
            }

            public FliNewTester NewTester { get; private set; }

            public USBDeviceInfo usbDeviceInfo { get; set; }

            public override string ToString()
            {
                return NewTester.ToString();
            }
        }

        #endregion

        #region Event arguments

        public class ActiveCameraEventArgs : EventArgs
        {
            public ActiveCameraEventArgs(FliProCamera camera)
            {
                Camera = camera;
            }

            public FliProCamera Camera { get; private set; }
        }

        public class ActiveBackgroundWriteFileEventArgs : EventArgs
        {
            public ActiveBackgroundWriteFileEventArgs(bool isComplete)
            {
                IsComplete = isComplete;
            }

            /// <summary>
            /// True when no file is left to write.
            /// </summary>
            public bool IsComplete { get; private set; }
        }

        public class ActiveJobCompleteEventArgs : EventArgs
        {
            public ActiveJobCompleteEventArgs(bool result, FliFrame Frame = null)
            {
                Result = result;
                this.Frame = Frame;
            }

            /// <summary>
            /// True when the job ran to its end without an abort.
            /// </summary>
            public bool Result { get; private set; }

            public FliFrame Frame { get; private set; }
        }

        public class ActiveProcessingFilesEventArgs : EventArgs
        {
        }

        /// <summary>
        /// What the finish dialog shows when a routine has written its result file.
        /// </summary>
        public class FinishDialogEventArgs : EventArgs
        {
            public FinishDialogEventArgs(string filename, string message, string title)
            {
                Filename = filename;
                Message = message;
                Title = title;
            }

            public string Filename { get; private set; }

            public string Message { get; private set; }

            public string Title { get; private set; }
        }

        #endregion
    }
}
