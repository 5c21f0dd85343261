/*
 * Dialog bound to the shared FliProCameraManager instance; cancelling stops the display camera's
 * background file write and then closes the window.
 */
namespace GalroLor.View
{
    using System.Windows;

    using DrataNo;

    public partial class FileWriteDialog : Window
    {
        private FliProCameraManager fliProCameraManager;

        public FileWriteDialog()
        {
            this.InitializeComponent();
            this.fliProCameraManager = FliProCameraManager.Instance;
            // The anonymous object lets bindings reach both the camera manager and this dialog by
            // the names FliProCameraManager and FileWriteDlg.
            this.DataContext = new
                               {
                                    FliProCameraManager = this.fliProCameraManager,
                                    FileWriteDlg = this
                               };
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.fliProCameraManager.DisplayCamera.CancelBackgroundFileWrite();
            this.Close();
        }
    }
}
