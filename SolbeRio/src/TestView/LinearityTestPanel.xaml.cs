/*
 * Panel for the linearity test. One button picks a list of source images and another picks a
 * target CSV folder, both through dialogs in the shared TesterRoutinesViewModel, and then the
 * matching text box gets focus with its caret after the last character. When the panel turns
 * visible and the linearity test is the active routine, a background thread waits 200 ms and then
 * moves both carets to the end on the UI thread.
 */
using System;
using System.Threading;
using System.Windows;
using static SolbeRio.TestViewModel.TesterRoutinesViewModel;

using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for LinearityTestPanel.xaml
    /// </summary>
    public partial class LinearityTestPanel : ObservableUserControl
    {
        TesterRoutinesViewModel trvm;

        public LinearityTestPanel()
        {
            InitializeComponent();

            trvm = TesterRoutinesViewModel.Instance;

            DataContext = new
            {
                This = this,
                trvm = trvm
            };

            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        /// <summary>
        /// The view model shows the folder dialog and stores the result; this handler only restores
        /// focus and the caret.
        /// </summary>
        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenTargetCSVFolder("Target CSV Folder");
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        private void BrowseSourceFiles_Click(object sender, RoutedEventArgs e)
        {
            // The list returned by the view model's dialog replaces SourceFileList.
            trvm.SourceFileList = trvm.OpenImageFileList("Linear Test");
            txtSourceFiles.Focus();
            txtSourceFiles.CaretIndex = txtSourceFiles.Text.Length;
        }

        /// <summary>
        /// Only ActiveRoutine is checked here, not ActiveRoutineClients; focus ends in the CSV path
        /// box.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            if (trvm.ActiveRoutine == Routine_Enum.Routine_LinearityTest)
            {
                txtSourceFiles.Focus();
                txtSourceFiles.CaretIndex = txtSourceFiles.Text.Length;
                txtCSVFilePath.Focus();
                txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                Thread NotifyVisibilityChangedThread = new Thread(NotifyVisibilityChanged);
                NotifyVisibilityChangedThread.Start();
            }
        }

        /// <summary>
        /// Waits 200 ms off the UI thread, then marshals the caret work back through the
        /// dispatcher.
        /// </summary>
        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            Thread.Sleep(200);
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }

    }
}
