/*
 * Code-behind for a panel that picks a target CSV folder and a region definition file, with the
 * shared TesterRoutinesViewModel singleton handling both browse actions. After each browse, the
 * matching text box is focused and its caret is moved past the last character. Whenever the panel
 * becomes visible, a worker thread waits 200 ms and then returns to the UI thread to place those
 * carets again, but only while Routine_QuickPTC is the active routine.
 */
using System.Windows;
using System;
using System.Threading;
using DrataNo;
using CalteBex.Mvvm;
using SolbeRio.TestViewModel;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for QuickPTCPanel.xaml
    /// </summary>
    public partial class QuickPTCPanel : ObservableUserControl
    {
        private TesterRoutinesViewModel trvm;
        public QuickPTCPanel()
        {
            this.InitializeComponent();
            this.trvm = TesterRoutinesViewModel.Instance;

            // The anonymous object exposes the control as Panel and the view model as trvm, so
            // bindings on this context can reach members of either.
            this.DataContext = new
            {
                Panel = this,
                trvm,
            };
            // Hiding the panel also raises this event, but the handler ignores it because it
            // checks IsVisible.
            this.IsVisibleChanged += this.NotifyVisibleChangedProc;
        }

        #region ButtonClick
        private void BrowseCsvFilePath_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.OpenTargetCSVFolder("Target CSV Folder");
            this.txtCSVFilePath.Focus();
            this.txtCSVFilePath.CaretIndex = this.txtCSVFilePath.Text.Length;
        }

        private void BrowseRegionDefinitionFile_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.OpenRegionDefinitionFile();
            this.txtRegionDefinitionFile.Focus();
            this.txtRegionDefinitionFile.CaretIndex = this.txtRegionDefinitionFile.Text.Length;
        }
        #endregion

        #region Event Handling
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            if (this.trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_QuickPTC)
            {
                this.txtCSVFilePath.Focus();
                this.txtCSVFilePath.CaretIndex = this.txtCSVFilePath.Text.Length;
                // The caret ends up at the end of both boxes. txtRegionDefinitionFile is focused
                // last, so it keeps the keyboard focus.
                this.txtRegionDefinitionFile.Focus();
                this.txtRegionDefinitionFile.CaretIndex = this.txtRegionDefinitionFile.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                Thread thread = new Thread(this.NotifyVisibilityChanged);
                thread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            System.Threading.Thread.Sleep(200);
            // Controls may only be touched on their dispatcher thread, so the focus work is
            // invoked there, and this worker blocks until it returns.
            this.Dispatcher.Invoke(new Action(() => { this.NotifyVisibilityChangeActionProc(null, null); }));
        }
        #endregion
    }
}
