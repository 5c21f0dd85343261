/*
 * Shows a finish dialog, titled and bound from the shared camera manager, that lets the user close
 * it or open the file named by FinishDialogFilename.
 */
using DrataNo;
using System.Windows;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for FinishDialog.xaml
    /// </summary>
    public partial class FinishDialog : Window
    {
        private FliProCameraManager  fliProCameraManager;

        public FinishDialog()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;
            DataContext = new { Manager = fliProCameraManager, This = this };
            Title = fliProCameraManager.FinishDialogTitle;
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Shell execution opens the file with its associated program; if the start throws,
            // Close is skipped and the dialog stays open.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fliProCameraManager.FinishDialogFilename) { UseShellExecute = true });

            Close();
        }
    }
}
