/*
 * Lets the user pick an output path and an optional reference image for building a threshold file,
 * and keeps the path text boxes' tooltips and caret positions current. Each browse handler opens a
 * Windows Forms file dialog in the folder of the last saved path. It then writes the chosen name
 * to the shared TesterRoutinesViewModel, copies it into the camera manager's ToolSettings and
 * calls UpdateToolSettings(true). Change notices for the two computed text-box tooltip properties
 * are raised after a browse, on every text change and when the panel becomes visible. Becoming
 * visible starts a worker thread that waits 200 ms and then marshals focus and caret updates back
 * onto the UI thread.
 */
using ZalneNia;
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;

namespace SolbeRio.TestView
{
    public partial class CreateThresholdFilePanel : ObservableUserControl
    {
        /// <summary>
        /// Singleton instances shared with other panels; the bindings and handlers below read and
        /// write these instead of local state.
        /// </summary>
        ControlPanelViewModel cpvm;
        FliProCameraManager fliProCameraManager;
        TesterRoutinesViewModel trvm;

        private const string TOOL_TIP_NEW_THRESHOLD_FILE = "The file that will be create by subtracting the Reference file pixels from the Threshold.";
        private const string TOOL_TIP_THRESHOLD_REFERENCE_FILE = "The file which will be subtracted from the Threshold to create the Threshold File.\n" +
            "Leaving this field blank will create a Threshold File where every pixel equals the Threshold.";
        private const string TOOL_TIP_THRESHOLD_VALUE = "The Threshold value from which the Reference File pixels will be subtracted.";

        public CreateThresholdFilePanel() : base()
        {
            InitializeComponent();
            cpvm = ControlPanelViewModel.Instance;
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            this.DataContext = new { View = this, ControlPanelViewModel = cpvm, SubViewModel = trvm, FliProCameraManager = fliProCameraManager };
            // Subscribing here runs the deferred focus refresh every time the panel is shown, not
            // only on first load.
            this.IsVisibleChanged += NotifyVisibleChangedProc;
        }

        public string NewThresholdFileTextBoxToolTip
        {
            get
            {
                // Once the box has text, the tooltip shows the full path, so a path too long for
                // the box can still be read; an empty box falls back to the field's description.
                return string.IsNullOrEmpty(this.txtNewThresholdFile.Text) ? TOOL_TIP_NEW_THRESHOLD_FILE : this.txtNewThresholdFile.Text;
            }
        }

        public string NewThresholdFileToolTip
        {
            get { return TOOL_TIP_NEW_THRESHOLD_FILE; }
        }

        public string ThresholdReferenceFileTextBoxToolTip
        {
            get
            {
                return string.IsNullOrEmpty(this.txtThresholdReferenceFile.Text) ? TOOL_TIP_THRESHOLD_REFERENCE_FILE : this.txtThresholdReferenceFile.Text;
            }
        }

        public string ThresholdReferenceFileToolTip
        {
            get { return TOOL_TIP_THRESHOLD_REFERENCE_FILE; }
        }

        public string ThresholdValueToolTip
        {
            get { return TOOL_TIP_THRESHOLD_VALUE; }
        }

        private void BrowseNewThresholdFile_Click(object sender, RoutedEventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "New Threshold File";
                // Existence is not checked because the threshold file is an output that may not
                // exist yet; the reference dialog below requires an existing file.
                dialog.CheckFileExists = false;
                dialog.Filter = "All Files |*" +
                      "|BIN (*.bin) |*.bin" +
                      "|FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                      "|JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                      "|PNG Files (*.png)|*.png" +
                      "|RAW (*.raw)|*.raw" +
                      "|RCD (*.rcd)|*.rcd" +
                      "|TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                dialog.Multiselect = false;
                // Starts in the folder of the last saved path, e.g. a saved path D:\out\t.bin
                // opens in D:\out; with nothing saved, no folder is derived.
                dialog.InitialDirectory = string.IsNullOrEmpty(this.fliProCameraManager.ToolSettings.NewThresholdFile) ? string.Empty : Path.GetDirectoryName(this.fliProCameraManager.ToolSettings.NewThresholdFile);
                // RestoreDirectory puts the process working directory back after the dialog
                // closes, so browsing does not change where relative paths resolve.
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // The view model is set first and the settings copy is taken from it, so both
                    // hold the same string before UpdateToolSettings(true) runs.
                    trvm.NewThresholdFile = dialog.FileName;
                    this.fliProCameraManager.ToolSettings.NewThresholdFile = trvm.NewThresholdFile;
                    this.fliProCameraManager.UpdateToolSettings(true);
                    // The tooltip is a computed property with no setter, so its change must be
                    // announced explicitly for the binding to re-read it.
                    this.OnPropertyChanged("NewThresholdFileTextBoxToolTip");
                }
            }

            // Runs whether or not the dialog was confirmed; putting the caret at the end keeps the
            // file-name part of a long path in view.
            this.txtNewThresholdFile.Focus();
            this.txtNewThresholdFile.CaretIndex = this.txtNewThresholdFile.Text.Length;
        }

        private void BrowseThresholdReferenceFile_Click(object sender, RoutedEventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Reference File to be Subtracted from Threshold Value";
                dialog.CheckFileExists = true;
                dialog.Filter = "All Files |*" +
                      "|BIN (*.bin) |*.bin" +
                      "|FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                      "|JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                      "|PNG Files (*.png)|*.png" +
                      "|RAW (*.raw)|*.raw" +
                      "|RCD (*.rcd)|*.rcd" +
                      "|TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                dialog.Multiselect = false;
                dialog.InitialDirectory = string.IsNullOrEmpty(this.fliProCameraManager.ToolSettings.ThresholdReferenceFile) ? string.Empty : Path.GetDirectoryName(this.fliProCameraManager.ToolSettings.ThresholdReferenceFile);
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    trvm.ThresholdReferenceFile = dialog.FileName;
                    this.fliProCameraManager.ToolSettings.ThresholdReferenceFile = trvm.ThresholdReferenceFile;
                    this.fliProCameraManager.UpdateToolSettings(true);
                    this.OnPropertyChanged("ThresholdReferenceFileTextBoxToolTip");
                }
            }
            this.txtThresholdReferenceFile.Focus();
            this.txtThresholdReferenceFile.CaretIndex = this.txtThresholdReferenceFile.Text.Length;
        }

        /// <summary>
        /// Shared by both path text boxes, so it refreshes both tooltips whichever box changed.
        /// </summary>
        private void File_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.OnPropertyChanged("ThresholdReferenceFileTextBoxToolTip");
            this.OnPropertyChanged("NewThresholdFileTextBoxToolTip");
        }

        /// <summary>
        /// Focus is set on each box in turn to apply its caret position; the new-threshold box is
        /// focused last and keeps focus. The caller passes null arguments, which the body never
        /// reads.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            this.txtThresholdReferenceFile.Focus();
            this.txtThresholdReferenceFile.CaretIndex = this.txtThresholdReferenceFile.Text.Length;
            this.txtNewThresholdFile.Focus();
            this.txtNewThresholdFile.CaretIndex = this.txtNewThresholdFile.Text.Length;
            this.OnPropertyChanged("ThresholdReferenceFileTextBoxToolTip");
            this.OnPropertyChanged("NewThresholdFileTextBoxToolTip");
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // A new thread per show keeps the 200 ms wait off the UI thread; showing the panel
                // repeatedly starts one thread each time.
                Thread thread = new Thread(NotifyVisibilityChanged);
                thread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            Thread.Sleep(200);
            // Dispatcher.Invoke blocks this worker until the UI thread has run the update, because
            // controls may only be touched on the thread that owns them.
            Dispatcher.Invoke(new Action(() => { NotifyVisibilityChangeActionProc(null, null); }));
        }

        /// <summary>
        /// Rejects any typed composition that is not made only of ASCII digits; for example, '12'
        /// passes, while '-' and '1.5' are blocked.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }
    }
}
