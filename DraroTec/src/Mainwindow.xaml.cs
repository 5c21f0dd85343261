namespace DraroTec
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Interop;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary> 
    public partial class MainWindow : Window
    {
        private const int CONTROL_WIDTH_STANDARD = 370;
        private const int CONTROL_WIDTH_SEPARATED = 700;
        private const double WINDOW_PANEL_WIDTH_LEFT = 0.33;
        private const double WINDOW_PANEL_WIDTH_RIGHT = 0.66;
        private const double WINDOW_PANEL_ROW_HEIGHT= 0.5;

        private DraroTec.ViewModel.MainWindowViewModel mwvm;
        private static MainWindow staticThis;

        private const int WM_DESTROY = 2;
        private const int WM_DEVICECHANGE = 537;

        private enum DBT : int
        {
            DEVICEARRIVAL = 32768,
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// Loads the displayed window
        /// </summary>
        public MainWindow() 
        {
            try
            {
                // Only the name of this process is compared below; any other running process that
                // shares the name also counts toward the limit.
                string pName = Process.GetCurrentProcess().ProcessName;

                //****************************************************************
                // allow only one instance of GalroLor to be open at any time...
                //****************************************************************
                if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                {
                    System.Windows.MessageBox.Show("Application GalroLor already running. Only one instance of this application is allowed");
                    // Shutdown is queued on the dispatcher and does not stop this constructor, so
                    // the return is needed to skip building the view model.
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                this.InitializeComponent();
                this.mwvm = new DraroTec.ViewModel.MainWindowViewModel();

                // this is so those UI element declared in the XML can bind to the ViewModel properties
                this.DataContext = new { viewModel = this.mwvm, view = this };
            }
            catch (Exception ex)
            {
                // Startup errors are shown rather than rethrown, so the window can still open with
                // no view model behind it.
                System.Windows.MessageBox.Show("Error encountered starting application:\n\n" + ex.Message + "\n\n" + (ex.InnerException != null ? ex.InnerException.Message : string.Empty) + "\n\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Called when the browse button next to the output/raw file folder path is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Target Raw File Folder";
                dlg.ShowNewFolderButton = true;
                // The dialog opens at the current folder; if that folder no longer exists, the
                // dialog opens at its default location.
                dlg.SelectedPath = this.mwvm.RawFilePath;

                System.Windows.Forms.DialogResult result = dlg.ShowDialog();

                // found a location for the output/raw files to go...
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // Only OK updates the path; a cancelled dialog keeps the previous folder.
                    this.mwvm.RawFilePath = dlg.SelectedPath;
                }
            }

            this.txtRawFilePath.Focus();
            // The caret is put at the end of the text so the tail of a long path stays in view.
            this.txtRawFilePath.CaretIndex = this.txtRawFilePath.Text.Length;
        }

        /// <summary>
        /// Grab an exposure and save the result in the captures collection...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Grab_Click(object sender, RoutedEventArgs e)
        {
            this.mwvm.GrabClick();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // A hook can only be added once the window handle exists, which is why this waits for
            // OnSourceInitialized rather than running in the constructor.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(WndProc);
                staticThis = this;
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // -------------------------------------------------------
                // Something happened that will require the program to end
                // -------------------------------------------------------
                case WM_DESTROY:
                    HwndSource source = PresentationSource.FromVisual(staticThis) as HwndSource;
                    if (source != null)
                    {
                        // The hook is removed when the window is destroyed so that no more
                        // messages are routed into this handler.
                        source.RemoveHook(this.WndProc);
                    }
                    break;
            }

            // Returning zero with handled left false lets WPF go on processing every message.
            return IntPtr.Zero;
        }
    }
}
