/*
 * Holds four version strings for an about dialog as bindable properties. Each starts empty and
 * raises change notification through SetValue with its property name. The constructor leaves all
 * four empty, so they show whatever callers later assign. The camera manager singleton is fetched
 * at construction but not read by the code here.
 */
namespace FenvoZo.ViewModel
{
    public class AboutDialogViewModel : CalteBex.Mvvm.ObservableProperties
    {
        private DrataNo.FliProCameraManager fliProCameraManager = DrataNo.FliProCameraManager.Instance;

        private string _FirmwareVersion = string.Empty;
        public string FirmwareVersion
        {
            get { return _FirmwareVersion; }
            set { SetValue(ref _FirmwareVersion, value, "FirmwareVersion"); }
        }

        private string _FPGAVersion = string.Empty;
        public string FPGAVersion
        {
            get { return _FPGAVersion; }
            set { SetValue(ref _FPGAVersion, value, "FPGAVersion"); }
        }

        private string _LibFliProVersion = string.Empty;
        public string LibFliProVersion
        {
            get { return _LibFliProVersion; }
            set { SetValue(ref _LibFliProVersion, value, "LibFliProVersion"); }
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
