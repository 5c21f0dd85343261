/*
 * Code-behind for a panel that gathers inputs for the constructed-gain routine: bias, high, normal
 * and region definition file lists, plus an LED on-time value. Browse buttons hand file picking to
 * the shared TesterRoutinesViewModel instance, then focus the matching text box with the caret at
 * the end of its text. LED on-time edits from the text box, the units list and the slider are
 * forwarded to that same view model. Each time the panel becomes visible, a short-lived background
 * thread waits briefly, then moves every file box's caret to its end on the UI thread if
 * constructed gain is the active routine.
 */
namespace SolbeRio.TestView {
    using DrataNo;
    using SolbeRio.TestViewModel;
    using CalteBex.Mvvm;
    using System;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for ConstructedGainPanel.xaml
    /// </summary>
    public partial class ConstructedGainPanel : ObservableUserControl {
        /// <summary>
        /// Shared view model singleton; every handler below reads and writes routine state through
        /// it rather than keeping its own copy.
        /// </summary>
        private TesterRoutinesViewModel trvm;

        // ******************************************************************
        public ConstructedGainPanel() {
            InitializeComponent();

            trvm = TesterRoutinesViewModel.Instance;
            // Markup bindings resolve against this anonymous object, so their paths start with CGP
            // for the panel itself or TRVM for the view model.
            DataContext = new {
                CGP = this,
                TRVM = trvm
            };

            // IsVisibleChanged fires both when the panel is shown and when it is hidden; the
            // handler acts only when it becomes visible.
            IsVisibleChanged += NotifyVisibleChangedProc;

        }

        // ******************************************************************
        private void BrowseBiasFileLow_Click(object sender, RoutedEventArgs e) {
            // The dialog result is stored even when empty, and the bound text box shows it.
            trvm.BiasFileLowList = trvm.OpenBiasFileList();

            OnPropertyChanged("BiasFileLowList");

            // Focusing the box and putting the caret at the end keeps the tail of a long path,
            // where the file name sits, in view.
            txtLowBiasFile.Focus();
            txtLowBiasFile.CaretIndex = txtLowBiasFile.Text.Length;
        }

        // ******************************************************************
        private void BrowseBiasFileHigh_Click(object sender, RoutedEventArgs e) {
            trvm.BiasFileHighList = trvm.OpenBiasFileList();

            OnPropertyChanged("BiasFileHighList");

            txtHighBiasFile.Focus();
            txtHighBiasFile.CaretIndex = txtHighBiasFile.Text.Length;
        }

        // ******************************************************************
        private void BrowseHighFiles_Click(object sender, RoutedEventArgs e) {
            trvm.OpenHighFileList();

            txtHighFiles.Focus();
            txtHighFiles.CaretIndex = txtHighFiles.Text.Length;
        }

        // ******************************************************************
        private void BrowseNormalFiles_Click(object sender, RoutedEventArgs e) {
            trvm.OpenNormalFileList();

            txtNormalFiles.Focus();
            txtNormalFiles.CaretIndex = txtNormalFiles.Text.Length;
        }

        // ******************************************************************
        private void BrowseRegionDefinitionFiles_Click(object sender, RoutedEventArgs e) {
            trvm.OpenRegionDefinitionFile();

            txtRegionDefinitionFiles.Focus();
            txtRegionDefinitionFiles.CaretIndex = txtRegionDefinitionFiles.Text.Length;
        }

        // ******************************************************************
        private void LEDOnTimeTextChanged(object sender, TextChangedEventArgs e) {
            // IsInLEDOnTimeTextChanged is true only while the forwarded call runs and is false
            // again afterwards; the units handler below brackets its call the same way.
            trvm.IsInLEDOnTimeTextChanged = true;
            trvm.UpdateLEDOnTimeSlider(LEDOnTimeText.Text);
            trvm.IsInLEDOnTimeTextChanged = false;
        }

        // ******************************************************************
        private void LEDOnTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            trvm.IsInLEDOnTimeTextChanged = true;
            trvm.LEDOnTimeUnits_SelectionChanged(sender, e);
            trvm.IsInLEDOnTimeTextChanged = false;
        }

        // ******************************************************************
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e) {
            if (IsVisible == true) {
                // The delay runs on a separate thread so the UI thread is not blocked, and a new
                // thread is started each time the panel is shown.
                Thread thread = new Thread(new ThreadStart(NotifyVisibilityChanged));
                thread.Start();
            }
        }

        // ******************************************************************
        private void NotifyVisibilityChangeActionProc(Object sender, EventArgs e) {
            // The caret moves run only when this panel's routine is the active one; focus passes
            // through the boxes in order, so txtRegionDefinitionFiles ends up holding keyboard
            // focus.
            if (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_ConstructedGain) {
                txtLowBiasFile.Focus();
                txtLowBiasFile.CaretIndex = txtLowBiasFile.Text.Length;

                txtHighBiasFile.Focus();
                txtHighBiasFile.CaretIndex = txtHighBiasFile.Text.Length;

                txtHighFiles.Focus();
                txtHighFiles.CaretIndex = txtHighFiles.Text.Length;

                txtNormalFiles.Focus();
                txtNormalFiles.CaretIndex = txtNormalFiles.Text.Length;

                txtRegionDefinitionFiles.Focus();
                txtRegionDefinitionFiles.CaretIndex = txtRegionDefinitionFiles.Text.Length;
            }
        }

        // ******************************************************************
        private void NotifyVisibilityChanged() {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            // Gives the panel 200 ms after becoming visible, then switches to the UI thread with
            // Dispatcher.Invoke, because the text boxes may only be touched on the thread that
            // owns them.
            Thread.Sleep(200);
            Dispatcher.Invoke(() => { NotifyVisibilityChangeActionProc(null, null); });
        }

        // ******************************************************************
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
            // Rejects typed text that holds any non-digit: "7" passes, while "7a" or "-" sets
            // Handled and is dropped; empty text matches nothing and is let through.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        // ******************************************************************
        private void slrLEDOnTime_MouseEnter(object sender, MouseEventArgs e) {
            // Slider mouse and value events are passed unchanged to the view model, which handles
            // them.
            trvm.slrLEDOnTime_MouseEnter(sender, e);
        }

        // ******************************************************************
        private void slrLEDOnTime_MouseLeave(object sender, MouseEventArgs e) {
            trvm.slrLEDOnTime_MouseLeave(sender, e);
        }

        // ******************************************************************
        private void slrLEDOnTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            trvm.slrLEDOnTime_ValueChanged(sender, e);
        }
    }
}
