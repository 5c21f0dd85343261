/*
 * Code-behind for the Video Capture tab: it builds its XAML and exposes the given view model as Vm
 * and itself as This to bindings.
 */
using CalteBex.Mvvm;
using GalroLor.ViewModel;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for VideoCapturePanel.xaml
    /// </summary>
    public partial class VideoCapturePanel : ObservableUserControl
    {
        public VideoCapturePanel()
        {
            InitializeComponent();
        }

        public void SetDataContext(VideoCapturePanelViewModel vm)
        {
            DataContext = new { Vm = vm, This = this };
        }
    }
}
