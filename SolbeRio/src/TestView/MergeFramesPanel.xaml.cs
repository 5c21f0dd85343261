/*
 * Code-behind for a panel that picks the high- and low-gain image files used to build a merged
 * image. It shares the TesterRoutinesViewModel singleton with the other test panels and gives
 * bindings both itself and that view model through an anonymous DataContext. The browse buttons
 * leave file selection to the view model, then move focus and the caret to the end of the matching
 * text box. Each time the panel becomes visible, a background thread waits 200 ms and then returns
 * to the UI thread to refocus both file fields, but only when merge frames is the active routine
 * or the active clients routine.
 */
using System.Threading;
using System.Windows;
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{ /// <summary>
  /// Interaction logic for MergeFramesPanel.xaml
  /// </summary>
    public partial class MergeFramesPanel : ObservableUserControl
    {
        private const string TOOL_TIP_HIGH_GAIN_FILE = "The High Gain File to be used in creating the Merged Image.";
        private const string TOOL_TIP_LOW_GAIN_FILE = "The Low Gain File to be used in creating the Merged Image.";
        private TesterRoutinesViewModel trvm;

        
        public MergeFramesPanel()
        {
            InitializeComponent();

            trvm = TesterRoutinesViewModel.Instance;
            // The anonymous object gives bindings two roots: @this for this panel's tool-tip
            // properties and trvm for the shared view model.
            DataContext = new { @this = this, trvm };
            
            // NotifyVisibleChangedProc runs on every visibility change, both showing and hiding,
            // and does nothing unless the panel is now visible.
            IsVisibleChanged +=
                new DependencyPropertyChangedEventHandler(NotifyVisibleChangedProc);
        }


        public string HighGainFileToolTip
        {
            get
            {
                return TOOL_TIP_HIGH_GAIN_FILE;
            }
        }


        public string LowGainFileToolTip
        {
            get
            {
                return TOOL_TIP_LOW_GAIN_FILE;
            }
        }


        private void BrowseHighGainFile_Click(object sender, RoutedEventArgs e)
        {
            trvm.BrowseHighGainFile_Click();
            txtHighGainFile.Focus();                                    // ensure focus
            // The caret goes to the end of the text so that, when the path is longer than the box,
            // its end is what shows.
            txtHighGainFile.CaretIndex = txtHighGainFile.Text.Length;
        }


        private void BrowseLowGainFile_Click(object sender, RoutedEventArgs e)
        {
            trvm.BrowseLowGainFile_Click();
            txtLowGainFile.Focus();                                     // ensure focus
            txtLowGainFile.CaretIndex = txtLowGainFile.Text.Length;
        }


        /// <summary>
        /// Reached only through Dispatcher.Invoke from NotifyVisibilityChanged, so sender and e are
        /// always null here.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(object sender, System.EventArgs e)
        {
            if (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_MergeFrames ||
                trvm.ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_MergeFrames)
            {
                txtLowGainFile.Focus();                                     // ensure low text edit field gets focus
                txtLowGainFile.CaretIndex = txtLowGainFile.Text.Length;

                // The high-gain box is focused last, so it keeps focus, while both boxes still
                // have their caret at the end of the text.
                txtHighGainFile.Focus();                                    // ensure high text edit field gets focus
                txtHighGainFile.CaretIndex = txtHighGainFile.Text.Length;
            }
        }


        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // A separate thread is used so the 200 ms wait in NotifyVisibilityChanged does not
                // block the UI thread.
                Thread mergeFrameThread = new Thread(NotifyVisibilityChanged);
                mergeFrameThread.Start();
            }
        }


        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");

            System.Threading.Thread.Sleep(200);
            
            // WPF controls may only be touched from the thread that owns them, so only the focus
            // work is sent back to the UI thread.
            Dispatcher.Invoke((System.Action)(() =>
            {
                NotifyVisibilityChangeActionProc(null, null);
            }));
        }
    }
}
