/*
 * Collects a serial number from the user in a window. Save with empty text shows a prompt and
 * keeps the window open; otherwise it stores the text in SerialNumber and closes. Cancel sets
 * SerialNumberCancelled and closes, and pressing Return in the text box acts as Save.
 */
using System.Windows;
using System.Windows.Input;
using DrataNo;

namespace GalroLor.View
{
    public partial class FTMSerialNumberDialog : Window
    {
        /// <summary>
        /// Stays false when the window is closed other than by Cancel, so a caller must also check
        /// whether SerialNumber is still empty.
        /// </summary>
        public bool SerialNumberCancelled;
        public string SerialNumber = string.Empty;        
        private FliProCameraManager fliProCameraManager;

        public FTMSerialNumberDialog()
        {
            this.InitializeComponent();
            txtSerialNumber.Focus();
            fliProCameraManager = FliProCameraManager.Instance;
            this.DataContext = new
            {
                camMgr = fliProCameraManager,
                view = this
            };
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.SerialNumberCancelled = true;
            this.Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtSerialNumber.Text))
            {
                txtPleaseEnter.Visibility = Visibility.Visible;
                return;
            }
            SerialNumber = txtSerialNumber.Text;
            Close();
        }

        private void txtSerialNumber_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SaveButton_Click(null, null);
            }
        }
    }
}
