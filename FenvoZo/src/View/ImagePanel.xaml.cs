/*
 * Shows an image in a WPF user control and passes nearly all of its input to an
 * ImagePanelViewModel that arrives after construction through SetImagePanelViewModel. Wheel,
 * zoom-slider and size-change handlers first check that the view model is present, but the button
 * and move handlers call it directly, so it must be set before the user interacts. Zoom flows both
 * ways: slider changes go to the view model, and its ZoomAction moves the slider back under a
 * guard flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;
using System.Windows.Threading;
using CalteBex;
using FenvoZo.ViewModel;
using DrataNo;

namespace FenvoZo.View
{
    public partial class ImagePanel : UserControl
    {
        #region public properties

        /// <summary>
        /// Bindable background colour stored in ClearColorProperty, which defaults to Transparent.
        /// </summary>
        public Color ClearColor
        {
            get { return (Color)GetValue(ClearColorProperty); }
            set { SetValue(ClearColorProperty, value); }
        }

        #endregion

        #region private fields
        FenvoZo.ViewModel.ImagePanelViewModel ipvm;
        /// <summary>
        /// True only while NotifyZoomAction sets the slider, so slrZoom_ValueChanged ignores that
        /// change instead of sending it back to the view model.
        /// </summary>
        bool ChangeSliderOnly = false;
        public static readonly DependencyProperty ClearColorProperty =
            DependencyProperty.Register("ClearColor", typeof(Color), typeof(ImagePanel), new PropertyMetadata(Colors.Transparent));
        FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        #endregion

        #region public methods
        public ImagePanel()
        {
            InitializeComponent();
            // The anonymous object copies the current ipvm value, which is still null here, so
            // SetImagePanelViewModel has to rebuild the DataContext.
            this.DataContext = new { ipvm, panel = this };
            ClearColor = Colors.Transparent;

            // link events
            ImagePanelUserControl.MouseWheel += GrabPanel_MouseWheel;
            image.MouseLeftButtonDown += image_MouseLeftButtonDown;
            image.MouseLeftButtonUp += image_MouseLeftButtonUp;
            image.MouseMove += image_MouseMove;
            image.MouseRightButtonDown += image_MouseRightButtonDown;
            image.MouseRightButtonUp += image_MouseRightButtonUp;

            // histoRect
            histoRect.MouseRightButtonDown += image_MouseRightButtonDown;
            histoRect.MouseRightButtonUp += image_MouseRightButtonUp;
            histoRect.MouseMove += image_MouseMove;
        }
        public void SetImagePanelViewModel(ImagePanelViewModel vm)
        {
            ipvm = vm;
            this.DataContext = new { ipvm, panel = this };
            // Lets the view model push its zoom value back into slrZoom.
            ipvm.ZoomAction += NotifyZoomAction;
            // isInitialized is static, so setting it here enables size handling in every
            // ImagePanel; the size handlers skip ones whose ipvm is still null.
            isInitialized = true;
        }
        #endregion
        #region public events

        /// <summary>
        /// Each backing event starts with an empty delegate, so raising it needs no null check even
        /// with no subscribers.
        /// </summary>
        private event EventHandler CustomRenderEvent = delegate { };
        private event EventHandler DisposeDeviceResourcesEvent = delegate { };
        private event EventHandler InitializeEvent = delegate { };
        private event EventHandler PreDrawEvent = delegate { };
        private event EventHandler PostDrawEvent = delegate { };


        public event EventHandler CustomRender
        {
            add { this.CustomRenderEvent += value; }
            remove { this.CustomRenderEvent -= value; }
        }

        public event EventHandler DisposeDeviceResources
        {
            add { this.DisposeDeviceResourcesEvent += value; }
            remove { this.DisposeDeviceResourcesEvent -= value; }
        }

        public event EventHandler Initialize
        {
            add { this.InitializeEvent += value; }
            remove { this.InitializeEvent -= value; }
        }

        public event EventHandler PreDraw
        {
            add { this.PreDrawEvent += value; }
            remove { this.PreDrawEvent -= value; }
        }
        public event EventHandler PostDraw
        {
            add { this.PostDrawEvent += value; }
            remove { this.PostDrawEvent -= value; }
        }
        #endregion

        #region event handling
        private void border_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Drops size changes that arrive before any panel is marked ready or before this panel
            // has a view model.
            if (isInitialized && ipvm != null)
            {
                ipvm.BorderSizeChanged(e);
            }
        }

        private void GrabPanel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel input arrives only after layout, so this marks the panel ready once its
            // view model is set.
            if (ipvm == null)
                return;
            isInitialized = true;
            ipvm.GrabPanel_MouseWheel(image, e);
        }

        private void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Left-button release is handled here rather than in the view model: capture on image
            // is released, and Mouse.OverrideCursor, which applies application-wide, is set back
            // to Arrow.
            image.ReleaseMouseCapture();
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        private void image_MouseMove(object sender, MouseEventArgs e)
        {
            ipvm.image_MouseMove(image, e);
        }

        private void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ipvm.image_MouseLeftButtonDown(image, e);
        }

        private void image_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ipvm.image_MouseRightButtonDown(image, e);
        }

        private void image_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ipvm.image_MouseRightButtonUp(image, e);
        }
        #endregion

        #region : GUI Events

        #region :  DoubleSliders

        private void slrColumn_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        private void slrRow_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }


        private void slrZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignores the change while NotifyZoomAction is moving the slider, and while image or
            // the view model is still null.
            if (!ChangeSliderOnly && image != null && ipvm != null)
            {
                isInitialized = true;
                ipvm.Zoom_ValueChanged(image, e);
            }
        }
        #endregion

        private void ImageGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (isInitialized && ipvm != null)
            {
                // Passes the ActualWidth and ActualHeight of the grid column and row, which are
                // the sizes they were given by layout.
                ipvm.ImageGrid_SizeChanged(this, border, image, ImageGridColumn.ActualWidth, ImageGridRow.ActualHeight);
            }
        }

        #endregion

        #region private static fields
        /// <summary>
        /// The view-model setter, the wheel handler and the zoom handler all set this flag, and
        /// nothing in this class sets it back to false.
        /// </summary>
        private static Boolean isInitialized = false;
        #endregion

        private void NotifyZoomAction(object sender, ImagePanelViewModel.ZoomActionEventArgs e)
        {
            // The flag wraps the assignment so that the ValueChanged it raises is ignored; for
            // example, a Count of 3 moves the slider to 3 without calling Zoom_ValueChanged again.
            ChangeSliderOnly = true;
            slrZoom.Value = e.Count;
            ChangeSliderOnly = false;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Unlike the other mouse handlers, this one passes the original sender rather than
            // image.
            ipvm.OnMouseMove(sender, e);
        }

    }
}
