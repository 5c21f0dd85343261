/*
 * Builds a separated layout of the control panel, binding its child panels to one
 * ControlPanelViewModel and optionally adding a tester block loaded from SolbeRio.dll. The
 * constructor binds to the active camera and then starts a worker thread. That thread loads the
 * add-in assembly off the UI thread and hands the control building back through the Dispatcher.
 * SetDataContext swaps in the view model and must run before FrameDefinitionInProgress, which uses
 * the grab panel view model that SetDataContext fetches.
 */
using DrataNo;
using CalteBex.Mvvm;
using GalroLor.ViewModel;
using ZalneNia;
using System;
using System.IO;

using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for ControlPanelSeparated.xaml
    /// </summary>
    public partial class ControlPanelSeparated : ObservableUserControl
    {
        /// <summary>
        /// Taken from FliProCameraManager.Instance; read by StreamVisible and by the initial
        /// DataContext.
        /// </summary>
        private FliProCameraManager    fliProCameraManager;
        private ControlPanelViewModel  cpvm;
        /// <summary>
        /// Null until SetDataContext runs; FrameDefinitionInProgress throws NullReferenceException
        /// before then.
        /// </summary>
        private GrabPanelViewModel     gpvm;
        private ToolSettingsPanelViewModel   tspvm;

        public ControlPanelSeparated()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            // Until SetDataContext runs, bindings see the camera and this control; no handler in
            // this class rebuilds this context when the active camera changes.
            DataContext = new { Camera = fliProCameraManager.ActiveCamera, This = this };
            OnPropertyChanged("StreamVisible");

            // A Thread created this way is a foreground thread by default, so it keeps the process
            // alive until the load ends; the constructor returns without waiting for it.
            Thread testRoutinesThread = new Thread(AddTestRoutines);
            testRoutinesThread.Start();
        }

        /// <summary>
        /// Runs on a worker thread. The panel is added only when both SolbeRio.dll and
        /// libflieng.dll sit beside the executing assembly. Any exception, including a failed type
        /// load, is swallowed, so the control panel then shows without the tester panel.
        /// </summary>
        void AddTestRoutines()
        {
            try
            {
                FliProCameraManager.NameThread("AddTestRoutines");
                string GalroLorFolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (File.Exists(GalroLorFolder + "\\SolbeRio.dll") &&
                    File.Exists(GalroLorFolder + "\\libflieng.dll"))
                {
                    // Load Tester4's assembly
                    Assembly SolbeRioDll = Assembly.LoadFile(GalroLorFolder + "\\SolbeRio.dll");

                    // LoadFile loads the assembly from this exact path. GetTypes throws
                    // ReflectionTypeLoadException if any type cannot be loaded, and the catch
                    // below swallows it.
                    Type[] types = SolbeRioDll.GetTypes();

                    // Controls must be created and added on the UI thread
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // Border
                        Border border = new Border();
                        // Dispatcher.Invoke blocks the worker until this lambda finishes on the UI
                        // thread; an exception thrown inside it is rethrown on the worker and
                        // swallowed by the same catch.
                        border.BorderBrush = Brushes.Black;
                        border.BorderThickness = new Thickness(1);
                        // Row 8, column 0 of MainGrid holds the whole tester block.
                        Grid.SetRow(border, 8);
                        Grid.SetColumn(border, 0);
                        Grid testGrid = new Grid();

                        // Row 0 holds the title band, row 1 the tester panel.
                        RowDefinition rowDefinition = new RowDefinition();
                        rowDefinition.Height = GridLength.Auto;
                        testGrid.RowDefinitions.Add(rowDefinition);
                        testGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

                        // Rectangle (Draw Shape)
                        Rectangle testRect1 = new Rectangle();
                        testRect1.Fill = Brushes.LightBlue;
                        Grid.SetRow(testRect1, 0);
                        // Added before the text, so the text renders over the filled rectangle in
                        // their shared row 0.
                        testGrid.Children.Add(testRect1);

                        // Text area
                        TextBlock textblock = new TextBlock();
                        textblock.Margin = new Thickness(5);
                        textblock.HorizontalAlignment = HorizontalAlignment.Center;
                        textblock.Text = "Tester Routines Control";
                        Grid.SetRow(textblock, 0);
                        testGrid.Children.Add(textblock);

                        StackPanel stackPanel = new StackPanel();
                        stackPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                        stackPanel.VerticalAlignment = VerticalAlignment.Stretch;
                        Grid.SetRow(stackPanel, 1);

                        ObservableUserControl testerRoutinesPanel = null;

                        // Now examine the declared types
                        foreach (Type type in types)
                        {
                            // The first type named TesterRoutinesPanel is used regardless of
                            // namespace; Activator needs a public parameterless constructor on it.
                            if (type.Name.Equals("TesterRoutinesPanel"))
                            {
                                testerRoutinesPanel = Activator.CreateInstance(type) as ObservableUserControl;
                                break;
                            }
                        }

                        // Without a usable panel, return leaves only the lambda: the border is
                        // never added, and the worker thread ends normally.
                        if (testerRoutinesPanel != null)
                        {
                            testerRoutinesPanel.SetValue(NameProperty, "TesterRoutinesPanelUserControl");
                            stackPanel.Children.Add(testerRoutinesPanel);
                        }
                        else
                            return;

                        testGrid.Children.Add(stackPanel);

                        border.Child = testGrid;
                        // The border is attached last, so the grid changes only once the panel
                        // exists.
                        MainGrid.Children.Add(border);
                    }));
                }
            }
            catch { }
        }

#region Tab ToolTip
        /// <summary>
        /// Tool-tip texts are returned as literals, and only six tabs have one in this layout.
        /// </summary>
        public string CameraTabToolTip
        {
            get
            {
                return "Defines the camera settings that will be used to capture the image.";
            }
        }

        public string ExposureTabToolTip
        {
            get
            {
                return "Defines the exposure parameters that will be used to capture the image.";
            }
        }

        public string FrameTabToolTip
        {
            get
            {
                return "Defines the frame settings that will be used to capture the image.";
            }
        }

        public string MergeTabToolTip
        {
            get
            {
                return "Defines the parameters that will be used to merge the Low Gain and\n High Gain Images into the High Dynamic Range Image.";
            }
        }

        public string SensorTabToolTip
        {
            get
            {
                return "Defines the sensor settings that will be used to capture the image.";
            }
        }

        public string TrackingTabToolTip
        {
            get
            {
                return "Defines the tracking settings that will be used to capture the tracking frame.";
            }
        }
        #endregion

        public bool StreamVisible
        {
            get
            {
                // False while the manager is null; otherwise read from the active camera on each
                // get.
                return fliProCameraManager != null && fliProCameraManager.ActiveCamera.StreamVisible;
            }
        }

        #region Methods
        public void SetDataContext(ControlPanelViewModel vm)
        {
            cpvm = vm;
            this.DataContext = new { Vm = cpvm, This = this };

            // Kept only for FrameDefinitionInProgress.
            gpvm = cpvm.GetGrabPanelViewModel();

            CameraControlPanelUserControl.SetDataContext(cpvm);
            MergePanelUserControl.SetDataContext(cpvm);
            HistogramSettingsPanelUserControl.SetDataContext(cpvm);

            SlideShowPanelUserControl.SetControlPanelDataContext(cpvm);

            // Careful with these next calls that must occur after the "GetGrabPanelViewModel()" call for "gpvm"
            GrabPanelUserControl.SetDataContext(cpvm);
            TriggerPanelUserControl.SetDataContext(cpvm);
            ImageAnalysisPanelUserControl.SetDataContext(cpvm);

            ImageDisplayPanelUserControl.SetDataContext(cpvm);

            FilePanelUserControl.SetDataContext(cpvm);
        }

        public void FrameDefinitionInProgress(bool active)
        {
            gpvm.FrameDefinitionInProgress = active;
        }

        public void SetThumbnailCaptureDataContext(ThumbnailCapturePanelViewModel vm)
        {
            // Only the user control receives this view model; nothing is stored on cpvm.
            ThumbnailCapturePanelUserControl.SetDataContext(vm);
        }

        public void SetToolSettingsDataContext(ToolSettingsPanelViewModel vm)
        {
            tspvm = vm;
            ToolSettingsPanelUserControl.SetDataContext(tspvm);
        }

        public void SetVideoCaptureDataContext(VideoCapturePanelViewModel vm)
        {
            VideoCapturePanelUserControl.SetDataContext(vm);
        }
        #endregion
    }
}
