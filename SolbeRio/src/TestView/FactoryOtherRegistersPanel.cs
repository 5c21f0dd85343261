/*
 * Lets a user view, add, change and remove the "other registers" entries of the active camera's
 * factory startup configuration. Each entry is stored in two places: the camera's
 * cfgStartup.pOtherRegs array, together with its uiNumOtherRegs count, and the view model's
 * FactoryOtherRegisters list. Code in this file edits both stores at the same index, so both must
 * stay in the same order. Selecting a grid row copies that entry into the Device, Register, Value
 * and Mask hex text properties. Save and Delete parse those strings back, edit both stores, and
 * then rebuild the DataContext so the display refreshes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

using CalteBex.Mvvm;
using DrataNo;
using SolbeRio.TestViewModel;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for FactoryOtherRegistersPanel.xaml
    /// </summary>
    public partial class FactoryOtherRegistersPanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        // Tool Tip Strings
        private const String TOOL_TIP_OTHER_REGISTERS = "The registers and values for stored in the Other Registers section of Factory Config.";

        /// <summary>
        /// Device, Register, Value and Mask hold hexadecimal text with no prefix and are empty by
        /// default. An empty string is what Save and Delete reject as blank.
        /// </summary>
        private string _Device = string.Empty;

        public string Device
        {
            get
            { return _Device; }

            set
            {
                SetValue(ref _Device, value, "Device");
            }
        }

        private string _Mask = string.Empty;

        public string Mask
        {
            get
            { return _Mask; }

            set
            {
                SetValue(ref _Mask, value, "Mask");
            }
        }

        private string _Register = string.Empty;

        public string Register
        {
            get
            { return _Register; }

            set
            {
                SetValue(ref _Register, value, "Register");
            }
        }

        private string _Value = string.Empty;

        public string Value
        {
            get
            { return _Value; }

            set
            {
                SetValue(ref _Value, value, "Value");
            }
        }

        public FactoryOtherRegistersPanel()
        {
            this.InitializeComponent();

            this.fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            // Besides the camera and this control, the context exposes the view model's
            // FactoryOtherRegisters list for the grid to bind to.
            this.DataContext = new { FliProCamera = this.fliProCameraManager.ActiveCamera, FactoryOtherRegisters = trvm.FactoryOtherRegisters, FactoryOtherRegistersPanel = this };

            this.Initialize();

            this.fliProCameraManager.ActiveCameraAction += this.NotifyNewActiveCameraActionProc;

            // A factory refresh from the view model rebuilds the context without reassigning the
            // serial number, unlike the active-camera handler.
            this.trvm.FactoryRefreshAction += this.NotifyFactoryRefreshActionProc;

        } //End constructor

        private void Initialize()
        {
        } // End Initialize(...)

        private void dataGridOtherRegisters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when no row is selected, so the index is checked against both
            // zero and the array's length before it is used.
            if ((dataGridOtherRegisters.SelectedIndex >= 0) &&
                (dataGridOtherRegisters.SelectedIndex < fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs.Length))
            {
                // ToString("X") writes uppercase hex with no prefix, so a device of 26 shows as
                // "1A", which Convert.ToUInt32 with base 16 reads back as 26.
                this.Device = fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[dataGridOtherRegisters.SelectedIndex].uiDevice.ToString("X");
                this.Register = fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[dataGridOtherRegisters.SelectedIndex].uiRegister.ToString("X");
                this.Value = fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[dataGridOtherRegisters.SelectedIndex].uiValue.ToString("X");
                this.Mask = fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[dataGridOtherRegisters.SelectedIndex].uiMask.ToString("X");
            }
        }

        private void DeleteRegister_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.Device))
            {
                MessageBox.Show("Device cannot be blank.");
                return;
            }

            if (string.IsNullOrEmpty(this.Register))
            {
                MessageBox.Show("Register cannot be blank.");
                return;
            }

            if (string.IsNullOrEmpty(this.Value))
            {
                MessageBox.Show("Value cannot be blank.");
                return;
            }

            if (string.IsNullOrEmpty(this.Mask))
            {
                MessageBox.Show("Mask cannot be blank.");
                return;
            }

            // Deletion needs all four fields to match, Value included. Only the first matching
            // entry is removed, because the method returns straight after.
            for (UInt32 i = 0; i < fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs.Length; i++)
            { 
                if ((fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiDevice == Convert.ToUInt32(this.Device, 16)) &&
                    (fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiRegister == Convert.ToUInt32(this.Register, 16)) &&
                    (fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiValue == Convert.ToUInt32(this.Value, 16)) &&
                    (fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiMask == Convert.ToUInt32(this.Mask, 16)))
                {
                    // The array is rebuilt through a List because an array cannot shrink.
                    // uiNumOtherRegs is decremented so the count keeps equal to the array length,
                    // which Save depends on.
                    var tempList = new System.Collections.Generic.List<DrataNo.FliPro.MFENG_CFGREG>(fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs);
                    tempList.RemoveAt((int)i);
                    fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs = tempList.ToArray();
                    fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.uiNumOtherRegs--;

                    // Removing the same index from the view model list assumes the list and the
                    // array are in the same order.
                    this.trvm.FactoryOtherRegisters.RemoveAt((Int32)i);

                    NotifyNewActiveCameraActionProc(null, null); // This is what actually Updates the Display.

                    return;
                }
            }

            // This is reached when no entry matches all four fields, for example after Value was
            // edited following the row selection.
            MessageBox.Show("Entry not found in list.");
        }

        private void NotifyFactoryRefreshActionProc(object sender, EventArgs e)
        {
            this.DataContext = null;
            this.DataContext = new { FliProCamera = this.fliProCameraManager.ActiveCamera, FactoryOtherRegisters = trvm.FactoryOtherRegisters, FactoryOtherRegistersPanel = this };
        }


        /// <summary>
        /// Save and Delete also call this directly with null arguments, since neither argument is
        /// read; it rebinds the display and reassigns FactorySerialNumber.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            this.DataContext = null;
            this.DataContext = new { FliProCamera = this.fliProCameraManager.ActiveCamera, FactoryOtherRegisters = trvm.FactoryOtherRegisters, FactoryOtherRegistersPanel = this };

            // Need to force a Factory Refresh on Active Camera Change to make SerialNumber Field Editable
            this.fliProCameraManager.ActiveCamera.FactorySerialNumber = this.fliProCameraManager.ActiveCamera.SerialNumber;
        }

        /// <summary>
        /// Only hex digits of either case get through. Values above FFFFFFFF still make the later
        /// Convert.ToUInt32 calls throw OverflowException, because each field must fit in 32 bits.
        /// </summary>
        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"^[0-9A-Fa-f]+$"); //regex that matches hex
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            bool found = false;

            if (string.IsNullOrEmpty(this.Device))
            {
                MessageBox.Show("Device cannot be blank.");
                return;
            }

            if (string.IsNullOrEmpty(this.Register))
            {
                MessageBox.Show("Register cannot be blank.");
                return;
            }

            if (string.IsNullOrEmpty(this.Value))
            {
                MessageBox.Show("Value cannot be blank.");
                return;
            }

            if (string.IsNullOrEmpty(this.Mask))
            {
                MessageBox.Show("Mask cannot be blank.");
                return;
            }

            // An existing entry is found by Device, Register and Mask only, so saving with a
            // different Value overwrites that entry's value instead of adding a second entry. The
            // loop does not stop at the first hit, so every entry matching those three fields is
            // updated.
            for (UInt32 i = 0; i < fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs.Length; i++)
            {
                if ((fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiDevice == Convert.ToUInt32(this.Device, 16)) &&
                    (fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiRegister == Convert.ToUInt32(this.Register, 16)) &&
                    (fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiMask == Convert.ToUInt32(this.Mask, 16)))
                {
                    fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiValue = Convert.ToUInt32(this.Value, 16);
                    // The view model entry at the same index is updated as well, so the grid shows
                    // the new value after the rebind.
                    this.trvm.FactoryOtherRegisters[(int)i].Value = Convert.ToUInt32(this.Value, 16);

                    NotifyNewActiveCameraActionProc(null, null); // This is what actually Updates the Display.
                    fliProCameraManager.ActiveCamera.FactoryChangesMade = true;

                    found = true;
                }
            }


            // With no match, a new entry is appended. For example, Device "1A", Register "4",
            // Value "10" and Mask "FF" become device 26, register 4, value 16 and mask 255.
            if(!found)
            {
                DrataNo.FliProCamera.FactoryOtherRegisterClass tempFOR = new DrataNo.FliProCamera.FactoryOtherRegisterClass(Convert.ToUInt32(this.Device, 16), Convert.ToUInt32(this.Register, 16), Convert.ToUInt32(this.Value, 16), Convert.ToUInt32(this.Mask, 16));


                this.trvm.FactoryOtherRegisters.Add(tempFOR);

                // The new slot is addressed by uiNumOtherRegs, so that count must equal the array
                // length before the resize. The new element then lands at the last index, and the
                // increment brings the count back in line with the length.
                Array.Resize(ref fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs, fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs.Length + 1);
                fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.uiNumOtherRegs].uiDevice = Convert.ToUInt32(this.Device, 16);
                fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.uiNumOtherRegs].uiRegister = Convert.ToUInt32(this.Register, 16);
                fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.uiNumOtherRegs].uiValue = Convert.ToUInt32(this.Value, 16);
                fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.uiNumOtherRegs].uiMask = Convert.ToUInt32(this.Mask, 16);
                fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.uiNumOtherRegs++;
            }

            // This runs on both paths, so after an update the rebind and FactoryChangesMade happen
            // a second time.
            NotifyNewActiveCameraActionProc(null, null); // This is what actually Updates the Display.
            fliProCameraManager.ActiveCamera.FactoryChangesMade = true;
        }

        public string OtherRegistersToolTip
        {
            get { return TOOL_TIP_OTHER_REGISTERS; }
        }
    }
}
