using DrataNo;
using System;
using System.Windows;

namespace ZalneNia
{
    /// <summary>
    /// Interaction logic for filenamesetupdialog.xaml
    /// </summary>
    public partial class FileNameSetupDialog : Window
    {
        // To get file name settings.
        private readonly FliProCameraManager fliProCameraManager;

        /// <summary>
        /// Constructor
        /// </summary>
        public FileNameSetupDialog()
        {
            InitializeComponent();
            // The dialog holds no copy of the settings; all edits go through the shared manager
            // instance.
            this.fliProCameraManager = FliProCameraManager.Instance;
        }

        /// <summary>
        /// Returns file name that was constructed by the user.
        /// </summary>
        /// <returns>The file name constructed.</returns>
        public String GetFileName()
        {
            // Reads the manager's current value, so after Cancel this reflects the settings that
            // were restored rather than the discarded edits.
            return fliProCameraManager.RawFileName;
        }

        /// <summary>
        /// Discards the changes made in this dialog and closes it.
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="e">Unused</param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Reset all fields to before this dialog
            // was opened.
            fliProCameraManager.PopulateFileNameArrayWithToolSettings();
            Close();
        }
        
        /// <summary>
        /// Resets all fields to their defaults.
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="e">Unused</param>
        private void ResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            fliProCameraManager.ResetDefaults();
            // The manager's defaults change underneath the panel, so its tooltips are rebuilt here
            // to match the restored values.
            FileNameSetupPanelUserControl.RefreshToolTips();
        }

        /// <summary>
        /// Constructs file name to be used from user's selection.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Save pushes the edited file name fields into the tool settings before closing, so
            // Cancel's repopulate from tool settings has nothing left to undo after this.
            fliProCameraManager.UpdateToolSettings(true);
            Close();
        }
    }
}
