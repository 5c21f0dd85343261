/*
 * Panel where the user picks the output folder, the file name and the file formats for saved
 * frames. Its bindings go through an anonymous DataContext holding the active camera, the camera
 * manager and this view. That context is rebuilt whenever the manager reports a new active camera.
 * The folder browser writes RawFilePath, and the file name dialog writes RawFileName. Each time
 * the panel becomes visible, a worker thread waits 200 ms and then asks the UI thread to focus the
 * path box and put the caret at its end.
 */
using System.Linq;

using System.Windows;

using ZalneNia;

using CalteBex.Mvvm;

using DrataNo;

using System.Threading;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for FilePanel.xaml
    /// </summary>
    public partial class FilePanel : ObservableUserControl
    {
        #region Fields

        private ControlPanelViewModel cpvm;

        private readonly FliProCameraManager fliProCameraManager;

        #endregion

        #region Constructors

        public FilePanel()
        {
            // Runs first so the named controls, such as txtRawFilePath, exist before bindings and
            // handlers use them.
            InitializeComponent();

            // The same object that supplies the active camera, raises the camera change event and
            // holds RawFilePath and RawFileName.
            fliProCameraManager = FliProCameraManager.Instance;

            // Binding paths in the XAML start with these member names. FliProCamera is
            // captured once here, so it goes stale when the active camera changes;
            // NotifyNewActiveCameraActionProc rebuilds the context for that reason.
            DataContext = new
            {
                FliProCamera = fliProCameraManager.ActiveCamera,
                FliProCameraManager = fliProCameraManager,
                FilePanelView = this
            };

            Initialize();


            // Removing before adding means this handler is attached at most once. The subscription
            // also lets the manager keep a reference to this panel.
            fliProCameraManager.NewActiveCameraActionPrimary -= NotifyNewActiveCameraActionProc;
            fliProCameraManager.NewActiveCameraActionPrimary += NotifyNewActiveCameraActionProc;

            // IsVisibleChanged fires both when the panel is shown and when it is hidden; the
            // handler acts only when IsVisible is true.
            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        #endregion Constructors

        #region Methods

        private void Initialize()
        {
        }

        /// <summary>
        /// Rebuilds the context so that FliProCamera points at the new ActiveCamera. The
        /// context is set to null first so that every binding detaches before the new object is
        /// attached.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(System.Object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // erase the context
            DataContext = null;
            // reset the context
            DataContext = new
            {
                FliProCamera = fliProCameraManager.ActiveCamera,
                FliProCameraManager = fliProCameraManager,
                FilePanelView = this
            };
        }

        /// <summary>
        /// Only stores the view model; the bindings' DataContext is not changed by this method.
        /// </summary>
        public void SetDataContext(ControlPanelViewModel vm)
        {
            cpvm = vm;
        }

        // Member constants

        const string TOOL_TIP_SAVE_EXPOSURE_AS = "Check the target file capture formats to save the Low Gain.";
        /// <summary>
        /// Fixed tooltip texts for the format and image-variant options, returned by the read-only
        /// properties below for the XAML to bind to.
        /// </summary>
        const string TOOL_TIP_SAVE_EXPOSURE_TO_BIN_FILE = "Use the given path to save the captured frames into files in BIN format.\n(These files include the GalroLor Metadata from the image and processed pixel data)";
        const string TOOL_TIP_SAVE_EXPOSURE_TO_FIT_FILE = "Use the given path to save the captured frames into files in FIT format.";
        const string TOOL_TIP_SAVE_EXPOSURE_TO_JPEG_FILE = "Use the given path to save the captured frames into files in JPEG format.";
        const string TOOL_TIP_SAVE_EXPOSURE_TO_PNG_FILE = "Use the given path to save the captured frames into files in PNG format.";
        const string TOOL_TIP_SAVE_EXPOSURE_TO_RAW_FILE = "Use the given path to save the captured frames into files in RAW format.\n(There will be no header data included)";
        const string TOOL_TIP_SAVE_EXPOSURE_TO_RCD_FILE = "Use the given path to save the captured frames into files in RCD format (Raw Camera Data).\n(These files include the GalroLor Metadata from the image and raw pixel data)\n(The RCDData file is the data exactly as it comes from the board).";
        const string TOOL_TIP_SAVE_EXPOSURE_TO_TIFF_FILE = "Use the given path to save the captured frames into files in TIFF format.";
        const string TOOL_TIP_SAVE_METADATA_TO_FILE = "Use the given path to save the metadata into a txt file.";
        const string TOOL_TIP_SAVE_SECTORS_AS_FILES = "Use the given path to save each image Sector as it's own file in each of the selected formats (except RCD).";
        const string TOOL_TIP_USE_HIGH_GAIN_IMAGE = "Use the given path to save a separate High Gain file in each of the selected formats (except RCD).";
        const string TOOL_TIP_USE_LOW_GAIN_IMAGE = "Use the given path to save a separate Low Gain file in each of the selected formats (except RCD).";
        const string TOOL_TIP_USE_MERGED_IMAGE = "Use the given path to save a separate Merged Image file in each of the selected formats (except RCD).";

        #endregion methods

        // Member Properties

        #region Properties

        public string SaveExposureAsToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_AS; }
        }

        public string SaveExposureToBINFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_BIN_FILE; }
        }

        public string SaveExposureToFITFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_FIT_FILE; }
        }

        public string SaveExposureToJPEGFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_JPEG_FILE; }
        }

        public string SaveExposureToPNGFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_PNG_FILE; }
        }

        public string SaveExposureToRAWFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_RAW_FILE; }
        }

        public string SaveExposureToRCDFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_RCD_FILE; }
        }

        public string SaveExposureToTIFFFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_TIFF_FILE; }
        }

        public string SaveMetaDataToFileToolTip
        {
            get { return TOOL_TIP_SAVE_METADATA_TO_FILE; }
        }

        public string SaveSectorsAsFilesToolTip
        {
            get { return TOOL_TIP_SAVE_SECTORS_AS_FILES; }
        }

        public string UseHighGainImageToolTip
        {
            get { return TOOL_TIP_USE_HIGH_GAIN_IMAGE; }
        }

        public string UseLowGainImageChecked
        {
            get { return TOOL_TIP_USE_LOW_GAIN_IMAGE; }
        }

        public string UseMergedImageToolTip
        {
            get { return TOOL_TIP_USE_MERGED_IMAGE; }
        }

        /// <summary>
        /// Collapsed, unlike Hidden, also removes the element from layout. Engineering-only
        /// controls therefore take no space in normal builds.
        /// </summary>
        public Visibility EngineeringModeVisibility
        {
            get { return (fliProCameraManager.EngineeringBuild) ? Visibility.Visible : Visibility.Collapsed; }
        }

        #endregion // public properties

        #region Private Methods

        //-------------------------------
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The using block disposes the WinForms dialog after it closes. SelectedPath is set
            // first so the dialog opens at the current folder.
            using (System.Windows.Forms.FolderBrowserDialog folderBrowserDlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderBrowserDlg.Description = "Target Raw File Folder";
                folderBrowserDlg.ShowNewFolderButton = true;
                folderBrowserDlg.SelectedPath = fliProCameraManager.RawFilePath;
                System.Windows.Forms.DialogResult result = folderBrowserDlg.ShowDialog();
                // Any result other than OK, such as Cancel, leaves RawFilePath as it was.
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    fliProCameraManager.RawFilePath = folderBrowserDlg.SelectedPath;
                }
            }

            // Runs whether or not a folder was picked, returning focus to the path box with the
            // caret after its last character.
            txtRawFilePath.Focus();
            txtRawFilePath.CaretIndex = txtRawFilePath.Text.Length;
        }

        //-------------------------------
        private void FileNameSetup_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the dialog closes. Its return value is not checked, so
            // RawFileName is set from GetFileName however the dialog was closed.
            FileNameSetupDialog dialog = new FileNameSetupDialog();
            dialog.ShowDialog();
            fliProCameraManager.RawFileName = dialog.GetFileName();
        }

        /// <summary>
        /// Ignores both arguments, which is why NotifyVisibilityChanged can pass null for each.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(System.Object sender, System.EventArgs e)
        {
            txtRawFilePath.Focus();
            txtRawFilePath.CaretIndex = txtRawFilePath.Text.Length;
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // The wait runs on a new thread so the UI thread stays free during the 200 ms
                // delay. A new Thread is a foreground thread by default.
                Thread myThread = new Thread(NotifyVisibilityChanged);
                myThread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            // The focus change happens 200 ms after the panel reports it is visible, not at once.
            Thread.Sleep(200);
            // WPF controls may be touched only on their owning thread. Invoke runs the focus code
            // there and blocks this worker until it finishes.
            Dispatcher.Invoke(() =>
            {
                NotifyVisibilityChangeActionProc(null, null);
            });
        }

        #endregion private methods
    }
}
