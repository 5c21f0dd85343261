using System.Windows;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for MultipleCameraImagingPanel.xaml: the attached cameras and the order
    /// in which the Multiple Camera Imaging routine starts their exposures.
    /// </summary>
    public partial class MultipleCameraImagingPanel : ObservableUserControl
    {
        private TesterRoutinesViewModel trvm;

        public MultipleCameraImagingPanel()
        {
            InitializeComponent();

            trvm = TesterRoutinesViewModel.Instance;
            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        /// <summary>
        /// The camera list is built anew each time the panel is shown, so cameras attached since
        /// the last time are listed, numbered in attach order.
        /// </summary>
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                trvm.InitializeCameras(true);
                dataGridCameras.ItemsSource = TesterRoutinesViewModel.CameraList;
            }
        }
    }
}
