/*
 * Panel for the stacked frames difference routine. It picks a region definition CSV file, stacked
 * bias files and a stacked frame source file, and it forwards the grab-two-and-subtract button to
 * the shared TesterRoutinesViewModel. The region file is chosen here with a dialog, and only its
 * folder is kept in ToolSettings; the other two choices go through view model methods. When the
 * panel becomes visible and this routine is active, a thread waits 200 ms and then moves each text
 * box caret to its end on the UI thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using static SolbeRio.TestViewModel.TesterRoutinesViewModel;

using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for StackFramesDifferencePanel.xaml
    /// </summary>
    public partial class StackFramesDifferencePanel : ObservableUserControl
    {
        /// <summary>
        /// Fixed tooltip texts returned as they are by the two ToolTip properties.
        /// </summary>
        private const string TOOL_TIP_GRAB_TWO_AND_SUBTRACT = "Grabs two images and subtracts them displaying the results.";
        private const string TOOL_TIP_SUBTRACT_BIAS_FILES_FROM_DISPLAY = "Subtract the Stacked Bias Files from the currently displayed image.";

        private FliProCameraManager fliProCameraManager;
        TesterRoutinesViewModel trvm;

        public StackFramesDifferencePanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            trvm = TesterRoutinesViewModel.Instance;

            DataContext = new
            {
                This = this,
                trvm = trvm,
            };

            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        public string GrabTwoAndSubtractToolTip
        {
            get
            {
                return TOOL_TIP_GRAB_TWO_AND_SUBTRACT;
            }
        }

        public string SubtractBiasFilesFromDisplayToolTip
        {
            get
            {
                return TOOL_TIP_SUBTRACT_BIAS_FILES_FROM_DISPLAY;
            }
        }

        /// <summary>
        /// ToolSettings.RegionDefinitionFile holds a folder, not a file. The dialog starts in that
        /// folder, and on OK the chosen file's folder is stored back, e.g. picking
        /// C:\Regions\r1.csv stores C:\Regions while the view model keeps the full path.
        /// </summary>
        private void BrowseRegionDefinitionFile_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Region Definition CSV File";
                dialog.CheckFileExists = true;
                // Only .csv files are offered.
                dialog.Filter = "csv files (*.csv)|*.csv";
                dialog.Multiselect = false;
                dialog.InitialDirectory = fliProCameraManager.ToolSettings.RegionDefinitionFile;
                dialog.RestoreDirectory = true;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    trvm.RegionDefinitionFile = dialog.FileName;
                    fliProCameraManager.ToolSettings.RegionDefinitionFile = Path.GetDirectoryName(trvm.RegionDefinitionFile);
                    fliProCameraManager.UpdateToolSettings();
                    OnPropertyChanged("RegionInputFilePathTextBoxToolTip");
                }
            }
            txtRegionDefinitionFile.Focus();
            txtRegionDefinitionFile.CaretIndex = txtRegionDefinitionFile.Text.Length;
        }

        private void BrowseStackedBiasFiles_Click(object sender, RoutedEventArgs e)
        {
            // The list returned by the view model's dialog replaces BiasFileList.
            trvm.BiasFileList = trvm.OpenBiasFileList();
            txtStackedBiasFiles.Focus();
            txtStackedBiasFiles.CaretIndex = txtStackedBiasFiles.Text.Length;
        }

        private void BrowseStackedSourceFile_Click(object sender, RoutedEventArgs e)
        {
            // The view model stores the chosen source file itself.
            trvm.OpenStackedFrameSourceFile();
            txtStackedFrameSourceFile.Focus();
            txtStackedFrameSourceFile.CaretIndex = txtStackedFrameSourceFile.Text.Length;
        }

        private void GrabTwoAndSubtract_Click(object sender, RoutedEventArgs e)
        {
            // All grabbing and subtraction happens in the view model.
            trvm.GrabTwoAndSubtract_Click();
        }

        /// <summary>
        /// Acts when this routine is the active routine or the active client routine; focus ends in
        /// the region definition box.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            if ((trvm.ActiveRoutine == Routine_Enum.Routine_StackFramesDifference) || 
                (trvm.ActiveRoutineClients == Routine_Enum.Routine_StackFramesDifference))
            {
                txtStackedBiasFiles.Focus();
                txtStackedBiasFiles.CaretIndex = txtStackedBiasFiles.Text.Length;
                txtStackedFrameSourceFile.Focus();
                txtStackedFrameSourceFile.CaretIndex = txtStackedFrameSourceFile.Text.Length;
                txtRegionDefinitionFile.Focus();
                txtRegionDefinitionFile.CaretIndex = txtRegionDefinitionFile.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // A new thread per show keeps the handler from blocking the UI thread during the
                // wait.
                Thread NotifyVisibilityChangedThread = new Thread(NotifyVisibilityChanged);
                NotifyVisibilityChangedThread.Start();
            }
        }

        /// <summary>
        /// Sleeps 200 ms on the background thread, then runs the caret work on the UI thread and
        /// blocks until it finishes.
        /// </summary>
        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            Thread.Sleep(200);
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }

    }
}
