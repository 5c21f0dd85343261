/*
 * Holds the text for an about dialog: camera model, controller, firmware, FPGA, library, tool and
 * host hardware versions, plus a flag that shows or hides a PCIe version. Each setter passes its
 * new value and its property name to SetValue from the ObservableProperties base class. Callers
 * set most properties directly. SetHardwareVersion sets the host version, its title, the PCIe
 * version and the PCIe flag together from one string. That keeps the title and visibility in step
 * with how the string was parsed.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Forms;

namespace GalroLor.ViewModel
{
    using DrataNo;
    using CalteBex.Mvvm;

    public class AboutDialogViewModel : ObservableProperties
    {
        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;

        /// <summary>
        /// These are the titles shown above HostHardwareVersion. SetHardwareVersion picks one based
        /// on the input format.
        /// </summary>
        private const string HOST_HARDWARE_VERSION_USB = "Host Hardware Version:";
        private const string HOST_HARDWARE_VERSION_PCIE = "Fibre FPGA Version:";

        /// <summary>
        /// Every text field starts as an empty string rather than null, so a bound dialog shows
        /// blanks until values are assigned.
        /// </summary>
        private string _CameraModel = string.Empty;
        private string _ControllerVersion = string.Empty;
        private string _FirmwareVersion = string.Empty;
        private string _FPGAVersion = string.Empty;
        private string _HostHardwareVersion = string.Empty;
        private string _HostHardwareVersionTitle = string.Empty;
        private string _LibFliProVersion = string.Empty;
        private string _PCIEFPGAVersion = string.Empty;
        /// <summary>
        /// The PCIe section starts hidden. In this class only SetHardwareVersion changes the flag.
        /// </summary>
        private bool _PCIEVisible = false;
        private string _ToolVersion = string.Empty;

        public AboutDialogViewModel()
        {
        }

        public string CameraModel
        {
            get { return this._CameraModel; }
            set { SetValue(ref this._CameraModel, value, nameof(this.CameraModel)); }
        }

        public string ControllerVersion
        {
            get { return this._ControllerVersion; }
            set { SetValue(ref this._ControllerVersion, value, nameof(this.ControllerVersion)); }
        }

        public string FirmwareVersion
        {
            get { return this._FirmwareVersion; }
            set { SetValue(ref this._FirmwareVersion, value, nameof(this.FirmwareVersion)); }
        }

        public string FPGAVersion
        {
            get { return this._FPGAVersion; }
            set { SetValue(ref this._FPGAVersion, value, nameof(this.FPGAVersion)); }
        }

        public string HostHardwareVersion
        {
            get { return this._HostHardwareVersion; }
            set { SetValue(ref this._HostHardwareVersion, value, nameof(this.HostHardwareVersion)); }
        }

        public string HostHardwareVersionTitle
        {
            get { return this._HostHardwareVersionTitle; }
            set { SetValue(ref this._HostHardwareVersionTitle, value, nameof(this.HostHardwareVersionTitle)); }
        }

        public string LibFliProVersion
        {
            get { return this._LibFliProVersion; }
            set { SetValue(ref this._LibFliProVersion, value, nameof(this.LibFliProVersion)); }
        }

        public string PCIEFPGAVersion
        {
            get { return this._PCIEFPGAVersion; }
            set { SetValue(ref this._PCIEFPGAVersion, value, nameof(this.PCIEFPGAVersion)); }
        }

        /// <summary>
        /// SetHardwareVersion sets this to true when its input contains a colon and to false
        /// otherwise.
        /// </summary>
        public bool PCIEVisible
        {
            get { return this._PCIEVisible; }
            set { SetValue(ref this._PCIEVisible, value, nameof(this.PCIEVisible)); }
        }

        public string ToolVersion
        {
            get { return this._ToolVersion; }
            set { SetValue(ref this._ToolVersion, value, nameof(this.ToolVersion)); }
        }

        //Code added to parse the hardwareVersion attribute for fiber enabled cameras
        public void SetHardwareVersion(string hardwareVersion)
        {
            // A value containing a colon is read as "host:PCIe". For example, "1.2:3.4" gives host
            // "1.2" and PCIe FPGA "3.4", and any part after a second colon is dropped. A null
            // value throws here.
            if (hardwareVersion.Contains(":"))
            {
                // Split keeps empty parts, so "1.2:" gives an empty PCIe version and ":3.4" an
                // empty host version. Any string with a colon yields at least two parts, so index
                // 1 exists.
                String[] FPGAHardwareVersion = hardwareVersion.Split(':');
                HostHardwareVersion = FPGAHardwareVersion[0];
                PCIEFPGAVersion = FPGAHardwareVersion[1];
                // The fibre title replaces the USB title whenever a colon is present, even if the
                // PCIe part is empty.
                HostHardwareVersionTitle = HOST_HARDWARE_VERSION_PCIE;
                PCIEVisible = true;
            }
            else
            {
                // PCIEFPGAVersion keeps any earlier value and is only hidden.
                HostHardwareVersion = hardwareVersion;
                // With no colon, the whole string becomes the host version under the USB title,
                // including an empty string.
                HostHardwareVersionTitle = HOST_HARDWARE_VERSION_USB;
                PCIEVisible = false;
            }
        }
    }
}
