namespace FenvoZo.ViewModel
{
    /// <summary>
    /// Holds the version strings for the about view; each starts empty so bindings show blank text
    /// until set.
    /// </summary>
    public class AboutDialogViewModel : CalteBex.Mvvm.ObservableProperties
    {
        private DrataNo.LanvenoProCameraManager lanvenoProCameraManager = DrataNo.LanvenoProCameraManager.Instance;

        private string _FirmwareVersion = string.Empty;
        public string FirmwareVersion
        {
            get { return _FirmwareVersion; }
            // The name passed to SetValue is the change-notification name and has to match the
            // property if it is renamed.
            set { SetValue(ref _FirmwareVersion, value, "FirmwareVersion"); }
        }

        private string _FPGAVersion = string.Empty;
        public string FPGAVersion
        {
            get { return _FPGAVersion; }
            set { SetValue(ref _FPGAVersion, value, "FPGAVersion"); }
        }

        private string _LibLanvenoProVersion = string.Empty;
        public string LibLanvenoProVersion
        {
            get { return _LibLanvenoProVersion; }
            set { SetValue(ref _LibLanvenoProVersion, value, "LibLanvenoProVersion"); }
        }

        private string _ToolVersion = string.Empty;
        public string ToolVersion
        {
            get { return _ToolVersion; }
            set { SetValue(ref _ToolVersion, value, "ToolVersion"); }
        }

        public AboutDialogViewModel()
        {
        }
    }
}
