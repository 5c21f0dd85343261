/*
 * Code-behind for a panel that selects a target CSV folder and a region definition file. Browsing,
 * the LED text and hex input checks are all delegated to the shared TesterRoutinesViewModel
 * singleton. Each browse ends by focusing the related text box and moving its caret after the last
 * character. When the panel becomes visible, a worker thread waits 200 ms and then marshals back
 * to the UI thread to repeat that caret placement, provided Routine_QuickerPTC is the active
 * routine.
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
    /// Interaction logic for QuickerPTCPanel.xaml
    /// </summary>
    public partial class QuickerPTCPanel : ObservableUserControl
    {
        private TesterRoutinesViewModel trvm;
        public QuickerPTCPanel()
        {
            this.InitializeComponent();
            this.trvm = TesterRoutinesViewModel.Instance;

            // Exposes the control as Panel and the view model as trvm, so bindings against this
            // context can reach either.
            this.DataContext = new
            {
                Panel = this,
                trvm,
            };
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

        /// <summary>
        /// LED text validation on losing focus, and the hex keystroke filter below, run entirely in
        /// the view model.
        /// </summary>
        private void LEDsText_LostFocus(object sender, RoutedEventArgs e)
        {
            this.trvm.LEDsText_LostFocus(sender, e);
        }

        private void NumberValidationHexTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            this.trvm.NumberValidationHexTextBox(sender, e);
        }
        #endregion

        #region Event Handling
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            if (this.trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_QuickerPTC)
            {
                this.txtCSVFilePath.Focus();
                this.txtCSVFilePath.CaretIndex = this.txtCSVFilePath.Text.Length;
                this.txtRegionDefinitionFile.Focus();
                // The caret is moved to the end of both boxes. txtRegionDefinitionFile is focused
                // last and keeps the keyboard focus.
                this.txtRegionDefinitionFile.CaretIndex = this.txtRegionDefinitionFile.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // Only changes to visible start a thread, and each such change starts a new one.
                Thread thread = new Thread(this.NotifyVisibilityChanged);
                thread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            System.Threading.Thread.Sleep(200);
            // The controls belong to the dispatcher thread, so the work is invoked there. The
            // worker waits until it completes.
            this.Dispatcher.Invoke(new Action(() => { this.NotifyVisibilityChangeActionProc(null, null); }));
        }
        #endregion
    }
}
