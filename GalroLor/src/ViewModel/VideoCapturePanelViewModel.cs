using CalteBex.Mvvm;

namespace GalroLor.ViewModel
{
    /// <summary>
    /// View model of the Video Capture tab. The code names the tab and hands it this view model,
    /// but holds no video-capture job for it: it has no members of its own.
    /// </summary>
    public class VideoCapturePanelViewModel : ObservableProperties
    {
    }
}
