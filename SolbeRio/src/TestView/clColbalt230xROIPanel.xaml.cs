/*
 * Code-behind for a Colbalt230x ROI panel that binds to the shared view model and to the camera
 * manager's current active camera. The camera is captured once in the DataContext object, so the
 * panel subscribes to the manager's secondary new-active-camera event and rebuilds the DataContext
 * each time, which lets the bindings follow the new camera.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{ /// <summary>
  /// Interaction logic for Colbalt230xROIPanel.xaml
  /// </summary>
    public partial class Colbalt230xROIPanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;


        public Colbalt230xROIPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            trvm = TesterRoutinesViewModel.Instance;
            // @camera holds the camera that is active at construction. It changes only when
            // NotifyNewActiveCameraActionProc builds a new DataContext.
            DataContext = new { @this = this, trvm, @camera = fliProCameraManager.ActiveCamera };
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
        }


        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // The view model clears the ROI mask block that it holds.
            trvm.ClearCobalt230xROIMaskBlock();
        }


        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            DateTime dt = DateTime.Now;

            // Going through null first makes the bindings let go of the old camera before the new
            // object is set.
            this.DataContext = null;
            this.DataContext = new { @this = this, trvm, @camera = fliProCameraManager.ActiveCamera };
            // These notifications make bindings on the two property names read their values again
            // for the new camera.
            OnPropertyChanged("EngineeringModeVisibility");
            OnPropertyChanged("IsDC4320Visibility");
        }


        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }
    }
}
