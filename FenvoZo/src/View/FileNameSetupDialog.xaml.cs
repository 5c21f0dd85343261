/*
 * Dialog that edits the manager's file-name settings, which it shares with the embedded setup
 * panel. Save stores them through the manager's tool settings, Cancel reloads them from those
 * settings, and both close the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using ZalneNia.Dialog;
using DrataNo;
using CalteBex;
using CalteBex.Mvvm;

namespace FenvoZo.View {
    /// <summary>
    /// Interaction logic for FileNameSetupDialog.xaml
    /// </summary>
    public partial class FileNameSetupDialog : Window {
        private FliProCameraManager fliProCameraManager;

        public FileNameSetupDialog() {
            InitializeComponent();
            fliProCameraManager = FliProCameraManager.Instance;
        }

        public string GetFileName() {
            return fliProCameraManager.RawFileName;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) {
            // Reloading the file-name array from stored tool settings drops edits made in this
            // dialog.
            fliProCameraManager.PopulateFileNameArrayWithToolSettings();
            Close();
        }

        private void ResetDefaults_Click(object sender, RoutedEventArgs e) {
            fliProCameraManager.ResetDefaults();
            // Tool tips are refreshed so they show the reset values.
            FileNameSetupPanelUserControl.RefreshToolTips();
        }

        private void Save_Click(object sender, RoutedEventArgs e) {
            fliProCameraManager.UpdateToolSettings();
            Close();
        }
    }
}
