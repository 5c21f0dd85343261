using System;
using System.Collections.Generic;

namespace DrataNo
{
    /// <summary>
    /// A filter wheel on USB, driven through the legacy device API. The rotate options say how the
    /// wheel moves between grabs: not at all, one slot per grab, or along the pattern of slots in
    /// FilterWheelRotatePatternText (for example "0,2,1").
    /// </summary>
    public class FliProFilterWheel : FliPro
    {
        private int _Handle = -1;
        private List<int> FilterWheelSequenceList = new List<int>();
        private int FilterWheelSequenceIndex;

        public FliProFilterWheel(FliDeviceId deviceId)
        {
            DeviceId = deviceId;
        }

        public FliDeviceId DeviceId { get; private set; }

        private bool _IsConnected;
        public bool IsConnected
        {
            get { return _IsConnected; }
            private set { SetValue(ref _IsConnected, value); }
        }

        private bool _FilterWheelRotateNone = true;
        public bool FilterWheelRotateNone
        {
            get { return _FilterWheelRotateNone; }
            set { SetValue(ref _FilterWheelRotateNone, value); }
        }

        private bool _FilterWheelRotateOncePerGrab;
        public bool FilterWheelRotateOncePerGrab
        {
            get { return _FilterWheelRotateOncePerGrab; }
            set { SetValue(ref _FilterWheelRotateOncePerGrab, value); }
        }

        private bool _FilterWheelRotatePattern;
        public bool FilterWheelRotatePattern
        {
            get { return _FilterWheelRotatePattern; }
            set { SetValue(ref _FilterWheelRotatePattern, value); }
        }

        private string _FilterWheelRotatePatternText = string.Empty;
        public string FilterWheelRotatePatternText
        {
            get { return _FilterWheelRotatePatternText; }
            set { SetValue(ref _FilterWheelRotatePatternText, value); }
        }

        /// <summary>
        /// Opens the wheel; a negative status means it could not be opened.
        /// </summary>
        public int Connect()
        {
            int status;
            try
            {
                status = NativeMethods.FLIOpen(out _Handle, DeviceId.Name, (int)DeviceId.Domain);
            }
            catch (Exception)
            {
                status = -1;
            }
            IsConnected = status >= 0;
            return status;
        }

        public int Disconnect()
        {
            int status = NativeMethods.FLIClose(_Handle);
            IsConnected = false;
            return status;
        }

        /// <summary>
        /// Reads the slots of the rotate pattern and starts the pattern from its first slot. Text
        /// that is not a number is skipped.
        /// </summary>
        public void SetFilterWheelSequenceList()
        {
            FilterWheelSequenceList.Clear();
            foreach (string slot in FilterWheelRotatePatternText.Split(','))
            {
                int position;
                if (int.TryParse(slot.Trim(), out position))
                    FilterWheelSequenceList.Add(position);
            }
            FilterWheelSequenceIndex = 0;
        }

        /// <summary>
        /// Turns the wheel to the next slot of the pattern when rotating by pattern, else to the
        /// next slot of the wheel (after the last slot comes the first).
        /// </summary>
        public void IncrementWheel_Click()
        {
            int position;
            if (FilterWheelRotatePattern && FilterWheelSequenceList.Count > 0)
            {
                position = FilterWheelSequenceList[FilterWheelSequenceIndex];
                FilterWheelSequenceIndex = (FilterWheelSequenceIndex + 1) % FilterWheelSequenceList.Count;
            }
            else
            {
                int current;
                int count;
                ThrowOnError(NativeMethods.FLIGetFilterPos(_Handle, out current), "FLIGetFilterPos");
                ThrowOnError(NativeMethods.FLIGetFilterCount(_Handle, out count), "FLIGetFilterCount");
                position = (current + 1) % count;
            }
            ThrowOnError(NativeMethods.FLISetFilterPos(_Handle, position), "FLISetFilterPos");
        }

        public override string ToString()
        {
            return DeviceId.Name + " " + DeviceId.Model;
        }
    }
}
