/*
 * Hosts thumbnail save and retrieve controls whose buttons forward to a
 * ThumbnailCapturePanelViewModel supplied through SetDataContext, which must run before any button
 * is clicked because tcpvm starts null. Each time the panel becomes visible, a short-lived worker
 * thread waits 200 ms and then marshals back to the UI thread to focus the image-file box with the
 * caret at its end. The data context combines this control, whose properties serve the tool-tip
 * strings, the camera manager singleton and the view model.
 */
using DrataNo;
using ZalneNia;
using System;
using System.Threading;
using System.Windows;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for ThumbnailCapturePanel.xaml
    /// </summary>
    public partial class ThumbnailCapturePanel : CalteBex.Mvvm.ObservableUserControl
    {
        #region Member Variables

        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        /// <summary>
        /// Null until SetDataContext; all three click handlers dereference it.
        /// </summary>
        private ThumbnailCapturePanelViewModel tcpvm = null;

        #endregion Member Variables

        #region Constants
        private const String TOOL_TIP_CONTROL_FOR_SAVING_THUMBNAILS = "Allows the user to Save Thumbnails to the Camera and Retrieve them back for display.";
        private const String TOOL_TIP_RETRIEVE_THUMBNAIL_FROM_CAMERA = "Displays the last Thumbnail stored on the Camera.\nTo automatically save this frame to a file simply select the desired fields on the File tab.";
        private const String TOOL_TIP_SAVE_LATEST_FRAME_TO_CAMERA = "True means continually Save the Last Frame captured to the Camera as a Thumbnail.";
        private const String TOOL_TIP_SAVE_THUMBNAIL_TO_CAMERA = "Saves the currently displayed frame or the selected file if checked to the Camera.";
        private const String TOOL_TIP_SAVE_THUMBNAIL_TO_CAMERA_FROM_FILE = "True means Save the selected File to the Camera as a Thumbnail.";
        #endregion Constants

        #region Constructors and Destructors

        public ThumbnailCapturePanel()
        {
            InitializeComponent();
            Initialize();

            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        private void Initialize()
        {
        }

        #endregion Constructors and Destructors

        #region NOTIFY_EVENTS
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible starts a thread; hiding the panel does nothing.
            if (IsVisible)
            {
                Thread thread = new Thread(new ThreadStart(NotifyVisibilityChanged));
                thread.Start();
            }
        }
        /// <summary>
        /// Runs on the worker thread; the pause makes the focus change happen after the visibility
        /// change instead of inside its handler, and Dispatcher.Invoke is needed because the text
        /// box can only be touched on the UI thread.
        /// </summary>
        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");

            Thread.Sleep(200);
            Dispatcher.Invoke(() =>
            {
                NotifyVisibilityChangeActionProc(null, null);
            });
        }

        /// <summary>
        /// Called with null arguments, which it ignores. Setting CaretIndex to the text length puts
        /// the caret after the last character, so for "a.png" the index becomes 5.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(Object sender, EventArgs e)
        {
            txtImageFile.Focus();
            txtImageFile.CaretIndex = txtImageFile.Text.Length;
        }
        #endregion NOTIFY_EVENTS

        #region PROPERTIES
        public String ControlForSavingThumbnailsToolTip
        {
            get
            {
                return TOOL_TIP_CONTROL_FOR_SAVING_THUMBNAILS;
            }
        }

        public String RetrieveThumbnailFromCameraToolTip
        {
            get
            {
                return TOOL_TIP_RETRIEVE_THUMBNAIL_FROM_CAMERA;
            }
        }

        public String SaveLatestFrameToCameraToolTip
        {
            get
            {
                return TOOL_TIP_SAVE_LATEST_FRAME_TO_CAMERA;
            }
        }

        public String SaveThumbnailToCameraFromFileToolTip
        {
            get
            {
                return TOOL_TIP_SAVE_THUMBNAIL_TO_CAMERA_FROM_FILE;
            }
        }

        public String SaveThumbnailToCameraToolTip
        {
            get
            {
                return TOOL_TIP_SAVE_THUMBNAIL_TO_CAMERA;
            }
        }
        #endregion PROPERTIES

        #region METHODS

        public void SetDataContext(ThumbnailCapturePanelViewModel vm)
        {
            tcpvm = vm;
            // Cleared first so bindings drop the previous object before the new one, holding the
            // current tcpvm, is attached; the entry named ImageAnalysisPanel refers to this
            // control.
            DataContext = null;
            DataContext = new
            {
                ImageAnalysisPanel = this,
                FliProCameraManager = fliProCameraManager,
                ThumbnailCapturePanelViewModel = tcpvm
            };
        }

        #endregion METHODS

        #region EVENT_HANDLERS

        /// <summary>
        /// The view model handles the file choice; focus and caret are then restored the same way
        /// as when the panel becomes visible.
        /// </summary>
        private void BrowseImageFile_Click(object sender, RoutedEventArgs e)
        {
            tcpvm.OpenImageFile();
            txtImageFile.Focus();                       //  The bogus textchange event knocks us out of the textbox, so move back in
            txtImageFile.CaretIndex = txtImageFile.Text.Length;
        }

        private void RetrieveThumbnailFromCamera_Click(object sender, RoutedEventArgs e)
        {
            tcpvm.RetrieveThumbnailFromCamera();
        }

        private void SaveThumbnailToCamera_Click(object sender, RoutedEventArgs e)
        {
            tcpvm.SaveThumbnailToCamera();
        }

        #endregion EVENT_HANDLERS
    }
}
