/*
 * A WPF control that lets the user pick an exposure trigger mode and send a trigger to the active
 * camera. Its DataContext is an anonymous object combining the active camera, the grab panel view
 * model and the control itself. That object is built in the constructor while gpvm is still null,
 * rebuilt by SetDataContext, and rebuilt again on each new-active-camera event from the manager.
 * Initialize fills a list pairing display names with FliTriggerMode values for binding.
 */
namespace GalroLor.View
{
    using DrataNo;
    using static DrataNo.FliPro;
    using CalteBex.Mvvm;
    using ZalneNia;
    using System.Collections.ObjectModel;
    using System.Windows;

    public partial class TriggerPanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private ControlPanelViewModel cpvm;
        /// <summary>
        /// Obtained from the control panel view model in SetDataContext; null until that call.
        /// </summary>
        private GrabPanelViewModel gpvm;

        private const string TOOL_TIP_TRIGGER = "The type of Trigger to use to signal the exposure start (after the Delay has expired).\n     Internal - Immediately trigger the exposure.\n     Low - Use the External falling edge to trigger the exposure.\n     High - Use the External rising edge to trigger the exposure.\n     Control - Use the External edges to trigger the start and stop of exposure.\n               (NOTE: The maximum time is the Exposure setting)";
        private const string TOOL_TIP_TRIGGER_BUTTON = "Sends the selected Trigger to the camera.";

        public TriggerPanel()
        {
            this.InitializeComponent();

            this.fliProCameraManager = FliProCameraManager.Instance;

            // gpvm is still null here, so PanelViewModel bindings have no source until
            // SetDataContext rebuilds this object.
            this.DataContext = new
            {
                ActiveCamera = this.fliProCameraManager.ActiveCamera,
                PanelViewModel = this.gpvm,
                Panel = this
            };

            this.Initialize();

            this.fliProCameraManager.NewActiveCameraActionPrimary += this.NotifyNewActiveCameraActionProc;
        }

        private void Initialize()
        {
            // Each entry pairs the text shown to the user with the FliTriggerMode it stands for;
            // bound controls receive the entries in this order.
            this.ExposureTriggersList = new ObservableCollection<ExposureTriggers>
            {
                new ExposureTriggers { ValueString = "Internal", ValueEnum = FliTriggerMode.INTERNAL },
                new ExposureTriggers{ ValueString = "External High to Low", ValueEnum = FliTriggerMode.EXTERNAL_LOW },
                new ExposureTriggers{ ValueString = "External Low to High", ValueEnum = FliTriggerMode.EXTERNAL_HIGH },
                new ExposureTriggers{ ValueString = "External Control H to L", ValueEnum = FliTriggerMode.EXTERNAL_CONTROL_LOW },
                new ExposureTriggers{ ValueString = "External Control L to H", ValueEnum = FliTriggerMode.EXTERNAL_CONTROL_HIGH }
            };
        }

        public void SetDataContext(ControlPanelViewModel vm)
        {
            this.cpvm = vm;
            // Must be fetched before the rebuild below so that PanelViewModel is non-null; the
            // grab panel view model is handed the same control panel view model.
            this.gpvm = this.cpvm.GetGrabPanelViewModel();
            this.gpvm.SetDataContext(vm);

            this.DataContext = null;

            this.DataContext = new
            {
                ActiveCamera = this.fliProCameraManager.ActiveCamera,
                PanelViewModel = this.gpvm,
                Panel = this
            };
        }

        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            this.DataContext = null;

            // Uses whatever gpvm holds at event time, so an event raised before SetDataContext
            // still gives a null PanelViewModel.
            this.DataContext = new
            {
                ActiveCamera = this.fliProCameraManager.ActiveCamera,
                PanelViewModel = this.gpvm,
                Panel = this
            };
        }

        /// <summary>
        /// Plain pair of label and mode, with no change notification; values are only set when the
        /// list is built.
        /// </summary>
        public class ExposureTriggers
        {
            public string ValueString { get; set; }
            public FliTriggerMode ValueEnum { get; set; }
        }

        public string TriggerToolTip
        {
            get { return TOOL_TIP_TRIGGER; }
        }

        public string TriggerButtonToolTip
        {
            get { return TOOL_TIP_TRIGGER_BUTTON; }
        }

        public ObservableCollection<ExposureTriggers> ExposureTriggersList { get; set; }

        private void Trigger_Click(object sender, RoutedEventArgs e)
        {
            // Reads ActiveCamera at click time, so the trigger goes to the camera active now, not
            // necessarily the one in the current DataContext.
            this.fliProCameraManager.ActiveCamera.TriggerExposure();
        }
    }
}
