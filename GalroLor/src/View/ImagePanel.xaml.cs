/*
 * Hosts a camera image view that works in one of two modes, chosen by the camera manager's
 * USE_D3D11_IMAGE flag. When the flag is off, mouse, wheel, slider and size events are forwarded
 * to an attached ImagePanelViewModel that zooms and pans the image. When it is on, those handlers
 * do nothing and drawing goes through a Direct2D device context in Render. The view model is
 * attached later through SetImagePanelViewModel, which wires its callbacks to this panel's
 * initialize, dispose and custom-render events. The static isInitialized flag is shared by all
 * panels and gates the forwarding of size changes, while RequestRender only sets a dirty flag that
 * CompositionTargetRendering clears.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using FeatureLevel = SharpDX.Direct3D.FeatureLevel;
using GalroLor.ViewModel;
using DrataNo;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for ImagePanel.xaml
    /// </summary>
    public partial class ImagePanel
    {
        /// <summary>
        /// View model set by SetImagePanelViewModel; it is null until then, and the DataContext
        /// built in the constructor captures that null.
        /// </summary>
        private ImagePanelViewModel ipvm;
        FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        /// <summary>
        /// True only while NotifyZoomAction writes the slider, so slrZoom_ValueChanged can tell a
        /// view-model update from a user drag.
        /// </summary>
        bool ChangeSliderOnly = false;

        private const DebugLevel UserDebugLevel = DebugLevel.None;
        private static readonly FeatureLevel[] FeatureLevels;

        private DeviceContext1 _deviceContext;
        private bool _disposed;
        private bool _initialized;
        private bool _isDirty;
        private bool _renderRequiresInit;
        private RenderTarget _renderTarget;
        private bool isInSetInteropImagePixelSize;

        /// <summary>
        /// Backing property for ClearColor; Render scales its byte channels into the 0..1 range
        /// that Direct2D expects.
        /// </summary>
        public static readonly DependencyProperty ClearColorProperty =
            DependencyProperty.Register(nameof(ClearColor), typeof(Color), typeof(ImagePanel));

        /// <summary>
        /// Event for direct3d and direct2d resource creation.
        /// </summary>
        private event EventHandler InitializeEvent = delegate { };

        /// <summary>
        /// Event for disposing resources
        /// </summary>
        private event EventHandler DisposeDeviceResourcesEvent = delegate { };

        /// <summary>
        /// Event for pre draw.
        /// </summary>
        private event EventHandler PreDrawEvent = delegate { };

        /// <summary>
        /// Event for post draw.
        /// </summary>
        private event EventHandler PostDrawEvent = delegate { };

        /// <summary>
        /// Event for custom render.
        /// </summary>
        private event EventHandler CustomRenderEvent = delegate { };

        /// <summary>
        /// 2D1 Factory - should only need to be created once.
        /// </summary>
        public static Factory1 MyFactory1 { get; }

        /// <summary>
        /// Static, so it is shared by every ImagePanel: once any panel attaches a view model or
        /// handles a wheel or zoom change, size events are forwarded on every panel that has a view
        /// model.
        /// </summary>
        static bool isInitialized = false;

        #region Constructor
        public ImagePanel()
        {
            InitializeComponent();
            // ipvm is still null here; SetImagePanelViewModel rebuilds this object once the view
            // model exists.
            DataContext = new { Vm = ipvm, This = this };
            ClearColor = Colors.Transparent;
            Loaded += OnLoaded;
            // Mouse wheel inside GrapPanel to zoom in and out
            GrabPanelUserControl.MouseWheel += GrabPanel_MouseWheel;
            image.MouseLeftButtonDown += image_MouseLeftButtonDown;
            image.MouseLeftButtonUp += image_MouseLeftButtonUp;
            image.MouseMove += image_MouseMove;
            image.MouseRightButtonDown += image_MouseRightButtonDown;
            image.MouseRightButtonUp += image_MouseRightButtonUp;
            // The histogram rectangle shares the image's left-button and move handlers, so
            // dragging over it drives the same image.
            histoRect.MouseLeftButtonDown += image_MouseLeftButtonDown;
            histoRect.MouseLeftButtonUp += image_MouseLeftButtonUp;
            histoRect.MouseMove += image_MouseMove;
            // Right-button-down on the histogram goes to a separate handler, which still passes
            // the image, not the rectangle, to the view model.
            histoRect.MouseRightButtonDown += image_MouseRightButtonDownHist;
            histoRect.MouseRightButtonUp += image_MouseRightButtonUp;
            histoRect.MouseMove += image_MouseMove;
        }

	    /// <summary>
	    /// Disposes the static Direct2D factory shared by all panels; the null-conditional call
	    /// does nothing when no factory exists.
	    /// </summary>
	    public static void CloseDirectX()
	    {
		    MyFactory1?.Dispose();
	    }

		public void SetImagePanelViewModel(ImagePanelViewModel vm)
        {
            ipvm = vm;
            // Replaces the constructor's DataContext, whose Vm was null, so XAML bindings on Vm
            // see the attached view model.
            DataContext = new { Vm = ipvm, This = this };
            // The view model's zoom and fill notifications come back through NotifyZoomAction and
            // NotifyFillBitmapAction, while its D3D image setup, resource release and drawing run
            // from this panel's Initialize, DisposeDeviceResources and CustomRender events.
            ipvm.ZoomAction += NotifyZoomAction;
            ipvm.FillBitmapAction += NotifyFillBitmapAction;
            Initialize += ipvm.InitializeD3Image;
            DisposeDeviceResources += ipvm.DisposeDeviceResources;
            CustomRender += ipvm.Render;
            // The size handlers ignore events until the shared flag is set, so attaching a view
            // model switches them on.
            isInitialized = true;
            RequestRender();
        }
        #endregion

        /// <summary>
        /// Scale reported by the view model for this panel, or 1.0 when no view model is attached.
        /// </summary>
        public double BitmapScale
        {
            get 
            {
                if (ipvm != null)
                    return ipvm.GetBitmapScale(this);
                else
                    return 1.0;
            }
        }

        /// <summary>
        /// These accessors forward to the private backing events, which start with an empty
        /// delegate so Render can raise them without a null check.
        /// </summary>
        public event EventHandler CustomRender
        {
            add { CustomRenderEvent += value; }
            remove
            {
                CustomRenderEvent -= value;
            }
        }

        public event EventHandler DisposeDeviceResources
        {
            add { DisposeDeviceResourcesEvent += value; }
            remove
            {
                DisposeDeviceResourcesEvent -= value;
            }
        }

        public event EventHandler Initialize
        {
            add
            {
                InitializeEvent += value;
            }
            remove
            {
                InitializeEvent -= value;
            }
        }

        public event EventHandler PreDraw
        {
            add
            {
                PreDrawEvent += value;
            }
            remove
            {
                PreDrawEvent -= value;
            }
        }

        public event EventHandler PostDraw
        {
            add
            {
                PostDrawEvent += value;
            }
            remove
            {
                PostDrawEvent -= value;
            }
        }

        /// <summary>
        /// Size changes that arrive before the shared flag is set, or before this panel has a view
        /// model, are dropped.
        /// </summary>
        private void border_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (isInitialized && ipvm != null)
            {
                ipvm.BorderSizeChanged(e);
            }
        }

        #region Properties 
        /// <summary>
        /// RenderContext is a D2D device context smart pointer.
        /// </summary>
        public DeviceContext1 RenderContext => _deviceContext;

        /// <summary>
        /// ClearColor stores the background of the control.
        /// </summary>
        public Color ClearColor
        {
            get { return (Color)GetValue(ClearColorProperty); }
            set { SetValue(ClearColorProperty, value); }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Consumes the dirty flag set by RequestRender; it only resets the flag, so repeated calls
        /// between requests return at once.
        /// </summary>
        private void CompositionTargetRendering(object sender, EventArgs e)
        {
            if (!_isDirty)
            {
                return;
            }
            _isDirty = false;
        }

        private void GrabPanel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Setting the shared flag here enables size handling on every panel, so it is set
            // only once this panel's view model is attached.
            if (ipvm == null)
                return;
            isInitialized = true;
            if (!fliProCameraManager.USE_D3D11_IMAGE)
                ipvm.GrabPanel_MouseWheel(image, e);    // zoom
        }

        /// <summary>
        /// Mouse capture is released only in the non-Direct3D mode, but the cursor is reset to the
        /// arrow in both modes.
        /// </summary>
        private void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!fliProCameraManager.USE_D3D11_IMAGE)
                image.ReleaseMouseCapture();
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        /// <summary>
        /// These mouse handlers dereference ipvm without a check, so they expect
        /// SetImagePanelViewModel to have run before the image receives input.
        /// </summary>
        private void image_MouseMove(object sender, MouseEventArgs e)
        {
            if (!fliProCameraManager.USE_D3D11_IMAGE)
                ipvm.image_MouseMove(image, e); // image panning
        }

        private void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!fliProCameraManager.USE_D3D11_IMAGE)
                ipvm.image_MouseLeftButtonDown(image, e);
        }

        private void image_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!fliProCameraManager.USE_D3D11_IMAGE)
                ipvm.image_MouseRightButtonDown(image, e);
        }

        private void image_MouseRightButtonDownHist(object sender, MouseButtonEventArgs e)
        {
            if (!fliProCameraManager.USE_D3D11_IMAGE)
                ipvm.image_MouseRightButtonDown(image, e);
        }

        private void image_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!fliProCameraManager.USE_D3D11_IMAGE)
                ipvm.image_MouseRightButtonUp(image, e);
        }

        private void InteropImage_IsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Runs its setup once per initialization; Dispose clears _initialized, so a later Loaded
        /// can run the setup again.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialized)
            {
                return;
            }

            // Let the image container control this.
            if (Window.GetWindow(this) == null)
            {
                return;
            }

            _initialized = true;

            RequestRender();
        }

        private void slrColumn_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        private void slrRow_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        /// <summary>
        /// Value writes made by NotifyZoomAction raise this handler synchronously while
        /// ChangeSliderOnly is true, so the view model's zoom is not applied a second time.
        /// </summary>
        private void slrZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if ( !fliProCameraManager.USE_D3D11_IMAGE && !ChangeSliderOnly)
            {
                if (image != null && ipvm != null)
                {
                    isInitialized = true;
                    ipvm.Zoom_ValueChanged(image, e); // does the zooming
                }
            }
        }

        /// <summary>
        /// Passes the panel, border and image together with the measured grid column width and row
        /// height, rather than the new size carried by the event.
        /// </summary>
        private void ImageGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (isInitialized && ipvm != null)
            {
                if (!fliProCameraManager.USE_D3D11_IMAGE)
                {
                    ipvm.ImageGrid_SizeChanged(this, border, image, this.ImageGridColumn.ActualWidth, this.ImageGridRow.ActualHeight);
                }
            }
        }

        /// <summary>
        /// In Direct3D mode, the interop image is resized first when the view model's image size
        /// differs from the bitmap size it reports for this panel, for example a 1024x1024 image
        /// against a 512x512 bitmap. The bitmap is then filled in either mode.
        /// </summary>
        private void NotifyFillBitmapAction(object sender, EventArgs e)
        {
            Size size = ipvm.GetImageSize();
            Size isize = ipvm.GetBitmapSize(this);
            if (fliProCameraManager.USE_D3D11_IMAGE  && size != isize)
            {
                SetInteropImagePixelSize();
            }
            ipvm.FillBitmap(this);
        }

        /// <summary>
        /// Example: a zoom count of 3 moves the slider to 3.0; the flag is set only around that
        /// assignment and cleared right after it.
        /// </summary>
        private void NotifyZoomAction(object sender, ImagePanelViewModel.ZoomActionEventArgs e)
        {
            this.ChangeSliderOnly = true;
            slrZoom.Value = (double) e.Count;
            ChangeSliderOnly = false;
        }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            ipvm.OnMouseMove(sender, e);

        }

        /// <summary>
        /// Disposes the render target before the device context, then raises DisposeDeviceResources
        /// so the view model releases its own resources. It does nothing when no context exists.
        /// </summary>
        private void DisposeContext()
        {
            if (RenderContext == null)
            {
                return;
            }

            SetDisposable(ref _renderTarget, null);
            SetDisposable(ref _deviceContext, null);
            DisposeDeviceResourcesEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs once: _disposed is set in the finally block even if releasing the context throws,
        /// so a second call returns at once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                if (disposing)
                {
                    DisposeContext();
                    // Clearing this lets OnLoaded run its setup again.
                    _initialized = false;
                }
            }
            finally
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Acts only in Direct3D mode; the handle is not used. The old context is released before
        /// the size is updated and the overridable InitializeRenderer is called.
        /// </summary>
        private void InitializeRenderer(IntPtr handle)
        {
            if (fliProCameraManager.USE_D3D11_IMAGE)
            {
                DisposeContext();
                SetInteropImagePixelSize();
                // Cleared before reinitializing, so the next Render does not repeat the setup
                // unless EndDraw fails again.
                _renderRequiresInit = false;
                InitializeRenderer();
            }
        }

        private DeviceContext1 GetRenderContext()
        {
            return RenderContext;
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Draws one Direct2D frame: reinitialize if needed, raise PreDraw, clear, draw through the
        /// overridable Render and then CustomRender, flush, end the draw and raise PostDraw.
        /// Handler exceptions are swallowed at each stage, so one failing subscriber does not stop
        /// the rest of the frame.
        /// </summary>
        private void Render(IntPtr resourcePointer, bool isNewSurface)
        {
            if (!fliProCameraManager.USE_D3D11_IMAGE)
            {
                return;
            }

            // Reinitialization is triggered by a missing or disposed context, a failed previous
            // EndDraw, or a new surface reported by the caller.
            if (RenderContext == null || _renderRequiresInit || isNewSurface || RenderContext.IsDisposed)
            {
                InitializeRenderer(resourcePointer);
                try
                {
                    InitializeEvent(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                }
            }

            // If initialization did not produce a context, nothing is drawn for this frame.
            if (RenderContext == null)
            {
                return;
            }

            try
            {
                PreDrawEvent(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }

            RenderContext.BeginDraw();
            // WPF color channels are bytes; dividing by 255 maps them to 0..1, so R = 128 becomes
            // about 0.502.
            RawColor4 clearColor = new RawColor4
            {
                R = ClearColor.R / 255f,
                G = ClearColor.G / 255f,
                B = ClearColor.B / 255f,
                A = ClearColor.A / 255f
            };
            RenderContext.Clear(clearColor);

            try
            {
                // The subclass hook draws first, then the view model's Render attached through
                // CustomRender.
                Render();
                CustomRenderEvent(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }

            _deviceContext.Flush();

            try
            {
                RenderContext.EndDraw();
            }
            catch (SharpDX.SharpDXException)
            {
                // A SharpDX error from EndDraw drops the context and sets _renderRequiresInit, so
                // the next Render call rebuilds it.
                SetDisposable(ref _deviceContext, null);
                _renderRequiresInit = true;
            }
            catch (Exception)
            {
            }

            try
            {
                PostDrawEvent(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }

        private void SetInteropImagePixelSize()
        {
        }
        
        #endregion

        /// <summary>
        /// Disposes the current value first, then stores default(T) for null or newValue cast to T.
        /// A newValue of another type throws InvalidCastException after the old value has already
        /// been disposed.
        /// </summary>
        public static void SetDisposable<T>(ref T disposable, object newValue) where T : IDisposable
        {
            disposable?.Dispose();
            if (newValue == null)
            {
                disposable = default(T);
                return;
            }
            disposable = (T)newValue;
        }

        /// <summary>
        /// Releases the context once through Dispose(true), then nulls the backing events so every
        /// subscriber, including the view model's handlers, is detached.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            InitializeEvent = null;
            DisposeDeviceResourcesEvent = null;
            PreDrawEvent = null;
            PostDrawEvent = null;
            CustomRenderEvent = null;
        }

        protected virtual void InitializeRenderer()
        {
        }

        protected virtual void Render()
        {
        }

        /// <summary>
        /// Only marks the panel dirty; CompositionTargetRendering consumes the flag.
        /// </summary>
        public void RequestRender()
        {
            _isDirty = true;
        }
    }
}
