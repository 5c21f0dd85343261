/*
 * Hosts the main camera control panel, wires its child panels to one shared ControlPanelViewModel
 * and can add tester panels from an add-in assembly. The constructor first binds to the manager's
 * active camera and subscribes to active-camera changes. When SolbeRio.dll sits beside the
 * executing assembly, it also builds one or two expanders from the types that
 * DalnoVel.TestRoutinesClass reports. SetDataContext must run before FrameDefinitionInProgress and
 * SetThumbnailCaptureDataContext, because it fills cpvm and gpvm, which those methods dereference.
 * After that, each active-camera change rebuilds the DataContext around the view model rather than
 * the camera.
 */
using DrataNo;
using CalteBex;
using CalteBex.Mvvm;
using GalroLor.ViewModel;
using ZalneNia;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for ControlPanel.xaml
    /// </summary>
    public partial class ControlPanel : ObservableUserControl
    {
        /// <summary>
        /// Process-wide manager taken from FliProCameraManager.Instance; StreamVisible and the
        /// active-camera handler read its ActiveCamera.
        /// </summary>
        private FliProCameraManager    fliProCameraManager;
        /// <summary>
        /// Null until SetDataContext runs; the active-camera handler tests it to pick which
        /// DataContext shape to build.
        /// </summary>
        private ControlPanelViewModel  cpvm;
        /// <summary>
        /// Fetched from cpvm in SetDataContext; FrameDefinitionInProgress throws
        /// NullReferenceException if called before that.
        /// </summary>
        private GrabPanelViewModel     gpvm;
        private ToolSettingsPanelViewModel   tspvm;

        /// <summary>
        /// Each stays null unless its DLL check passes and its panel type is found; the engineering
        /// one is passed to TabListAdd in SetDataContext even when still null.
        /// </summary>
        private Expander TesterRoutinesClientsExpander, TesterRoutinesExpander;

        /// <summary>
        /// Null unless SolbeRio.dll is present. The click handler tests it before loading extra
        /// routines.
        /// </summary>
        DalnoVel.TestRoutinesClass testRoutinesClass;


        public ControlPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            // The anonymous object carries the camera and the control itself, so bindings can
            // reach both the camera settings and the tool-tip and StreamVisible properties
            // declared here; SetDataContext replaces it wholesale.
            DataContext = new { Camera = fliProCameraManager.ActiveCamera, This = this };
            // StreamVisible is computed from the active camera and has no setter, so each
            // DataContext swap has to announce it by hand.
            OnPropertyChanged("StreamVisible");

            // This is to allow the switching between camera attributes and windows during runcycles
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;

            // Add the Tester panel and the Engineering Tester panel
            try
            {
                // Add-in DLLs are looked up beside the running assembly, not in the current
                // directory. Any exception in this block, such as a failing GetTypeList or panel
                // constructor, is swallowed; an expander added before the failure stays in the
                // grid.
                string GalroLorFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Add the Client Control Panel
                if (File.Exists(GalroLorFolder + "\\SolbeRio.dll"))
                {
                    // Add expander for client
                    TesterRoutinesClientsExpander = new Expander();
                    TesterRoutinesClientsExpander.Header = "Tester Routines";
                    TesterRoutinesClientsExpander.Background = Brushes.LightBlue;
                    TesterRoutinesClientsExpander.BorderBrush = Brushes.Black;
                    TesterRoutinesClientsExpander.BorderThickness = new Thickness(1);
                    TesterRoutinesClientsExpander.Margin = new Thickness(5, 5, 5, 5);
                    // Row 6 of MainGrid takes the client expander; row 7 below takes the
                    // engineering one.
                    Grid.SetRow(TesterRoutinesClientsExpander, 6);

                    StackPanel stackPanel = new StackPanel();
                    stackPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                    stackPanel.VerticalAlignment = VerticalAlignment.Stretch;
                    ObservableUserControl oUserControl1 = null;

                    // Assigned before the panel lookup, so the click handler can still call
                    // AddExtraRoutines when no client panel type is found and the constructor
                    // returns early.
                    testRoutinesClass = DalnoVel.TestRoutinesClass.Instance;
                    Type[] types = testRoutinesClass.GetTypeList();

                    // Now examine the declared types
                    foreach (Type type in types)
                    {
                        // Matching is by simple type name only; the first type with that name
                        // wins, whatever its namespace.
                        if (type.Name.Equals("TesterRoutinesClientsPanel"))
                        {
                            // Activator needs a public parameterless constructor; the as-cast
                            // leaves the variable null when the created object is not an
                            // ObservableUserControl.
                            oUserControl1 = Activator.CreateInstance(type) as ObservableUserControl;
                            break;
                        }
                    }

                    // With no usable client panel the constructor returns here, so neither
                    // expander is added and the engineering branch never runs.
                    if (oUserControl1 != null)
                    {
                        // Setting NameProperty gives the hosted panel a fixed element name,
                        // whatever its own type is called.
                        oUserControl1.SetValue(NameProperty, "TesterRoutinesPanelClientsUserControl");
                        stackPanel.Children.Add(oUserControl1);
                    }
                    else
                        return;

                    TesterRoutinesClientsExpander.Content = stackPanel;
                    // The expander joins MainGrid only after its content is in place, so a failed
                    // lookup above leaves the grid unchanged.
                    this.MainGrid.Children.Add(TesterRoutinesClientsExpander);

                    // Add the Engineering Control Panel
                    if (File.Exists(GalroLorFolder + "\\libflieng.dll"))
                    {
                        // Add expander for Engineering
                        TesterRoutinesExpander = new Expander();
                        // Built only when libflieng.dll is present as well; without it the client
                        // expander shows alone.
                        TesterRoutinesExpander.Header = "Tester Routines - Engineering";
                        TesterRoutinesExpander.Background = Brushes.LightBlue;
                        TesterRoutinesExpander.BorderBrush = Brushes.Black;
                        TesterRoutinesExpander.BorderThickness = new Thickness(1);
                        TesterRoutinesExpander.Margin = new Thickness(5, 5, 5, 5);
                        Grid.SetRow(TesterRoutinesExpander, 7);

                        stackPanel = new StackPanel();
                        stackPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                        stackPanel.VerticalAlignment = VerticalAlignment.Stretch;

                        // Now examine the declared types
                        foreach (Type type in types)
                        {
                            if (type.Name.Equals("TesterRoutinesPanel"))
                            {
                                oUserControl1 = Activator.CreateInstance(type) as ObservableUserControl;
                                break;
                            }
                        }

                        if (oUserControl1 != null)
                        {
                            oUserControl1.SetValue(NameProperty, "TesterRoutinesPanelUserControl");
                            stackPanel.Children.Add(oUserControl1);
                        }
                        else
                            return;

                        TesterRoutinesExpander.Content = stackPanel;
                        this.MainGrid.Children.Add(TesterRoutinesExpander);
                    }
                }
            }
            catch { }
        }

#region Tab ToolTip
        /// <summary>
        /// Each tool-tip property returns its const, so bindings through the This member can reach
        /// the text; const fields are static and cannot be bound as instance properties.
        /// </summary>
        public const string TOOL_TIP_CAMERA_TAB = 
            "Defines the camera settings that will be used to capture the image.";
        public string CameraTabToolTip
        {
            get
            {
                return TOOL_TIP_CAMERA_TAB;
            }
        }

        public const string TOOL_TIP_DATA_ANALYSIS_TAB = 
            "Defines the analytical methods to be applied to the current frame.";
        public string DataAnalysisTabToolTip
        {
            get
            {
                return TOOL_TIP_DATA_ANALYSIS_TAB;
            }
        }

        public const string TOOL_TIP_EXPOSURE_TAB = 
            "Defines the exposure parameters that will be used to capture the image.";
        public string ExposureTabToolTip
        {
            get
            {
                return TOOL_TIP_EXPOSURE_TAB;
            }
        }

        public const string TOOL_TIP_FILE_TAB =
            "Defines the file capture settings.";
        public string FileTabToolTip
        {
            get
            {
                return TOOL_TIP_FILE_TAB;
            }
        }

        public const string TOOL_TIP_FILTER_WHEEL_TAB =
            "Defines the settings the control how the Filter Wheel operates during exposures.";
        public string FilterWheelTabToolTip
        {
            get
            {
                return TOOL_TIP_FILTER_WHEEL_TAB;
            }
        }

        public const string TOOL_TIP_FRAME_TAB = 
            "Defines the frame settings that will be used to capture the image.";
        public string FrameTabToolTip
        {
            get
            {
                return TOOL_TIP_FRAME_TAB;
            }
        }

        public const string TOOL_TIP_HISTOGRAM_SETTINGS_TAB =
            "Defines the settings that will be used to calculate the histogram.";
        public string HistogramSettingsTabToolTip
        {
            get
            {
                return TOOL_TIP_HISTOGRAM_SETTINGS_TAB;
            }
        }

        /// <summary>
        /// The embedded newline splits the merge tool tip over two lines.
        /// </summary>
        public const string TOOL_TIP_MERGE_TAB = 
            "Defines the parameters that will be used to merge the Low Gain and\n High Gain Images into the High Dynamic Range Image.";
        public string MergeTabToolTip
        {
            get
            {
                return TOOL_TIP_MERGE_TAB;
            }
        }

        public const string TOOL_TIP_POST_PROCESSING_TAB = 
            "Defines the parameters that will be used to Post Process the Image.";
        public string PostProcessingTabToolTip
        {
            get
            {
                return TOOL_TIP_POST_PROCESSING_TAB;
            }
        }

        public const string TOOL_TIP_SENSOR_TAB = 
            "Defines the sensor settings that will be used to capture the image.";
        public string SensorTabToolTip
        {
            get
            {
                return TOOL_TIP_SENSOR_TAB;
            }
        }

        public const string TOOL_TIP_STREAM_TAB = 
                "Defines the location where the images will be stored during Streaming.";
        public string StreamTabToolTip
        {
            get
            {
                return TOOL_TIP_STREAM_TAB;
            }
        }

        public const string TOOL_TIP_SLIDE_SHOW_TAB = 
            "Controls which frame will be displayed from the list of frames in memory.";
        public string SlideShowTabToolTip 
        {
            get
            {
                return TOOL_TIP_SLIDE_SHOW_TAB;
            }
        }

        public const string TOOL_TIP_TRACKING_TAB = 
            "Defines the tracking settings that will be used to capture the tracking frame.";
        public string TrackingTabToolTip 
        {
            get
            {
                return TOOL_TIP_TRACKING_TAB;
            }
        }

        public const string TOOL_TIP_TRIGGER_TAB = 
            "Defines the trigger settings that will be used once a capture is started.";
        public string TriggerTabToolTip 
        {
            get
            {
                return TOOL_TIP_TRIGGER_TAB;
            }
        }
        #endregion

        public bool StreamVisible
        {
            get
            {
                // Returns false while the manager is null; otherwise it reads the current active
                // camera's flag fresh on each get.
                return fliProCameraManager != null && fliProCameraManager.ActiveCamera.StreamVisible;
            }
        }

        #region Methods
        public void SetDataContext(ControlPanelViewModel vm)
        {
            cpvm = vm;
            // Replaces the camera-based context; from here on, bindings see the view model as Vm.
            this.DataContext = new { Vm = cpvm, This = this };

            // Stored for FrameDefinitionInProgress, the only reader of gpvm in this class.
            gpvm = cpvm.GetGrabPanelViewModel();

            // Common (Row 0)
            CameraControlPanelUserControl.SetDataContext(cpvm);
            MergePanelUserControl.SetDataContext(cpvm);
            HistogramSettingsUserControl.SetDataContext(cpvm);
            SlideShowPanelUserControl.SetControlPanelDataContext(cpvm);

            // Careful with these next calls that must occur after the "GetGrabPanelViewModel()" call for "gpvm"
            GrabPanelUserControl.SetDataContext(cpvm);
            TriggerPanelUserControl.SetDataContext(cpvm);
            DataAnalysisPanelUserControl.SetDataContext(cpvm);
            ImageDisplayPanelUserControl.SetDataContext(cpvm);
            FilePanelUserControl.SetDataContext(cpvm);

            // For saving and restoring active tab with Toolbox changes
            cpvm.TabListAdd( 0, null,          GrabControlExpander);

            // Indices 1 to 10 map the imaging tabs to their shared expander. Across all these
            // calls, each index from 0 to 18 is registered exactly once; 11, 17 and 18 are added
            // further down.
            cpvm.TabListAdd( 1, ExposureTab,   ImagingParametersExpander);
            cpvm.TabListAdd( 2, FrameTab,      ImagingParametersExpander);
            cpvm.TabListAdd( 3, SensorTab,     ImagingParametersExpander);
            cpvm.TabListAdd( 4, FilterWheelTab,ImagingParametersExpander);
            cpvm.TabListAdd( 5, TriggerTab,    ImagingParametersExpander);
            cpvm.TabListAdd( 6, CameraTab,     ImagingParametersExpander);
            cpvm.TabListAdd( 7, MergeTab,      ImagingParametersExpander);
            cpvm.TabListAdd( 8, FileTab,       ImagingParametersExpander);
            cpvm.TabListAdd( 9, PostProcessingTab,ImagingParametersExpander);
            cpvm.TabListAdd(10, StreamTab,  ImagingParametersExpander);

            // Indices 12 to 16 belong to the image analysis expander; 11 falls between the two
            // groups but is registered below, because its expander has no tab.
            cpvm.TabListAdd(12, DataAnalysisTab, ImageAnalysisExpander);
            cpvm.TabListAdd(13, HistogramSettingsTab, ImageAnalysisExpander);
            cpvm.TabListAdd(14, SlideShowTab, ImageAnalysisExpander);
            cpvm.TabListAdd(15, ThumbnailCaptureTab, ImageAnalysisExpander);
            cpvm.TabListAdd(16, VideoCaptureTab, ImageAnalysisExpander);

            // Aspects that are not tabbed
            cpvm.TabListAdd(11, null, ImageDisplayControlExpander);
            // A null tab marks an expander with no tab to restore. TesterRoutinesExpander on the
            // next call is null whenever the constructor did not build the engineering panel.
            cpvm.TabListAdd(17, null, ToolSettingsExpander); ;
            cpvm.TabListAdd(18, null, TesterRoutinesExpander); ;
        }

        public void FrameDefinitionInProgress(bool active)
        {
            // Forwards the flag to the grab panel view model and relies on SetDataContext having
            // set gpvm.
            gpvm.FrameDefinitionInProgress = active;
        }

        public void SetThumbnailCaptureDataContext(ThumbnailCapturePanelViewModel vm)
        {
            // Also records the view model on cpvm, so SetDataContext must already have run or this
            // throws NullReferenceException.
            cpvm.tcpvm = vm;
            ThumbnailCapturePanelUserControl.SetDataContext(vm);
        }

        public void SetToolSettingsDataContext(ToolSettingsPanelViewModel vm)
        {
            tspvm = vm;
            ToolSettingsUserControl.SetDataContext(tspvm);
        }

        public void SetVideoCaptureDataContext(VideoCapturePanelViewModel vm)
        {
            VideoCapturePanelUserControl.SetDataContext(vm);
        }
        #endregion

        // Lazy loading - see RATS120-1338
        private void ControlPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Runs on every left button press that reaches this handler, so AddExtraRoutines is
            // called each time while testRoutinesClass is set; it stays null when SolbeRio.dll was
            // absent.
            if (testRoutinesClass != null)
                testRoutinesClass.AddExtraRoutines();
        }

        #region Event Handles
        /// <summary>
        /// Clearing to null first forces every binding to re-evaluate, even when the new anonymous
        /// object has the same shape. Once SetDataContext has run, its Vm context is rebuilt.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            DataContext = null;
            // The cast to object lets the conditional choose between two unrelated anonymous
            // types.
            DataContext = cpvm == null ? (object)new { Camera = fliProCameraManager.ActiveCamera, This = this } : new { Vm = cpvm, This = this };
            // Announced again because the new active camera may report a different StreamVisible
            // value.
            OnPropertyChanged("StreamVisible");
        }
#endregion
    }
}
