/*
 * A WPF control for choosing the folder that streamed frames are written to. It also supplies
 * fixed tooltip text for the save options. It binds to the camera manager singleton through an
 * anonymous DataContext and rebuilds that object each time the manager raises its primary
 * new-active-camera event. Browsing replaces the manager's StreamFilePath. When the control
 * becomes visible, a background thread waits briefly and then, on the UI thread, focuses the path
 * box with the caret at its end.
 */
namespace GalroLor.View
{
    using DrataNo;
    using CalteBex.Mvvm;
    using ZalneNia;
    using System;
    using System.Windows;
    using System.Windows.Forms;

    public partial class StreamPanel : ObservableUserControl
    {
        /// <summary>
        /// Stored by SetDataContext; none of the members shown here read it.
        /// </summary>
        private ControlPanelViewModel cpvm;
        /// <summary>
        /// Cached reference to FliProCameraManager.Instance; the DataContext and Browse_Click both
        /// read and write the stream path through it.
        /// </summary>
        private FliProCameraManager fliProCameraManager;

        /// <summary>
        /// Each constant is returned unchanged by a read-only property below, so XAML can bind
        /// tooltip text through the Panel member of the DataContext.
        /// </summary>
        private const string TOOL_TIP_SAVE_EXPOSURE_AS = "Check the target file capture formats to save the Low Gain.";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_BIN_FILE = "Use the given path to save the captured frames into files in BIN format.\n(These files include the GalroLor Metadata from the image and processed pixel data)";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_FIT_FILE = "Use the given path to save the captured frames into files in FIT format.";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_JPEG_FILE = "Use the given path to save the captured frames into files in JPEG format.";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_PNG_FILE = "Use the given path to save the captured frames into files in PNG format.";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_RAW_FILE = "Use the given path to save the captured frames into files in RAW format.\n(There will be no header data included)";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_RCD_FILE = "Use the given path to save the captured frames into files in RCD format (Raw Camera Data).\n(These files include the GalroLor Metadata from the image and raw pixel data)\n(The RCDData file is the data exactly as it comes from the board).";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_TIFF_FILE = "Use the given path to save the captured frames into files in TIFF format.";
        private const string TOOL_TIP_SAVE_METADATA_TO_FILE = "Use the given path to save the metadata into a txt file.";
        private const string TOOL_TIP_SAVE_SECTORS_AS_FILES = "Use the given path to save each image Sector as it's own file in each of the selected formats (except RCD).";
        private const string TOOL_TIP_USE_HIGH_GAIN_IMAGE = "Use the given path to save a separate High Gain file in each of the selected formats (except RCD).";
        private const string TOOL_TIP_USE_LOW_GAIN_IMAGE = "Use the given path to save a separate Low Gain file in each of the selected formats (except RCD).";
        private const string TOOL_TIP_USE_MERGED_IMAGE = "Use the given path to save a separate Merged Image file in each of the selected formats (except RCD).";

        public StreamPanel()
        {
            // Must run first so that named elements such as txtStreamFilePath exist before any
            // handler touches them.
            this.InitializeComponent();

            this.fliProCameraManager = FliProCameraManager.Instance;

            // The DataContext is an anonymous object, so its ActiveCamera is fixed when it is
            // built. It must be rebuilt whenever the manager switches cameras. The XAML binds
            // CameraManager.StreamFilePath and the Panel.* tooltip properties through it.
            this.DataContext = new
            {
                ActiveCamera = this.fliProCameraManager.ActiveCamera,
                CameraManager = this.fliProCameraManager,
                Panel = this
            };

            this.Initialize();

            // Removing before adding means this instance's handler is never registered twice on
            // the manager.
            this.fliProCameraManager.NewActiveCameraActionPrimary -= this.NotifyNewActiveCameraActionProc;
            this.fliProCameraManager.NewActiveCameraActionPrimary += this.NotifyNewActiveCameraActionProc;

            // Only the change to visible acts; hiding the control does nothing in the handler.
            this.IsVisibleChanged += this.NotifyVisibleChangedProc;
        }

        private void Initialize()
        {
        }

        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Clears the old context so bindings let go of the previous camera before the new
            // object, holding the current ActiveCamera, is attached.
            this.DataContext = null;

            this.DataContext = new
            {
                ActiveCamera = this.fliProCameraManager.ActiveCamera,
                CameraManager = this.fliProCameraManager,
                Panel = this
            };
        }

        public void SetDataContext(ControlPanelViewModel vm)
        {
            // Only stores the view model; bindings keep using the anonymous DataContext object.
            this.cpvm = vm;
        }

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

        /// <summary>
        /// Returns the Low Gain tooltip text; bindings must use this exact property name.
        /// </summary>
        public string UseLowGainImageChecked
        {
            get { return TOOL_TIP_USE_LOW_GAIN_IMAGE; }
        }

        public string UseMergedImageToolTip
        {
            get { return TOOL_TIP_USE_MERGED_IMAGE; }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The using block disposes the WinForms dialog once it closes.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Stream File Folder";
                dialog.ShowNewFolderButton = true;
                // Opens the dialog at the current stream path so the user starts from the existing
                // folder.
                dialog.SelectedPath = this.fliProCameraManager.StreamFilePath;
                DialogResult result = dialog.ShowDialog();
                // Cancelling or closing the dialog leaves StreamFilePath unchanged.
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    this.fliProCameraManager.StreamFilePath = dialog.SelectedPath;
                }
            }
            // Focus and caret placement run whether or not the path changed. For example, a
            // 40-character path gives CaretIndex 40, so the end of a long path is shown.
            this.txtStreamFilePath.Focus();
            this.txtStreamFilePath.CaretIndex = this.txtStreamFilePath.Text.Length;
        }

        /// <summary>
        /// Called with null arguments from NotifyVisibilityChanged, so it must not use sender or e.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            this.txtStreamFilePath.Focus();
            this.txtStreamFilePath.CaretIndex = this.txtStreamFilePath.Text.Length;
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // A new thread per show keeps the wait below off the UI thread.
                System.Threading.Thread thread = new System.Threading.Thread(this.NotifyVisibilityChanged);
                thread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            // Waits 200 ms, then uses Dispatcher.Invoke because WPF elements such as
            // txtStreamFilePath may only be touched on the thread that owns them.
            System.Threading.Thread.Sleep(200);
            this.Dispatcher.Invoke(new Action(() => { this.NotifyVisibilityChangeActionProc(null, null); }));
        }
    }
}
