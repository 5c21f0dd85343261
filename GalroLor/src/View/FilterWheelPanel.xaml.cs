/*
 * Panel for the filter wheel, bound through an anonymous DataContext that holds the active camera,
 * the active filter wheel, the camera manager and this view. A change of active camera rebuilds
 * that context, so both the camera and the filter wheel are read again from the manager. The
 * Connect button passes straight to the manager. The Increment button first checks that a filter
 * wheel exists and is connected, and shows a message if not. A preview handler limits the text
 * typed into its numeric box to digits and commas.
 */
using System.Linq;

using System.Windows;
using System.Windows.Input;

using ZalneNia;

using CalteBex.Mvvm;

using DrataNo;

using System.Text.RegularExpressions;

namespace GalroLor.View
{

    /// <summary>
    /// Interaction logic for FilterWheelPanel.xaml
    /// </summary>
    public partial class FilterWheelPanel : ObservableUserControl
    {
        #region Fields

        private ControlPanelViewModel cpvm;

        private readonly FliProCameraManager fliProCameraManager;

        #endregion

        #region Constructors

        public FilterWheelPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            // ActiveCamera and ActiveFilterWheel are read once here. Bindings keep these objects
            // until NotifyNewActiveCameraActionProc builds a new context.
            DataContext = new
            {
                FliProCamera = fliProCameraManager.ActiveCamera,
                FliProFilterWheel = fliProCameraManager.ActiveFilterWheel,
                FliProCameraManager = fliProCameraManager,
                FliProFilterWheelPanelView = this
            };

            Initialize();

            // Removing before adding keeps the handler from being attached twice. The manager's
            // event also holds a reference to this panel.
            fliProCameraManager.NewActiveCameraActionPrimary -= NotifyNewActiveCameraActionProc;
            fliProCameraManager.NewActiveCameraActionPrimary += NotifyNewActiveCameraActionProc;
        }

        #endregion Constructors

        #region Methods


        private void Initialize()
        {
        }

        /// <summary>
        /// Setting DataContext to null detaches every binding before the new object is attached.
        /// The new context picks up whatever ActiveFilterWheel is at that moment, along with the
        /// new camera.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(System.Object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // erase the context
            DataContext = null;
            // reset the context
            DataContext = new
            {
                FliProCamera = fliProCameraManager.ActiveCamera,
                FliProFilterWheel = fliProCameraManager.ActiveFilterWheel,
                FliProCameraManager = fliProCameraManager,
                FliProFilterWheelPanelView = this
            };
        }

        /// <summary>
        /// Only stores the view model; DataContext stays the anonymous binding object.
        /// </summary>
        public void SetDataContext(ControlPanelViewModel vm)
        {
            cpvm = vm;
        }

        // Member constants

        const string TOOL_TIP_SAVE_EXPOSURE_AS = "Check the target file capture formats to save the Low Gain.";
        /// <summary>
        /// Fixed tooltip texts, each returned by one of the read-only properties below for the XAML
        /// bindings.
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

        public Visibility EngineeringModeVisibility
        {
            // Visible only when the manager reports an engineering build; otherwise Collapsed,
            // taking no layout space.
            get { return (fliProCameraManager.EngineeringBuild) ? Visibility.Visible : Visibility.Collapsed; }
        }

        #endregion // public properties

        #region Private Methods

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Connecting is left entirely to the manager; the panel does not check the result
            // here.
            fliProCameraManager.FilterWheelConnect();
        }

        //-------------------------------
        private void IncrementWheel_Click(object sender, RoutedEventArgs e)
        {
            // The null test comes first, and || short-circuits, so IsConnected is never read on a
            // missing wheel. Either case shows the same message.
            if((fliProCameraManager.ActiveFilterWheel == null) || (!fliProCameraManager.ActiveFilterWheel.IsConnected))
            {
                MessageBox.Show("Filter Wheel is not connected.");
            }
            else fliProCameraManager.ActiveFilterWheel.IncrementWheel_Click();
        }


        //-------------------------------
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Anchored with ^ and $, so every character of the typed chunk must be a digit or
            // comma. "1,2" passes, "1a" fails, and an empty chunk fails because + needs at least
            // one character. Only the typed chunk is checked, not the text the box would hold
            // afterwards.
            Regex regex = new Regex("^[0-9\\,]+$"); //regex that matches allowed text
            e.Handled = !regex.IsMatch(e.Text);
        }



        #endregion // private methods
    }
}
