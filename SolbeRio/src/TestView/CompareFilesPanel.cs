/*
 * Panel for choosing two files to compare and a target CSV folder, bound through a data context
 * holding itself and the shared tester view model. Each browse button stores the chosen path
 * through the view model and moves focus and the caret to the end of the matching box. When the
 * panel becomes visible, a separate thread waits 200 ms. Then, on the UI thread, the three boxes
 * are focused in turn if the stack-frames-difference routine is set in either routine property.
 */
using System;
using System.Windows;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Input;

using SolbeRio.TestViewModel;

namespace SolbeRio.TestView
{
    public partial class CompareFilesPanel : CalteBex.Mvvm.ObservableUserControl
    {
        TesterRoutinesViewModel trvm;

        public CompareFilesPanel()
        {
            InitializeComponent();
            trvm = TesterRoutinesViewModel.Instance;

            this.DataContext = new
            {
                fpvm = this,
                trvm = trvm
            };

            this.IsVisibleChanged += NotifyVisibleChangedProc;
        }

        private void BrowseCompareFile1_Click(object sender, RoutedEventArgs e)
        {
            trvm.CompareFile1 = trvm.OpenSingleFile("Open Comare File 1");

            txtCompareFile1.Focus();
            txtCompareFile1.CaretIndex = txtCompareFile1.Text.Length;
        }

        private void BrowseCompareFile2_Click(object sender, RoutedEventArgs e)
        {
            trvm.CompareFile2 = trvm.OpenSingleFile("Open Comare File 2");

            txtCompareFile2.Focus();
            txtCompareFile2.CaretIndex = txtCompareFile2.Text.Length;
        }

        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenTargetCSVFolder("Target CSV Folder");

            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            if (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_StackFramesDifference ||
                trvm.ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_StackFramesDifference)
            {
                // Focus moves through all three boxes in order, so it ends in the CSV path box,
                // with each caret left at the end of its text.
                txtCompareFile1.Focus();
                txtCompareFile1.CaretIndex = txtCompareFile1.Text.Length;
                txtCompareFile2.Focus();
                txtCompareFile2.CaretIndex = txtCompareFile2.Text.Length;
                txtCSVFilePath.Focus();
                txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                Thread thread = new Thread(NotifyVisibilityChanged);
                // Started for each visibility change so the UI thread is not blocked during the
                // delay.
                thread.Start();
            }
        }
        private void NotifyVisibilityChanged()
        {
            DrataNo.FliProCameraManager.NameThread("NotifyVisibilityChanged");
            System.Threading.Thread.Sleep(200);
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {            
            // Each typed composition must be one or more digits: "42" is let through, while "4a"
            // or "-" sets Handled and is discarded.
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

    }
}
