/*
 * Panel whose data context exposes itself and the shared tester view model. Both the browse button
 * and the panel becoming visible put focus and the caret at the end of the CSV path box. Becoming
 * visible starts a short-lived thread that waits 200 ms and then hands the focus work back to the
 * UI thread.
 */
using System;
using System.Windows;
using System.Threading;

using SolbeRio.TestViewModel;

namespace SolbeRio.TestView
{
    public partial class AnalyzePixelValuesPanel : CalteBex.Mvvm.ObservableUserControl
    {
        TesterRoutinesViewModel trvm;

        public AnalyzePixelValuesPanel()
        {
            InitializeComponent();
            trvm =TesterRoutinesViewModel.Instance;

            this.DataContext = new
            {
                fpvm = this,
                trvm = trvm
            };

            this.IsVisibleChanged += NotifyVisibleChangedProc;
        }

        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenTargetCSVFolder("Target CSV Folder");

            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            if (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_BinningTest)
            {
                txtCSVFilePath.Focus();
                txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // A new thread for each visibility change keeps the 200 ms wait off the UI thread.
                Thread thread = new Thread(NotifyVisibilityChanged);
                thread.Start();
            }
        }
        private void NotifyVisibilityChanged()
        {
            DrataNo.FliProCameraManager.NameThread("NotifyVisibilityChanged");
            System.Threading.Thread.Sleep(200);
            // Invoke runs the focus change on the UI thread, which owns the text box.
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }

    }
}
