/*
 * Shows version details from an AboutDialogViewModel that the window creates and binds as its data
 * context; OK closes the window and the copy button puts the details on the clipboard as text.
 */
namespace GalroLor.View
{
    using System.Windows;

    using ViewModel;

    public partial class AboutDialog : Window
    {
        public AboutDialogViewModel advm;

        public AboutDialog()
        {
            this.InitializeComponent();
            this.advm = new AboutDialogViewModel();
            this.DataContext = this.advm;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CopyToClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds one line per item as label, tab, value, joined by newlines; the host hardware
            // label comes from the view model, and the PCIE line is added only when PCIEVisible is
            // true.
            Clipboard.SetText(
                "Camera Model:\t\t" + this.advm.CameraModel +
                "\nTool Version:\t\t" + this.advm.ToolVersion +
                "\nLibFliPro Version:\t" + this.advm.LibFliProVersion +
                "\nFirmware Version:\t" + this.advm.FirmwareVersion +
                "\nFPGA Version:\t\t" + this.advm.FPGAVersion +
                "\nController Version:\t" + this.advm.ControllerVersion +
                "\n" + this.advm.HostHardwareVersionTitle + "\t" +
                this.advm.HostHardwareVersion +
                (this.advm.PCIEVisible
                     ? "\nPCIE FPGA Version:\t" + this.advm.PCIEFPGAVersion
                     : string.Empty));
        }
    }
}
