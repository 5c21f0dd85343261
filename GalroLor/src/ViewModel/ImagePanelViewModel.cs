/*
 * Runs a WPF camera image panel: it turns frames into a shown bitmap and keeps pan, zoom, flips,
 * rotation, an optional overview map rectangle and the histogram and profile overlays in step.
 * SetImageFrame picks a title, then either raises FillBitmapAction for the Direct2D path or writes
 * 8-bit gray pixels into the WriteableBitmap exposed as FliImageSource. Mouse, wheel, scroll-bar
 * and zoom-box input feed shared movers that build a RenderTransform matrix, clamp it with
 * KeepImageInsideBorder, apply it to every registered image and then move overlays and scroll
 * values. Most methods need RegisterImage or ImageGrid_SizeChanged to have set the image and
 * border fields first.
 */
using ZalneNia;
using DrataNo;
using static DrataNo.FliPro;
using CalteBex.Mvvm;
using GalroLor.View;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct2D1.Effects;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Border = System.Windows.Controls.Border;
using Image = System.Windows.Controls.Image;
using Matrix = System.Windows.Media.Matrix;
using PathGeometry = SharpDX.Direct2D1.PathGeometry;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using SolidColorBrush = SharpDX.Direct2D1.SolidColorBrush;

namespace GalroLor.ViewModel
{
    /// <summary>
    /// Pan and zoom live in each image's RenderTransform, a pure scale plus translation whose M11
    /// is read everywhere as the zoom factor, while rotation and flips live in a shared
    /// LayoutTransform built by SetTransformations. Properties store through the base class
    /// SetValue, and the two scroll-bar setters use its returned bool to decide whether to pan the
    /// image.
    /// </summary>
    public class ImagePanelViewModel : ObservableProperties
    {
        #region Delegates

        /// <summary>
        /// Supplied per sender through InitializeD3Parameters; RequestRender invokes it on that
        /// sender's dispatcher after writing the effect values.
        /// </summary>
        public delegate void D3RequestRenderDelegate();
        /// <summary>
        /// Supplied per sender; InitializeD3Image and Render call it on every use to get the
        /// Direct2D device context that bitmaps, effects and brushes are created on and drawn into.
        /// </summary>
        public delegate DeviceContext1 GetRenderContextDelegate();

        #endregion Delegates

        #region Enums

        /// <summary>
        /// Records which screen edge the image's top edge now faces. RotateImage steps it north,
        /// east, south, west and back to north; FlipLeftToRight swaps east and west,
        /// FlipTopToBottom swaps north and south. The overlay clamps and GetTransformedCenterPoints
        /// branch on it to know which corner the element's origin sits at on screen.
        /// </summary>
        public enum ImageTopOrientation
        {
            north,
            south,
            east,
            west
        }

        /// <summary>
        /// Tags MouseActionEventArgs so a subscriber knows which gesture the offsets describe.
        /// SetMatrixTransformHistogramList treats MouseWheel as a rescale of the overlays and every
        /// other value as a plain shift.
        /// </summary>
        public enum MouseActionEnum
        {
            MouseWheel,
            MouseMove,
            MouseLeftButtonUp,
            MouseLeftButtonDown,
            MouseRightButtonDown,
            ScrollBarMoveHorizontal,
            ScrollBarMoveVertical
        }

        #endregion Enums

        /// <summary>
        /// Every Image handed to RegisterImage; SetMatrixTransformImageList and SetTransformations
        /// apply the same matrix and layout transform to each entry, and BorderSizeChanged reads
        /// the first entry.
        /// </summary>
        List<Image> imageList = new List<Image>();
        /// <summary>
        /// Map rectangles from RegisterImage; SetMatrixTransformRectangleList gives all of them the
        /// same transform and stroke thickness, and the mouse-down handler takes its working
        /// rectangle from entry 0.
        /// </summary>
        List<Rectangle> mapRectangleList = new List<Rectangle>();
        /// <summary>
        /// Overlay rectangles drawn for region histograms and profiles; every region routine
        /// positions each entry with Canvas.SetLeft and SetTop in border coordinates, so all
        /// entries show the same rectangle.
        /// </summary>
        List<Rectangle> histoRectangleList = new List<Rectangle>();

        // 1 = normal, -1 = flipped
        int currentScaleX = 1;

        /// <summary>
        /// Same convention for the vertical axis. The product currentScaleX * currentScaleY is
        /// negative when exactly one axis is mirrored, and that sign is what the overlay clamps and
        /// the zoom centre mapping test.
        /// </summary>
        int currentScaleY = 1;

        /// <summary>
        /// Process-wide camera manager; read here for display flags such as USE_D3D11_IMAGE,
        /// ImageAndDummyData, ShowRawPixelData, GrabPaused, the correction flags used in titles,
        /// and DisplayCamera for logging and gain names.
        /// </summary>
        FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;

        ControlPanelViewModel cpvm = ControlPanelViewModel.Instance;

        /// <summary>
        /// _bitmap, _bitmapScale, _brush, _effect, _geometry and _updateNeeded are parallel lists:
        /// GetSenderIndex appends one slot to each when a sender is first seen, so index i in every
        /// list belongs to the same sender. The placeholders wrap a zero native pointer, which
        /// InitializeD3Image treats as a bitmap that still has to be created. _cropEffect is not
        /// appended there; InitializeD3Image adds its slot.
        /// </summary>
        List<Bitmap1> _bitmap = new List<Bitmap1>();
        /// <summary>
        /// Per-sender scale factor, starting at 1.0; SetBitmapScale writes it and raises
        /// BitmapScale, GetBitmapScale reads it back.
        /// </summary>
        List<double> _bitmapScale = new List<double>();
        List<SolidColorBrush> _brush = new List<SolidColorBrush>();
        List<Crop> _cropEffect = new List<Crop>();
        List<Effect> _effect = new List<Effect>();
        List<PathGeometry> _geometry = new List<PathGeometry>();
        /// <summary>
        /// Per-sender dirty flag. InitializeD3Image and FillBitmap set it; Render copies the
        /// frame's pixels into the bitmap only while it is set and then clears it, so repeated
        /// renders without a new frame just redraw.
        /// </summary>
        List<bool> _updateNeeded = new List<bool>();
        /// <summary>
        /// D3Dispatcher, D3RequestRender and GetRenderContext grow in InitializeD3Parameters by
        /// replacing slot i when it exists and appending otherwise, so a slot lines up with index i
        /// only when senders are initialized in the order GetSenderIndex first registered them.
        /// </summary>
        List<Dispatcher> D3Dispatcher = new List<Dispatcher>();
        List<D3RequestRenderDelegate> D3RequestRender = new List<D3RequestRenderDelegate>();
        List<GetRenderContextDelegate> GetRenderContext = new List<GetRenderContextDelegate>();
        /// <summary>
        /// Maps a sender object, compared by reference, to its slot index in the parallel lists
        /// above.
        /// </summary>
        List<SenderIndex> SenderList = new List<SenderIndex>();
        private Visibility _HistogramVisibility = Visibility.Collapsed;

        // The _ImageType controls the live display image type.
        // We can not grab both images at the same time from the camera so we always have to pick one.
        private FliFrame.FliImageType _ImageType = FliFrame.FliImageType.Merged;

        private Visibility _LineHistogramVisibility = Visibility.Collapsed;
        /// <summary>
        /// Upper end of the display range. RequestRender hands the effect 1 / (Max - Min) and Min,
        /// so Max must differ from Min; with the defaults Max 1000 and Min 0 the scale value is
        /// 0.001.
        /// </summary>
        public float Max = 1000;
        /// <summary>
        /// The four change sizes are bound scroll-bar steps; GrabPanel_MouseWheel_Mover recomputes
        /// the large change as one hundredth of the zoomed image size, at least 1, and the small
        /// change as half of it.
        /// </summary>
        private double _ScrollBarLargeChangeHorizontal = 1;

        private double _ScrollBarLargeChangeVertical = 1;

        private double _ScrollBarSmallChangeHorizontal = 0.5;

        private double _ScrollBarSmallChangeVertical = 0.5;

        private Visibility _SingleLineHistogramVisibility = Visibility.Collapsed;

        /// <summary>
        /// Placeholder shown until SetImageFrame or SetImageSettings assigns a title built from the
        /// constants below.
        /// </summary>
        private string _Title = "Image Title";

        private Visibility _ZoomVisibility = Visibility.Collapsed;

        #region Image title constants
        /// <summary>
        /// SetImageFrame joins these: the ones ending in " - " are prefixes that get a gain name or
        /// a result suffix appended, and the merged titles get " - " inserted before a suffix.
        /// </summary>
        public const string IMAGE_TITLE_HIGH_GAIN    = "High Gain Image - ";
        public const string IMAGE_TITLE_LOW_GAIN     = "Low Gain Image - ";
        public const string IMAGE_TITLE_MERGED       = "Merged Image";
        public const string IMAGE_TITLE_STACKED_HIGH_GAIN = "Stacked High Gain Image - ";
        public const string IMAGE_TITLE_STACKED_LOW_GAIN  = "Stacked Low Gain Image - ";
        public const string IMAGE_TITLE_STACKED_MERGED    = "Stacked Merged Image";
        public const string IMAGE_TITLE_FLAT_FIELD_CORRECTED = "Flat Field Corrected Results Image";
        public const string IMAGE_TITLE_FPN_CORRECTED        = "FPN Corrected Image";
        public const string IMAGE_TITLE_RATIO                = "Ratio Results Image";
        public const string IMAGE_TITLE_DIFFERENCE           = "Difference Results Image";
        public const string IMAGE_TITLE_MANUALLY_MERGED      = "Manually Merged Image";
        #endregion Image title constants

        #region Properties

        /// <summary>
        /// Snapshot of what the panel shows: title, image type and both image sources.
        /// GetImageSettings fills one from the current properties and SetImageSettings restores the
        /// title, type and WPF source, then raises FillBitmapAction so the Direct2D path redraws
        /// too.
        /// </summary>
        public class ImageSettings
        {
            #region Public Properties

            public string Title { get; set; }
            public FliFrame.FliImageType ImageType { get; set; }
            public System.Windows.Media.ImageSource Source { get; set; }
            public SharpDX.Direct2D1.ImageSource D3DSource { get; set; }

            #endregion Public Properties
        }

        // This handler is used by the ImagePanel winform control
        public event EventHandler<EventArgs> FillBitmapAction;

        /// <summary>
        /// Raised by SendMainImageChange with the current ImageType.
        /// </summary>
        public event EventHandler<MainImageChangeEventArgs> MainImageChange;

        /// <summary>
        /// Raised by the public mouse, scroll and zoom handlers with offsets as fractions of the
        /// panel size, so a subscriber can feed them to the overloads that take fractional offsets
        /// and repeat the gesture.
        /// </summary>
        public event EventHandler<MouseActionEventArgs> MouseAction;

        /// <summary>
        /// Raised after each wheel zoom with the step count from UnwindMatrix, and by ResetImage
        /// with Count 1.
        /// </summary>
        public event EventHandler<ZoomActionEventArgs> ZoomAction;

        public class MainImageChangeEventArgs : EventArgs
        {
            #region Public Constructors

            public MainImageChangeEventArgs(FliFrame.FliImageType imageType)
            {
                ImageType = imageType;
            }

            #endregion Public Constructors

            #region Public Properties

            public FliFrame.FliImageType ImageType { get; set; }

            #endregion Public Properties
        }

        /// <summary>
        /// xOffset and yOffset are fractions of a panel dimension rather than pixels; Count is the
        /// number of 1.1 zoom steps for wheel actions; MouseArgs is the original WPF event, or null
        /// for scroll-bar moves.
        /// </summary>
        public class MouseActionEventArgs : EventArgs
        {
            #region Public Properties

            public MouseActionEnum Action { get; set; }
            public int Count { get; set; }
            public object MouseArgs { get; set; }

            public double xOffset { get; set; }

            public double yOffset { get; set; }

            #endregion Public Properties
        }

        /// <summary>
        /// Pairs a sender with its slot index in the per-sender lists; GetSenderIndex assigns
        /// indexes in order of first sight, starting at 0.
        /// </summary>
        public class SenderIndex
        {
            #region Public Fields

            public int Index;
            public object Sender;

            #endregion Public Fields

            #region Public Constructors

            public SenderIndex()
            {
            }

            public SenderIndex(object sender, int index)
            {
                Sender = sender;
                Index = index;
            }

            #endregion Public Constructors
        }

        /// <summary>
        /// Count is a zoom level where 1 means no zoom and each 1.1 scale step adds one.
        /// </summary>
        public class ZoomActionEventArgs : EventArgs
        {
            #region Public Properties

            public int Count { get; set; }

            #endregion Public Properties
        }

        #region Public Methods

        /// <summary>
        /// Keeps the pan position proportional when the hosting border resizes: the offset is
        /// turned into a fraction of the old size and multiplied by the new size. Example: OffsetX
        /// -100 in a border growing from 400 to 800 wide becomes -200. Afterwards the overlays are
        /// redrawn and the scroll ranges recomputed.
        /// </summary>
        public void BorderSizeChanged(SizeChangedEventArgs e)
        {
            // Works on the first registered image and makes it the current image, replacing
            // whatever the mouse handlers last stored.
            image = imageList[0];
            Matrix m = image.RenderTransform.Value;

            // Get the ratio of the old to the new offset
            double oldOffsetX = m.OffsetX / e.PreviousSize.Width;
            double oldOffsetY = m.OffsetY / e.PreviousSize.Height;

            // If it's not square, keep the image on the screen by re-positioning
            m.OffsetX = oldOffsetX * e.NewSize.Width;
            m.OffsetY = oldOffsetY * e.NewSize.Height;

            SetMatrixTransformImageList(m);

            ShowColumnRowHistogram();
            ShowSingleHistogram();

            // Scroll range is how far the zoomed image overhangs the border, 0 when it fits.
            // Example: image height 500 at M11 1.21 is 605 tall; in a 400 tall border the range is
            // 205.
            MaxImageHeight = image.ActualHeight * m.M11 <= border.ActualHeight ? 0 : image.ActualHeight * m.M11 - border.ActualHeight;
            MaxImageWidth = image.ActualWidth * m.M11 <= border.ActualWidth ? 0 : image.ActualWidth * m.M11 - border.ActualWidth;
        }

        /// <summary>
        /// Wheel zoom about the mouse pointer. The pointer position inside the image is added to
        /// the border's screen origin to form a screen point, which GrabPanel_MouseWheel_Mover
        /// turns back into a border-relative centre. The event carries the pointer as fractions of
        /// the image size so a listener can zoom at the same spot.
        /// </summary>
        public void GrabPanel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Point ptImage = e.MouseDevice.GetPosition(image);
            Point pt = border.PointToScreen(new Point(0, 0));

            GrabPanel_MouseWheel_Mover(e, pt.X + ptImage.X, pt.Y + ptImage.Y, 1);

            MouseActionEventArgs args = new MouseActionEventArgs()
            {
                Action = MouseActionEnum.MouseWheel,
                MouseArgs = e,
                xOffset = ptImage.X / image.ActualWidth,
                yOffset = ptImage.Y / image.ActualHeight,
                Count = 1
            };

            OnMouseAction(args);
        }

        /// <summary>
        /// Repeats a wheel zoom from fractional offsets: they are scaled by this image's size and
        /// turned into screen coordinates, then count steps are applied in the direction of
        /// e.Delta.
        /// </summary>
        public void GrabPanel_MouseWheel(MouseWheelEventArgs e, double xOffset, double yOffset, int count)
        {
            Point pt = border.PointToScreen(new Point(0, 0));

            xOffset *= image.ActualWidth;
            yOffset *= image.ActualHeight;

            GrabPanel_MouseWheel_Mover(e, pt.X + xOffset, pt.Y + yOffset, count);
        }

        /// <summary>
        /// Ends a pan drag: drops mouse capture so image_MouseMove stops acting, and restores the
        /// arrow cursor set to a hand on button down.
        /// </summary>
        public void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            image.ReleaseMouseCapture();
            Mouse.OverrideCursor = Cursors.Arrow;

            MouseActionEventArgs args = new MouseActionEventArgs()
            {
                Action = MouseActionEnum.MouseLeftButtonUp,
                MouseArgs = e,
                xOffset = 0,
                yOffset = 0
            };

            OnMouseAction(args);
        }

        /// <summary>
        /// Mouse moves do nothing unless the image holds capture, which a left or right button down
        /// sets. An active overlay capture takes priority, tested in order region, column-row,
        /// single line; only when none is active does the move pan the image.
        /// </summary>
        public void image_MouseMove(object sender, MouseEventArgs e)
        {
            if (!image.IsMouseCaptured) return;

            // pt is in border coordinates, as the overlay lines and rectangles are; ptImage is in
            // the image element's own, untransformed coordinates, which the pixel conversions
            // need.
            Point pt = e.MouseDevice.GetPosition(border);
            Point ptImage = e.MouseDevice.GetPosition(image);
            if (ActiveHistogramCapture || ActiveRegionCapture)
            {
                SetHistogramRectangle(pt, ptImage, false);
                return;
            }

            if (ActiveColumnRowCapture)
            {
                SetColumnRowHistogramPoint((Image)sender, pt);
                SetHistogramColumnRow(ptImage);
                return;
            }

            if (ActiveSingleCapture)
            {
                SetSingleHistogramPoint((Image)sender, pt, false);
                SetHistogramSingle(ptImage);
                return;
            }

            // The mover expects screen coordinates, so the border's screen origin is added back
            // here and subtracted again inside it.
            Point p = border.PointToScreen(new Point(0, 0));
            image_MouseMove_Mover(p.X + pt.X, p.Y + pt.Y);

            MouseActionEventArgs args = new MouseActionEventArgs()
            {
                Action = MouseActionEnum.MouseMove,
                MouseArgs = e,

                xOffset = pt.X / border.ActualWidth,
                yOffset = pt.Y / border.ActualWidth,
            };

            OnMouseAction(args);
        }

        /// <summary>
        /// Repeats a pan from fractional offsets sent with MouseAction; the fractions are scaled by
        /// the border width and turned into screen coordinates before calling the same mover.
        /// </summary>
        public void image_MouseMove(MouseEventArgs e, double xOffset, double yOffset)
        {
            Point pt = border.PointToScreen(new Point(0, 0));

            xOffset *= border.ActualWidth;
            yOffset *= border.ActualWidth;

            image_MouseMove_Mover(pt.X + xOffset, pt.Y + yOffset);
        }

        /// <summary>
        /// Pans by drag delta: the new offset is origin1 plus how far the pointer moved from start.
        /// Example: origin1.X -50, start.X 100, pointer now at border x 130 gives OffsetX -20. The
        /// map rectangle moves the other way, scaled to the map. Both are clamped, overlays shift
        /// by the delta that survived clamping, and the scroll bars are updated.
        /// </summary>
        public void image_MouseMove_Mover(double xOffset, double yOffset)
        {
            Point p = border.PointToScreen(new Point(0, 0));

            Matrix m = image.RenderTransform.Value;
            double oldValueX = m.OffsetX;
            double oldValueY = m.OffsetY;
            m.OffsetX = origin1.X + (xOffset - p.X - start.X);
            m.OffsetY = origin1.Y + (yOffset - p.Y - start.Y);
            Matrix mapM = new Matrix();
            if (mapImage != null)
            {
                mapM = mapRectangle.RenderTransform.Value;
                // Ratio of the zoomed map rectangle to the border, taken along height for a wide
                // border and along width for a tall one, so a drag on the main image becomes a
                // proportional move on the map.
                double scale = border.ActualWidth >= border.ActualHeight ? (mapRectangle.Height * mapM.M11) / border.ActualHeight : (mapRectangle.Width * mapM.M11) / border.ActualWidth;
                mapM.OffsetX = mapOrigin.X - ((xOffset - p.X) * scale - mapStart.X);
                mapM.OffsetY = mapOrigin.Y - ((yOffset - p.Y) * scale - mapStart.Y);
            }

            // Clamping can undo part of the drag, so the delta for the overlays is taken only
            // after this call.
            KeepImageInsideBorder(ref m, ref mapM);

            // Actual movement after clamping; overlays are shifted by exactly this so they stay
            // over the same pixels.
            oldValueX = m.OffsetX - oldValueX;
            oldValueY = m.OffsetY - oldValueY;

            SetMatrixTransformImageList(m);
            SetMatrixTransformHistogramList(MouseActionEnum.MouseMove, null, 0, origin1.X - start.X, origin1.Y - start.Y, oldValueX, oldValueY);
            if (mapImage != null)
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);

            ShowColumnRowHistogram();
            ShowSingleHistogram();

            // AlreadyMoved stops the scroll-bar setters from calling back into the pan code while
            // the values are written here, which would start the move again.
            AlreadyMoved = true;
            double emptySpaceX = (border.ActualWidth - image.ActualWidth) / 2;
            double emptySpaceY = (border.ActualHeight - image.ActualHeight) / 2;
            // A scroll value is the negated offset relative to the centred layout position.
            // Example: border 800, image 600, so emptySpaceX 100; OffsetX -300 gives a scroll
            // value of 200.
            ScrollBarValueHorizontal = -1 * (m.OffsetX + emptySpaceX);
            ScrollBarValueVertical = -1 * (m.OffsetY + emptySpaceY);
            AlreadyMoved = false;
        }

        /// <summary>
        /// Starts a pan drag; it is ignored while the image already holds capture. It records the
        /// press point in border coordinates and the current offsets as origin1, which
        /// image_MouseMove_Mover measures from, then captures the mouse and shows the hand cursor.
        /// </summary>
        public void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (image != null && image.IsMouseCaptured) return;

            start = e.GetPosition(border);

            origin1.X = image.RenderTransform.Value.OffsetX;
            origin1.Y = image.RenderTransform.Value.OffsetY;

            image = (Image)sender;
            image.CaptureMouse();
            Mouse.OverrideCursor = Cursors.Hand;

            // When a map exists its own start point and origin are recorded so the map rectangle
            // can be dragged in step.
            if (mapImage != null)
            {
                mapRectangle = mapRectangleList[0];
                Matrix mapM = mapRectangle.RenderTransform.Value;

                // We can't assume the map image is the same size as the main image so...
                // First, we calulate the ratios of the map border to main image border
                double scale = border.ActualWidth >= border.ActualHeight ? (mapRectangle.Height * mapM.M11) / border.ActualHeight : (mapRectangle.Width * mapM.M11) / border.ActualWidth;
                // Then we apply the ratio to the click point to relatively position that click point 
                // with the current (z)oom factor on the map image
                mapStart = new Point(start.X * scale, start.Y * scale);

                mapOrigin.X = mapRectangle.RenderTransform.Value.OffsetX;
                mapOrigin.Y = mapRectangle.RenderTransform.Value.OffsetY;
            }

            // Press point is published as fractions of the border width for both axes.
            MouseActionEventArgs args = new MouseActionEventArgs()
            {
                Action = MouseActionEnum.MouseLeftButtonDown,
                MouseArgs = e,
                xOffset = start.X / border.ActualWidth,
                yOffset = start.Y / border.ActualWidth
            };

            OnMouseAction(args);
        }

        /// <summary>
        /// Repeats a drag start from fractional offsets: sets start and origin1 as the real handler
        /// does but captures nothing and raises no event.
        /// </summary>
        public void image_MouseLeftButtonDown(MouseButtonEventArgs e, double xOffset, double yOffset)
        {
            xOffset *= border.ActualWidth;
            yOffset *= border.ActualWidth;

            start = new Point(xOffset, yOffset);

            origin1.X = image.RenderTransform.Value.OffsetX;
            origin1.Y = image.RenderTransform.Value.OffsetY;

            if (mapImage != null)
            {
                Matrix mapM = mapRectangle.RenderTransform.Value;

                // We can't assume the map image is the same size as the main image so...
                // First, we calulate the ratios of the map border to main image border
                double scale = border.ActualWidth >= border.ActualHeight ? (mapRectangle.Height * mapM.M11) / border.ActualHeight : (mapRectangle.Width * mapM.M11) / border.ActualWidth;
                // Then we apply the ratio to the click point to relatively position that click point 
                // with the current (z)oom factor on the map image
                mapStart = new Point(start.X * scale, start.Y * scale);

                mapOrigin.X = mapRectangle.RenderTransform.Value.OffsetX;
                mapOrigin.Y = mapRectangle.RenderTransform.Value.OffsetY;
            }
        }

        /// <summary>
        /// Right press starts a histogram or profile gesture, only when AllowHistogram is set.
        /// Overlay transforms are reset, the press point is stored in border and element
        /// coordinates, and it is converted to frame pixels: with a 512 wide element and a 2048
        /// wide frame, x 100 maps to 400 plus the frame area's left edge. The analysis mode then
        /// decides which capture flag is set.
        /// </summary>
        public void image_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (AllowHistogram)
            {

                image = (Image)sender;

                // Zeroing the transforms means earlier wheel or pan shifts on the overlays do not
                // carry over into a new region, which is placed by Canvas position alone.
                foreach (var rec in histoRectangleList)
                {
                    Matrix m = rec.RenderTransform.Value;
                    rec.RenderTransform = new MatrixTransform(Matrix.Identity);
                }

                MouseActionEventArgs args = new MouseActionEventArgs()
                {
                    Action = MouseActionEnum.MouseRightButtonDown,
                    MouseArgs = e,

                    xOffset = 0,
                    yOffset = 0
                };

                startHistogramRect = e.GetPosition(border);
                startHistogram = e.GetPosition(image);

                OnMouseAction(args);

                // These locals hide the fields of the same name; without a frame the element size
                // stands in so the conversion below becomes one to one.
                double ImageWidth = currentFrame != null ? this.ImageWidth : image.ActualWidth;
                double ImageHeight = currentFrame != null ? this.ImageHeight : image.ActualHeight;
                double originX = currentFrame != null ? currentFrame.FrameAreaWH.UL.X : 0;
                double originY = currentFrame != null ? currentFrame.FrameAreaWH.UL.Y : 0;
                // Guarded against a zero element size, which gives the frame origin instead of a
                // division by zero.
                Point pImg = new Point(originX + (image.ActualWidth == 0 ? 0 : startHistogram.X * ImageWidth / image.ActualWidth),
                        originY + (image.ActualHeight == 0 ? 0 : startHistogram.Y * ImageHeight / image.ActualHeight));
                switch (mwvm.ImageAnalysisValue)
                {
                    // Region modes start a zero-sized rectangle at the press point that
                    // image_MouseMove grows; the column-row and single-line modes place their
                    // lines immediately.
                    case ControlPanelViewModel.ImageAnalysisEnum.HistogramRegion:
                        ActiveHistogramCapture = true;
                        mwvm.HistogramDefinedInImage(pImg, pImg, 0, 0, false);

                        foreach (var rec in histoRectangleList)
                        {
                            Canvas.SetLeft(rec, startHistogramRect.X);
                            Canvas.SetTop(rec, startHistogramRect.Y);
                            rec.Width = 0;
                            rec.Height = 0;
                            rec.Visibility = Visibility.Visible;
                        }
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.ColumnAndRowProfile:
                    case ControlPanelViewModel.ImageAnalysisEnum.ColumnAndRowHistogram:
                        ShowColumnRowHistogram();
                        SetColumnRowHistogramPoint((System.Windows.Controls.Image)sender, startHistogramRect);
                        SetHistogramColumnRow(startHistogram);
                        ActiveColumnRowCapture = true;
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.RegionProfile:
                    case ControlPanelViewModel.ImageAnalysisEnum.RegionHistogram:
                        ActiveRegionCapture = true;
                        foreach (var rec in histoRectangleList)
                        {
                            Canvas.SetLeft(rec, startHistogramRect.X);
                            Canvas.SetTop(rec, startHistogramRect.Y);
                            rec.Width = 0;
                            rec.Height = 0;
                            rec.Visibility = Visibility.Visible;
                        }
                        mwvm.HistogramDefinedInImage(pImg, pImg, 0, 0, false);
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.SingleLineProfile:
                    case ControlPanelViewModel.ImageAnalysisEnum.SingleLineHistogram:
                        ShowSingleHistogram();
                        SetSingleHistogramPoint((System.Windows.Controls.Image)sender, startHistogramRect, true);
                        // The single line starts as a point: the clamped press position just
                        // written to the second endpoint is copied to the first.
                        SingleHistogramLineValueY1 = SingleHistogramLineValueY2;
                        SingleHistogramLineValueX1 = SingleHistogramLineValueX2;
                        SetHistogramSingle(startHistogram);
                        ActiveSingleCapture = true;
                        break;
                }
                // Capture makes later moves and the right release come to this image even when the
                // pointer leaves it.
                image.CaptureMouse();
            }
        }

        /// <summary>
        /// Clamps p, in border coordinates, to the part of the border the transformed image covers
        /// and stores it as the crosshair's column x and row y. ptImage is where the element's own
        /// origin lands in the parent; after a flip or rotation that origin is a right or bottom
        /// corner, so those branches reach back by the zoomed size. Example: north, unflipped,
        /// ptImage.Y -40, height 500, M11 1, border 400 tall: y is held to 0 through 400.
        /// </summary>
        private void SetColumnRowHistogramPoint(Image imagePanel, Point p)
        {
            Point ptImage = image.TranslatePoint(new Point(0, 0), (UIElement)image.Parent);

            System.Windows.Media.Matrix m = image.RenderTransform.Value;

            if (ImageTopOrientation.north == currentTop)
            {
                RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + (imagePanel.ActualHeight * m.M11), border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - (imagePanel.ActualWidth * m.M11))), Math.Min(ptImage.X, border.ActualWidth));
                }
                else
                {
                    ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + (imagePanel.ActualWidth * m.M11), border.ActualWidth));
                }
            }
            else if (ImageTopOrientation.south == currentTop)
            {
                RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - (imagePanel.ActualHeight) * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min((ptImage.X + imagePanel.ActualWidth * m.M11), border.ActualWidth));
                }
                else
                {
                    ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - imagePanel.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                }
            }
            else if (ImageTopOrientation.east == currentTop)
            {
                ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - imagePanel.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - imagePanel.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                }
                else
                {
                    RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
            }
            else if (ImageTopOrientation.west == currentTop)
            {
                ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
                else
                {
                    RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - imagePanel.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                }
            }
        }

        /// <summary>
        /// Applies the same orientation-aware clamp and stores the result only as the second
        /// endpoint of the single-line overlay.
        /// </summary>
        private void SetSingleHistogramPoint(Image imagePanel, Point p)
        {
            Point ptImage = image.TranslatePoint(new Point(0, 0), (UIElement)image.Parent);

            System.Windows.Media.Matrix m = image.RenderTransform.Value;
            if (ImageTopOrientation.north == currentTop)
            {
                SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + (imagePanel.ActualHeight * m.M11), border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - (imagePanel.ActualWidth * m.M11))), Math.Min(ptImage.X, border.ActualWidth));
                }
                else
                {
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + (imagePanel.ActualWidth * m.M11), border.ActualWidth));
                }
            }
            else if (ImageTopOrientation.south == currentTop)
            {
                SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - (imagePanel.ActualHeight) * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min((ptImage.X + imagePanel.ActualWidth * m.M11), border.ActualWidth));
                }
                else
                {
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - imagePanel.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                }
            }
            else if (ImageTopOrientation.east == currentTop)
            {
                SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - imagePanel.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - imagePanel.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                }
                else
                {
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
            }
            else if (ImageTopOrientation.west == currentTop)
            {
                SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
                else
                {
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - imagePanel.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                }
            }
        }

        /// <summary>
        /// Same clamp as above; when isStart is set both endpoints get the clamped point so the
        /// line starts with zero length, otherwise only the second endpoint follows the pointer.
        /// </summary>
        private void SetSingleHistogramPoint(Image imagePanel, Point p, bool isStart)
        {
            Point ptImage = image.TranslatePoint(new Point(0, 0), (UIElement)image.Parent);

            System.Windows.Media.Matrix m = image.RenderTransform.Value;
            double xVal = 0, yVal = 0;

            if (ImageTopOrientation.north == currentTop)
            {
                yVal = (Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + (imagePanel.ActualHeight * m.M11), border.ActualHeight)));
                if (currentScaleX * currentScaleY < 0)
                {
                    xVal = (Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - (imagePanel.ActualWidth * m.M11))), Math.Min(ptImage.X, border.ActualWidth)));
                }
                else
                {
                    xVal = (Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + (imagePanel.ActualWidth * m.M11), border.ActualWidth)));
                }
            }
            else if (ImageTopOrientation.south == currentTop)
            {
                yVal = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - (imagePanel.ActualHeight) * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    xVal = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min((ptImage.X + imagePanel.ActualWidth * m.M11), border.ActualWidth));
                }
                else
                {
                    xVal = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - imagePanel.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                }
            }
            else if (ImageTopOrientation.east == currentTop)
            {
                xVal = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - imagePanel.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    yVal = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - imagePanel.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                }
                else
                {
                    yVal = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
            }
            else if (ImageTopOrientation.west == currentTop)
            {
                xVal = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    yVal = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
                else
                {
                    yVal = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - imagePanel.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                }
            }
            if (isStart)
            {
                SingleHistogramLineValueX1 = xVal;
                SingleHistogramLineValueY1 = yVal;

            }
            SingleHistogramLineValueX2 = xVal;
            SingleHistogramLineValueY2 = yVal;
        }

        /// <summary>
        /// Ends any overlay capture: all four flags are cleared, capture is released, and the
        /// overlay is computed once more at the release point with analyze set to true for region
        /// modes, so the final region is the one that gets analysed.
        /// </summary>
        public void image_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (AllowHistogram)
            {
                if (ActiveHistogramCapture || ActiveColumnRowCapture || ActiveRegionCapture || ActiveSingleCapture)
                {
                    ActiveHistogramCapture = false;
                    ActiveColumnRowCapture = false;
                    ActiveRegionCapture = false;
                    ActiveSingleCapture = false;

                    image.ReleaseMouseCapture();

                    Point pt = e.MouseDevice.GetPosition(border);
                    Point ptImage = e.MouseDevice.GetPosition(image);
                    Point p1 = border.PointToScreen(new Point(0, 0));
                    Point p2 = image.PointToScreen(new Point(0, 0));
                    switch (mwvm.ImageAnalysisValue)
                    {
                        case ControlPanelViewModel.ImageAnalysisEnum.HistogramRegion:
                            SetHistogramRectangle(pt, ptImage, true);
                            break;

                        case ControlPanelViewModel.ImageAnalysisEnum.ColumnAndRowProfile:
                        case ControlPanelViewModel.ImageAnalysisEnum.ColumnAndRowHistogram:
                            SetColumnRowHistogramPoint((Image)sender, pt);
                            SetHistogramColumnRow(ptImage);
                            break;

                        case ControlPanelViewModel.ImageAnalysisEnum.RegionProfile:
                        case ControlPanelViewModel.ImageAnalysisEnum.RegionHistogram:
                            SetHistogramRectangle(pt, ptImage, true);
                            break;

                        case ControlPanelViewModel.ImageAnalysisEnum.SingleLineProfile:
                        case ControlPanelViewModel.ImageAnalysisEnum.SingleLineHistogram:
                            SetSingleHistogramPoint((Image)sender, pt, false);
                            SetHistogramSingle(ptImage);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Draws an overlay from a region given in frame pixel coordinates, as if it had just been
        /// dragged. The corner is scaled into element coordinates and then into border coordinates.
        /// Example: UL.X 512 in a 2048 wide frame with a 512 wide element gives startHistogram.X
        /// 128; with M11 2 and the element 50 left of the border, startHistogramRect.X is 206.
        /// </summary>
        public void ApplyRegionDefinition(FliRectangleWH regionAreaWH)
        {

            // Clears any gesture in progress so a later mouse move cannot overwrite the region
            // placed here.
            ActiveHistogramCapture = false;
            ActiveColumnRowCapture = false;
            ActiveRegionCapture = false;
            ActiveSingleCapture = false;

            Point pt = new Point(0, 0);
            Point pImg = new Point(0, 0);

            Matrix m = image.RenderTransform.Value;
            // Overlay transforms are reset so the Canvas positions set below are the whole
            // placement.
            foreach (var rec in histoRectangleList)
            {
                m = rec.RenderTransform.Value;
                rec.RenderTransform = new MatrixTransform(Matrix.Identity);
            }

            m = image.RenderTransform.Value;
            Point p1 = border.PointToScreen(new Point(0, 0));
            Point p2 = image.PointToScreen(new Point(0, 0));

            double deltaX = (border.ActualWidth - image.ActualWidth * m.M11) / 2;
            double deltaY = (border.ActualHeight - image.ActualHeight * m.M11) / 2;
            if (currentRotate == 90 || currentRotate == 270)
            {
                deltaX = (border.ActualWidth - image.ActualWidth * m.M11) / 2;
                deltaY = (border.ActualHeight - image.ActualHeight * m.M11) / 2;
            }

            double ImageWidthTemp = currentFrame != null ? this.ImageWidth : image.ActualWidth;
            double ImageHeightTemp = currentFrame != null ? this.ImageHeight : image.ActualHeight;
            double originX = currentFrame != null ? currentFrame.FrameAreaWH.UL.X : 0;
            double originY = currentFrame != null ? currentFrame.FrameAreaWH.UL.Y : 0;
            // Uses the region's UL without the frame area origin, so the region is read as
            // relative to the shown image.
            startHistogram.X = (regionAreaWH.UL.X) / (ImageWidthTemp) * image.ActualWidth;
            startHistogram.Y = (regionAreaWH.UL.Y) / (ImageHeightTemp) * image.ActualHeight;
            startHistogramRect.X = (startHistogram.X) * m.M11 + p2.X - p1.X;
            startHistogramRect.Y = (startHistogram.Y) * m.M11 + p2.Y - p1.Y;
            foreach (var rec in histoRectangleList)
            {
                Canvas.SetLeft(rec, startHistogramRect.X);
                Canvas.SetTop(rec, startHistogramRect.Y);
                rec.Width = 0;
                rec.Height = 0;
                rec.Visibility = Visibility.Visible;
            }

            // Opposite corner, UL plus width and height, taken through the same pixel-to-element
            // scaling as the start corner.
            pImg.X = (regionAreaWH.UL.X + regionAreaWH.W) / (ImageWidthTemp) * image.ActualWidth;
            pImg.Y = (regionAreaWH.UL.Y + regionAreaWH.H) / (ImageHeightTemp) * image.ActualHeight;

            pt.X = pImg.X * m.M11 + p2.X - p1.X;
            pt.Y = pImg.Y * m.M11 + p2.Y - p1.Y;

            // Border point is held to the gap around the image and the element point to the zoomed
            // element size before being handed to the mode routines.
            pt.X = Math.Max(deltaX, pt.X);
            pt.Y = Math.Max(deltaY, pt.Y);
            pt.X = Math.Min(border.ActualWidth * m.M11 - deltaX, pt.X);
            pt.Y = Math.Min(border.ActualHeight * m.M11 - deltaY, pt.Y);

            pImg.X = Math.Max(0, pImg.X);
            pImg.Y = Math.Max(0, pImg.Y);
            pImg.X = Math.Min(image.ActualWidth * m.M11, pImg.X);
            pImg.Y = Math.Min(image.ActualHeight * m.M11, pImg.Y);
            switch (mwvm.ImageAnalysisValue)
            {
                case ControlPanelViewModel.ImageAnalysisEnum.HistogramRegion:
                    SetHistogramRectangle(pt, pImg, true);
                    break;

                case ControlPanelViewModel.ImageAnalysisEnum.ColumnAndRowProfile:
                case ControlPanelViewModel.ImageAnalysisEnum.ColumnAndRowHistogram:
                    SetColumnRowHistogramPoint(image, pt);
                    SetHistogramColumnRow(pImg);
                    break;

                case ControlPanelViewModel.ImageAnalysisEnum.RegionProfile:
                case ControlPanelViewModel.ImageAnalysisEnum.RegionHistogram:
                    SetHistogramRectangle(pt, pImg, true);
                    break;

                case ControlPanelViewModel.ImageAnalysisEnum.SingleLineProfile:
                case ControlPanelViewModel.ImageAnalysisEnum.SingleLineHistogram:
                    SetSingleHistogramPoint(image, pt, false);
                    SetHistogramSingle(pImg);
                    break;
            }
        }

        /// <summary>
        /// Repeats a scroll-bar move from fractions of the border width. start is set to oldValue
        /// and the mover is called at newValue on the scrolled axis, while the other axis gets the
        /// current offset for both, so only the scrolled axis moves, by newValue minus oldValue.
        /// </summary>
        public void image_ScrollBarMove(MouseActionEnum action, double oldValue, double newValue)
        {
            oldValue *= border.ActualWidth;
            newValue *= border.ActualWidth;

            if (action == MouseActionEnum.ScrollBarMoveHorizontal)
            {
                start = new Point(oldValue, image.RenderTransform.Value.OffsetY);
            }
            else
            {
                start = new Point(image.RenderTransform.Value.OffsetX, oldValue);
            }
            origin1.X = image.RenderTransform.Value.OffsetX;
            origin1.Y = image.RenderTransform.Value.OffsetY;

            if (mapImage != null)
            {
                Matrix mapM = mapRectangle.RenderTransform.Value;

                // We can't assume the map image is the same size as the main image so...
                // First, we calulate the ratios of the map border to main image border
                double scale = border.ActualWidth >= border.ActualHeight ? (mapRectangle.Height * mapM.M11) / border.ActualHeight : (mapRectangle.Width * mapM.M11) / border.ActualWidth;
                // Then we apply the ratio to the click point to relatively position that click point 
                // with the current (z)oom factor on the map image
                mapStart = new Point(start.X * scale, start.Y * scale);

                mapOrigin.X = mapRectangle.RenderTransform.Value.OffsetX;
                mapOrigin.Y = mapRectangle.RenderTransform.Value.OffsetY;
            }

            Point p = border.PointToScreen(new Point(0, 0));
            if (action == MouseActionEnum.ScrollBarMoveHorizontal)
            {
                image_MouseMove_Mover(p.X + newValue, p.Y + image.RenderTransform.Value.OffsetY);
            }
            else
            {
                image_MouseMove_Mover(p.X + image.RenderTransform.Value.OffsetX, p.Y + newValue);
            }
        }

        /// <summary>
        /// Runs when ScrollBarValueHorizontal changes and AlreadyMoved is false, that is from the
        /// user and not from code syncing the bar. Values arrive negated, so moving the bar from
        /// 100 to 150 pans by -50 and the image slides left. The move is then published as
        /// fractions of the border width.
        /// </summary>
        private void image_ScrollBarMove_Horizontal(double oldValue, double newValue)
        {
            if (!AlreadyMoved)
            {
                start = new Point(oldValue, image.RenderTransform.Value.OffsetY);

                origin1.X = image.RenderTransform.Value.OffsetX;
                origin1.Y = image.RenderTransform.Value.OffsetY;

                if (mapImage != null)
                {
                    Matrix mapM = mapRectangle.RenderTransform.Value;

                    // We can't assume the map image is the same size as the main image so...
                    // First, we calulate the ratios of the map border to main image border
                    double scale = border.ActualWidth >= border.ActualHeight ? (mapRectangle.Height * mapM.M11) / border.ActualHeight : (mapRectangle.Width * mapM.M11) / border.ActualWidth;
                    // Then we apply the ratio to the click point to relatively position that click point 
                    // with the current (z)oom factor on the map image
                    mapStart = new Point(start.X * scale, start.Y * scale);

                    mapOrigin.X = mapRectangle.RenderTransform.Value.OffsetX;
                    mapOrigin.Y = mapRectangle.RenderTransform.Value.OffsetY;
                }

                Point pt = border.PointToScreen(new Point(0, 0));

                image_MouseMove_Mover(pt.X + newValue, pt.Y + image.RenderTransform.Value.OffsetY);

                MouseActionEventArgs args = new MouseActionEventArgs()
                {
                    Action = MouseActionEnum.ScrollBarMoveHorizontal,
                    MouseArgs = null,
                    xOffset = oldValue / border.ActualWidth,
                    yOffset = newValue / border.ActualWidth
                };
                OnMouseAction(args);
            }
        }

        /// <summary>
        /// Vertical counterpart: start and the mover's target differ only in y, so the horizontal
        /// offset is untouched.
        /// </summary>
        private void image_ScrollBarMove_Vertical(double oldValue, double newValue)
        {
            if (!AlreadyMoved)
            {
                start = new Point(image.RenderTransform.Value.OffsetX, oldValue);

                origin1.X = image.RenderTransform.Value.OffsetX;
                origin1.Y = image.RenderTransform.Value.OffsetY;

                if (mapImage != null)
                {
                    Matrix mapM = mapRectangle.RenderTransform.Value;

                    // We can't assume the map image is the same size as the main image so...
                    // First, we calulate the ratios of the map border to main image border
                    double scale = border.ActualWidth >= border.ActualHeight ? (mapRectangle.Height * mapM.M11) / border.ActualHeight : (mapRectangle.Width * mapM.M11) / border.ActualWidth;
                    // Then we apply the ratio to the click point to relatively position that click point 
                    // with the current (z)oom factor on the map image
                    mapStart = new Point(start.X * scale, start.Y * scale);

                    mapOrigin.X = mapRectangle.RenderTransform.Value.OffsetX;
                    mapOrigin.Y = mapRectangle.RenderTransform.Value.OffsetY;
                }

                Point pt = border.PointToScreen(new Point(0, 0));

                image_MouseMove_Mover(pt.X + image.RenderTransform.Value.OffsetX, pt.Y + newValue);

                MouseActionEventArgs args = new MouseActionEventArgs()
                {
                    Action = MouseActionEnum.ScrollBarMoveVertical,
                    MouseArgs = null,
                    xOffset = oldValue / border.ActualWidth,
                    yOffset = newValue / border.ActualWidth
                };
                OnMouseAction(args);
            }
        }

        /// <summary>
        /// Reports the pixel under the pointer. The position is scaled to frame pixels and held to
        /// 0 through size minus 1; pre-dummy rows are added when the shown image excludes dummy
        /// data, so the right pixel is read. Example: 512 wide element, 2048 wide frame, x 100.3
        /// gives 401.2, read at column 401.
        /// </summary>
        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            Point pt = e.MouseDevice.GetPosition(image);
            if (currentFrame != null)
            {
                double X = Math.Min(this.ImageWidth - 1, Math.Max(0, pt.X * this.ImageWidth / image.ActualWidth));
                double Y = Math.Min(this.ImageHeight - 1, Math.Max(0, pt.Y * this.ImageHeight / image.ActualHeight));
                double tempY = Y;
                if (!fliProCameraManager.ImageAndDummyData)
                    tempY += currentFrame.FrameMetaData != null ? currentFrame.FrameMetaData.PreDummyRows : 0;
                var pixel = currentFrame.GetPixel(ImageType, Convert.ToInt32(Math.Floor(X)), Convert.ToInt32(Math.Floor(tempY)));
                // With shifted averaging the stored value is divided by 16 and shown with one
                // decimal unless raw data is requested; otherwise it is shown as a whole number.
                string MouseValue = currentFrame.FrameMetaData != null && currentFrame.FrameMetaData.UseShiftedAveraging ?
                        (fliProCameraManager.ShowRawPixelData ? pixel.ToString("0") : (pixel / 16.0).ToString("0.0"))
                        : pixel.ToString("0");
                double posImageX = X, posImageY = Y;
                if (currentFrame.FrameMetaData != null)
                {
                    // Shown position is offset by the metadata's start column and row, while the
                    // pixel read above used the unshifted position.
                    posImageX += currentFrame.FrameMetaData.ImageStartColumn;
                    posImageY += currentFrame.FrameMetaData.ImageStartRow;
                }
                mwvm.MouseMovedInImage(new Point(X, Y), new Point(posImageX, posImageY), MouseValue);
            }
            else
                mwvm.MouseMovedInImage(pt, pt, "0");
        }

        // Handles ZoomFactor_ValueChanged from the zoom combo box.
        // It takes the new value and converts it to an equivilant mousewheel action. This
        // centralizes the zoom logic to one place so there is only one set of zoom limits.
        public void Zoom_ValueChanged(Image image, RoutedPropertyChangedEventArgs<double> zoom)
        {
            // Create a mouse event point that is directed at the center of the ImagePanel bottom
            Point ptClick = new Point(this.border.ActualWidth / 2, this.border.ActualHeight / 2);
            // Screen origin of the border; the mover subtracts it again, so the zoom centre is the
            // border's middle.
            Point ptBorder = border.PointToScreen(new Point(0, 0));
            // Synthetic wheel event: only the sign of Delta is used downstream, and the size of
            // the change in the zoom box becomes the step count. Example: moving from 3 to 5 gives
            // Delta 1 and Count 2, two 1.1 zoom-in steps.
            MouseWheelEventArgs mEvent = new MouseWheelEventArgs(InputManager.Current.PrimaryMouseDevice, 10, zoom.NewValue > zoom.OldValue ? 1 : -1);
            MouseActionEventArgs args = new MouseActionEventArgs()
            {
                Action = MouseActionEnum.MouseWheel,
                MouseArgs = mEvent,
                xOffset = ptClick.X / border.ActualWidth,
                yOffset = ptClick.Y / border.ActualHeight,
                Count = Convert.ToInt32(Math.Abs(zoom.NewValue - zoom.OldValue)),
            };

            // useCenter true makes the overlay rectangles scale about the border centre instead of
            // the current mouse position.
            GrabPanel_MouseWheel_Mover(mEvent, ptBorder.X + ptClick.X, ptBorder.Y + ptClick.Y, args.Count, true);
            OnMouseAction(args);
        }

        /// <summary>
        /// Mirrors the image horizontally while keeping the same part in view. The offset is
        /// reflected across the unzoomed width: newX = w - x - w * M11. Example: w 500, M11 2,
        /// OffsetX -200 gives -300. Width and height swap at 90 and 270 degrees. The map rectangle
        /// is mirrored inside the map border the same way.
        /// </summary>
        public void FlipLeftToRight()
        {
            Matrix m = image.RenderTransform.Value;
            double currentImageWidth = GetCurrentImageWidth();

            double tempX = currentImageWidth - m.OffsetX - currentImageWidth * m.M11;
            double tempY = m.OffsetY;
            double mapX = 0, mapY = 0;
            Matrix mapM = new Matrix();

            // A horizontal mirror only changes which side the top faces when the top points east
            // or west; north and south stay as they are.
            if (currentTop == ImageTopOrientation.east)
            {
                currentTop = ImageTopOrientation.west;
            }
            else if (currentTop == ImageTopOrientation.west)
            {
                currentTop = ImageTopOrientation.east;
            }

            if (mapImage != null)
            {
                mapM = mapRectangle.RenderTransform.Value;
                mapX = mapBorder.ActualWidth - (mapRectangle.Width * mapM.M11 + mapM.OffsetX);
                mapY = mapM.OffsetY;
            }

            currentScaleX *= -1;

            // The flipped layout transform is applied before the new offsets, so the offsets are
            // set against the flipped element.
            SetTransformations();

            m.OffsetX = tempX;
            m.OffsetY = tempY;
            SetMatrixTransformImageList(m);

            if (mapImage != null)
            {
                mapM.OffsetX = mapX;
                mapM.OffsetY = mapY;
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }

            ShowColumnRowHistogram();
            ShowSingleHistogram();

            // Scroll values are resynced under AlreadyMoved so their setters do not pan a second
            // time.
            AlreadyMoved = true;
            double emptySpaceX = (border.ActualWidth - image.ActualWidth) / 2;
            double emptySpaceY = (border.ActualHeight - image.ActualHeight) / 2;
            ScrollBarValueHorizontal = -1 * (m.OffsetX + emptySpaceX);
            ScrollBarValueVertical = -1 * (m.OffsetY + emptySpaceY);
            AlreadyMoved = false;
        }

        /// <summary>
        /// Vertical counterpart of FlipLeftToRight: y is reflected across the unzoomed height, newY
        /// = h - y - h * M11, x is kept, north and south swap, and the map rectangle is mirrored
        /// vertically.
        /// </summary>
        public void FlipTopToBottom()
        {
            Matrix m = image.RenderTransform.Value;
            double currenImageHeight = GetCurrentImageHeight();

            double tempX = m.OffsetX;
            double tempY = currenImageHeight - m.OffsetY - currenImageHeight * m.M11;

            double mapX = 0, mapY = 0;
            Matrix mapM = new Matrix();

            if (currentTop == ImageTopOrientation.north)
            {
                currentTop = ImageTopOrientation.south;
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                currentTop = ImageTopOrientation.north;
            }

            if (mapImage != null)
            {
                mapM = mapRectangle.RenderTransform.Value;
                mapX = mapM.OffsetX;
                mapY = mapBorder.ActualHeight - (mapRectangle.Height * mapM.M11 + mapM.OffsetY);
            }

            currentScaleY *= -1;
            SetTransformations();

            m.OffsetX = tempX;
            m.OffsetY = tempY;
            SetMatrixTransformImageList(m);

            if (mapImage != null)
            {
                mapM.OffsetX = mapX;
                mapM.OffsetY = mapY;
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }

            ShowColumnRowHistogram();
            ShowSingleHistogram();

            AlreadyMoved = true;
            double emptySpaceX = (border.ActualWidth - image.ActualWidth) / 2;
            double emptySpaceY = (border.ActualHeight - image.ActualHeight) / 2;
            ScrollBarValueHorizontal = -1 * (m.OffsetX + emptySpaceX);
            ScrollBarValueVertical = -1 * (m.OffsetY + emptySpaceY);
            AlreadyMoved = false;
        }

        /// <summary>
        /// Returns to the initial view: no rotation or flips, identity pan and zoom, map stroke 2,
        /// top north.
        /// </summary>
        public void ResetImage()
        {
            currentRotate = 0;
            currentScaleX = 1;
            currentScaleY = 1;
            SetMatrixTransformImageList(Matrix.Identity);
            if (mapImage != null)
            {
                SetMatrixTransformRectangleList(Matrix.Identity, 2);
                mapRectangle.StrokeThickness = 2;
            }
            SetTransformations();
            currentTop = ImageTopOrientation.north;
            // Forces layout so ActualWidth and ActualHeight match the unrotated element before the
            // overlays and scroll ranges are recomputed from them.
            image.UpdateLayout();
            ShowColumnRowHistogram();
            ShowSingleHistogram();
            Matrix m = image.RenderTransform.Value;
            MaxImageHeight = image.ActualHeight * m.M11 <= border.ActualHeight ? 0 : image.ActualHeight * m.M11 - border.ActualHeight;
            MaxImageWidth = image.ActualWidth * m.M11 <= border.ActualWidth ? 0 : image.ActualWidth * m.M11 - border.ActualWidth;

            // Count 1 matches what UnwindMatrix gives for the identity matrix.
            ZoomActionEventArgs args = new ZoomActionEventArgs()
            {
                Count = 1
            };
            OnZoomAction(args);
        }

        /// <summary>
        /// Turns the view by 90 degrees. The offsets are rotated with the image: new x is h - y - h
        /// * M11 and new y is the old x, so the same area stays in view. With one axis mirrored the
        /// stored angle goes down by 90 instead of up, because rotation is applied before the
        /// mirroring scale and the image would otherwise turn the other way on screen.
        /// </summary>
        public void RotateImage(double rotationAngle)
        {
            Matrix m = image.RenderTransform.Value;
            double currenImageHeight = GetCurrentImageHeight();

            double tempX = currenImageHeight - m.OffsetY - currenImageHeight * m.M11;

            double tempY = m.OffsetX;

            double mapX = 0, mapY = 0;
            Matrix mapM = new Matrix();

            if (mapImage != null)
            {
                mapM = mapRectangle.RenderTransform.Value;
                mapX = mapBorder.ActualHeight - (mapRectangle.Height * mapM.M11 + mapM.OffsetY);
                mapY = mapM.OffsetX;
            }

            if (currentScaleX * currentScaleY > 0)
            {
                currentRotate += 90;
            }
            else
            {
                currentRotate -= 90;
            }
            // The angle is kept in 0..270, as checks elsewhere test only 90 and 270.
            currentRotate %= 360;
            // C# % keeps the sign of the left operand, so -90 % 360 is -90; adding 360 brings it
            // to 270.
            if (currentRotate < 0) currentRotate += 360;

            SetTransformations();

            // Top orientation always steps clockwise, whatever the flip state, matching the
            // on-screen turn.
            if (ImageTopOrientation.north == currentTop)
            {
                currentTop = ImageTopOrientation.east;
            }
            else if (ImageTopOrientation.east == currentTop)
            {
                currentTop = ImageTopOrientation.south;
            }
            else if (ImageTopOrientation.south == currentTop)
            {
                currentTop = ImageTopOrientation.west;
            }
            else if (ImageTopOrientation.west == currentTop)
            {
                currentTop = ImageTopOrientation.north;
            }

            m.OffsetX = tempX;
            m.OffsetY = tempY;
            // The rotated element has a different footprint, so the new offsets are clamped again
            // before being applied.
            KeepImageInsideBorder(ref m, ref mapM);
            SetMatrixTransformImageList(m);

            if (mapImage != null)
            {
                mapM.OffsetX = mapX;
                mapM.OffsetY = mapY;
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }

            ShowColumnRowHistogram();
            ShowSingleHistogram();

            AlreadyMoved = true;
            double emptySpaceX = Math.Max(0, (border.ActualWidth - image.ActualWidth * m.M11) / 2);
            double emptySpaceY = Math.Max(0, (border.ActualHeight - image.ActualHeight * m.M11) / 2);
            // Scroll values are written only when the zoomed width overhangs the border, otherwise
            // they are left as they were.
            if (image.ActualWidth * m.M11 > border.ActualWidth)
            {
                ScrollBarValueHorizontal = -1 * (m.OffsetX + emptySpaceX);
                ScrollBarValueVertical = -1 * (m.OffsetY + emptySpaceY);
            }
            AlreadyMoved = false;
        }

        /// <summary>
        /// Builds one rotate-then-scale group and sets it as the LayoutTransform of every image and
        /// map image, so the panel lays out the rotated and mirrored bounds while pan and zoom stay
        /// in RenderTransform. One group instance is shared by all of them.
        /// </summary>
        private void SetTransformations()
        {
            TransformGroup tfg = new TransformGroup();
            tfg.Children.Add(new RotateTransform(currentRotate));
            tfg.Children.Add(new ScaleTransform() { ScaleX = currentScaleX, ScaleY = currentScaleY });
            foreach (var img in imageList)
            {
                img.LayoutTransform = tfg;
            }
            if (mapImage != null)
            {
                foreach (var img in mapImageList)
                {
                    img.LayoutTransform = tfg;
                }
            }
        }

        /// <summary>
        /// Hides the region overlays while a grab is running and, in HistogramRegion mode with a
        /// frame, tells the main view model, passing whether any overlay had been visible. While
        /// the grab is paused nothing changes, so the last region stays on screen.
        /// </summary>
        public void ClearHistogramRectangle(bool mouseClick = false)
        {
            bool histogramDefined = false;
            if (!fliProCameraManager.GrabPaused)
            {
                foreach (var rec in histoRectangleList)
                {
                    if (rec.Visibility == Visibility.Visible)
                    {
                        rec.Visibility = Visibility.Collapsed;
                        histogramDefined = true;
                    }
                }

                if (currentFrame != null && mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.HistogramRegion)
                {
                    mwvm.HistogramDefinedInImage(new Point(0, 0), new Point(0, 0), 0, 0, histogramDefined, true);
                }
            }
        }

        /// <summary>
        /// Releases the Direct2D brush, effect, crop effect and bitmap of a known sender and nulls
        /// their slots; an unknown sender is ignored. The sender stays in SenderList, so a later
        /// InitializeD3Image finds a null bitmap and builds new resources in the same slot.
        /// </summary>
        public void DisposeDeviceResources(object sender, EventArgs args)
        {
            int i = GetSenderIndex(sender, false);
            if (i >= 0)
            {
                _brush[i].Dispose();
                _brush[i] = null;
                _effect[i].Dispose();
                _effect[i] = null;
                _cropEffect[i].Dispose();
                _cropEffect[i] = null;
                _bitmap[i].Dispose();
                _bitmap[i] = null;
            }
        }

        /// <summary>
        /// Used for a new frame on the Direct2D path once a render context has been registered for
        /// the sender: resources are checked against the frame size, the dirty flag makes the next
        /// Render copy pixels, and a render is queued.
        /// </summary>
        public void FillBitmap(object sender)
        {
            int i = GetSenderIndex(sender, false);
            if (i >= 0 && GetRenderContext.Count > i && GetRenderContext[i] != null)
            {
                InitializeD3Image(sender, null);

                _updateNeeded[i] = true;
                RequestRender(sender);
            }
        }

        public FliFrame GetImageFrame()
        {
            return currentFrame;
        }

        /// <summary>
        /// Pixel height of the current image type as last cached in ImageHeight, or the element
        /// height truncated to int when no frame is loaded.
        /// </summary>
        public int GetImageHeight()
        {
            if (currentFrame != null)
                return ImageHeight;
            else
                return (int)image.ActualHeight;
        }

        public int GetImageWidth()
        {
            if (currentFrame != null)
                return ImageWidth;
            else
                return (int)image.ActualWidth;
        }

        /// <summary>
        /// Looks the sender up with createNew set, so an unknown sender is registered and gets the
        /// initial scale of 1.0.
        /// </summary>
        public double GetBitmapScale(object sender)
        {
            int i = GetSenderIndex(sender, true);
            if (i < 0)
                return 1.0;
            return _bitmapScale[i];
        }

        /// <summary>
        /// Zoom level from the current image's M11 through UnwindMatrix; 1 when no image is set.
        /// </summary>
        public int GetZoomFactor()
        {
            int currentZoom = 1;
            if (image != null)
            {
                Matrix m = image.RenderTransform.Value;
                currentZoom = UnwindMatrix(m);
            }
            return currentZoom;
        }

        /// <summary>
        /// Zero size until the sender has a real native bitmap, since the placeholders wrap a zero
        /// pointer.
        /// </summary>
        public Size GetBitmapSize(object sender)
        {
            int i = GetSenderIndex(sender, true);
            double width = 0;
            double height = 0;

            if (i >= 0 && _bitmap[i] != null)
            {
                if (_bitmap[i].NativePointer.ToInt64() != 0)
                {
                    width = _bitmap[i].Size.Width;
                    height = _bitmap[i].Size.Height;
                }
            }
            return new Size(width, height);
        }

        /// <summary>
        /// Also refreshes the ImageWidth and ImageHeight fields; without a frame both fall back to
        /// 2048.
        /// </summary>
        public Size GetImageSize()
        {
            if (currentFrame != null)
            {
                ImageWidth = currentFrame.GetPixelArrayWidth(ImageType);
                ImageHeight = currentFrame.GetPixelArrayHeight(ImageType);
            }
            else
            {
                ImageWidth = 2048;
                ImageHeight = 2048;
            }

            return new Size(ImageWidth, ImageHeight);
        }

        /// <summary>
        /// Handles a resize of the grid that hosts the image: the smaller of the new width and
        /// height becomes ImageSize, the passed border and image become current, the map rectangle
        /// is resized, and the pan and map transforms are clamped and applied. Example: border
        /// 800x600 and map border 200x150 give mapScale 150/600 = 0.25, so a 600x600 image gets a
        /// 150x150 map rectangle.
        /// </summary>
        public void ImageGrid_SizeChanged(object sender, Border borderPanel, Image imagePanel, double newWidth, double newHeight)
        {
            Matrix mapM = new Matrix();

            double minimumAvailableHeightOrWidth = Math.Min(newWidth, newHeight);
            ImageSize = minimumAvailableHeightOrWidth;
            image = imagePanel;
            border = borderPanel;

            if (mapImage != null)
            {
                mapM = mapRectangle.RenderTransform.Value;
                double mapScale = border.ActualWidth >= border.ActualHeight ? mapBorder.ActualHeight / border.ActualHeight : mapBorder.ActualWidth / border.ActualWidth;
                mapRectangle.Height = mapScale * image.ActualHeight;
                mapRectangle.Width = mapScale * image.ActualWidth;
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }

            Matrix m = image.RenderTransform.Value;

            // Calculate map image rectangle transforms
            mapM = SetRectangle(m);

            // If it's not square, keep the image on the screen by re-positioning
            KeepImageInsideBorder(ref m, ref mapM);

            SetMatrixTransformImageList(m);
            if (mapRectangle != null)
            {
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }

            ShowColumnRowHistogram();
            ShowSingleHistogram();

            MaxImageHeight = image.ActualHeight * m.M11 <= border.ActualHeight ? 0 : image.ActualHeight * m.M11 - border.ActualHeight;
            MaxImageWidth = image.ActualWidth * m.M11 <= border.ActualWidth ? 0 : image.ActualWidth * m.M11 - border.ActualWidth;

            AlreadyMoved = true;
            double emptySpaceX = (border.ActualWidth - image.ActualWidth) / 2;
            double emptySpaceY = (border.ActualHeight - image.ActualHeight) / 2;
            ScrollBarValueHorizontal = -1 * (m.OffsetX + emptySpaceX);
            ScrollBarValueVertical = -1 * (m.OffsetY + emptySpaceY);
            AlreadyMoved = false;
        }

        public void ImageGrid_SizeChanged()
        {
        }

        /// <summary>
        /// Creates or recreates the sender's Direct2D resources whenever its bitmap is missing, has
        /// no native object, or differs in size from the current frame image (2048 square without a
        /// frame). The chain is bitmap, Gray16ImageEffect, then a Crop clipped to the image
        /// rectangle, which Render draws. The dirty flag is set so the new bitmap is filled on the
        /// next render.
        /// </summary>
        public void InitializeD3Image(object sender, EventArgs args)
        {
            int i = GetSenderIndex(sender, true);
            if (i >= 0)
            {
                var context = GetRenderContext[i]();

                if (currentFrame != null)
                {
                    ImageWidth = currentFrame.GetPixelArrayWidth(ImageType);
                    ImageHeight = currentFrame.GetPixelArrayHeight(ImageType);
                }
                else
                {
                    ImageWidth = 2048;
                    ImageHeight = 2048;
                }
                var newSize = new Size2(ImageWidth, ImageHeight);

                if (_bitmap[i] == null
                    || _bitmap[i].NativePointer.ToInt64() == 0
                    || _bitmap[i].Size.Width != ImageWidth
                    || _bitmap[i].Size.Height != ImageHeight
                    )
                {
                    // A target bitmap in the context's pixel format at 96 dpi, so one bitmap pixel
                    // maps to one device-independent unit.
                    var bp = new BitmapProperties1(context.PixelFormat, 96, 96, BitmapOptions.Target);
                    _bitmap[i] = new Bitmap1(context, newSize, bp);

                    // The custom effect is registered with the shared factory once per process, as
                    // the flag is static.
                    if (!_effectRegistered)
                    {
                        ImagePanel.MyFactory1.RegisterEffect<Gray16ImageEffect>();
                        _effectRegistered = true;
                    }

                    _effect[i] = new Effect<Gray16ImageEffect>(context);
                    _effect[i].SetInput(0, _bitmap[i], true);

                    // _cropEffect gets no slot in GetSenderIndex, so the slot is appended here on
                    // first creation and replaced later.
                    if (_cropEffect.Count <= i)
                    {
                        _cropEffect.Add(new Crop(context)
                        {
                            Rectangle = new RawVector4(0, 0, ImageWidth, ImageHeight)
                        });
                    }
                    else
                    {
                        _cropEffect[i] = new Crop(context)
                        {
                            Rectangle = new RawVector4(0, 0, ImageWidth, ImageHeight)
                        };
                    }
                    _cropEffect[i].SetInputEffect(0, _effect[i], true);
                    // Opaque red brush, components in red, green, blue, alpha order.
                    _brush[i] = new SolidColorBrush(context, new RawColor4(1, 0f, 0f, 1.0f));

                    _updateNeeded[i] = true;
                }
            }
        }

        /// <summary>
        /// Registers or replaces the render context getter, dispatcher and render-request callback
        /// for a sender, registering the sender if it is new. These must be set before FillBitmap,
        /// Render or RequestRender run for it.
        /// </summary>
        public void InitializeD3Parameters(object sender, GetRenderContextDelegate getRenderContext, Dispatcher d3Dispatcher, D3RequestRenderDelegate d3RequestRender)
        {
            int i = GetSenderIndex(sender, true);
            if (i >= 0)
            {
                if (GetRenderContext.Count > i)
                    GetRenderContext[i] = getRenderContext;
                else
                    GetRenderContext.Add(getRenderContext);
                if (D3Dispatcher.Count > i)
                    D3Dispatcher[i] = d3Dispatcher;
                else
                    D3Dispatcher.Add(d3Dispatcher);
                if (D3RequestRender.Count > i)
                    D3RequestRender[i] = d3RequestRender;
                else
                    D3RequestRender.Add(d3RequestRender);
            }
        }

        /// <summary>
        /// On the Direct2D path the passed bitmap is ignored and FillBitmapAction is raised;
        /// otherwise it becomes FliImageSource.
        /// </summary>
        public void InitializeSource(BitmapImage image)
        {
            if (fliProCameraManager.USE_D3D11_IMAGE)
                OnFillBitmapAction(new EventArgs());
            else
                FliImageSource = image;
        }

        public ImageSettings GetImageSettings()
        {
            var imageSettings = new ImageSettings()
            {
                Title = this.Title,
                ImageType = this.ImageType,
                Source = this.FliImageSource,
                D3DSource = this.D3DImageSource
            };
            return imageSettings;
        }

        /// <summary>
        /// Redraws the current frame with the current ImageType, without changing the title; does
        /// nothing when no frame is set. The size fields are refreshed first, then the Direct2D
        /// path is signalled or the WPF bitmap is rewritten.
        /// </summary>
        public void RefreshImageFrame()
        {
            if (currentFrame == null)
                return;

            var start = System.DateTime.Now;

            int startx = currentFrame.GetPixelArrayOriginX(ImageType);
            int starty = currentFrame.GetPixelArrayOriginY(ImageType);
            ImageWidth = currentFrame.GetPixelArrayWidth(ImageType);
            ImageHeight = currentFrame.GetPixelArrayHeight(ImageType);
            int stride = currentFrame.GetStride(ImageType);

            if (fliProCameraManager.USE_D3D11_IMAGE)
                OnFillBitmapAction(new EventArgs());
            else
            {
                // Get the raw pixel data from the frame object
                byte[] bitmapArray = currentFrame.GetTransformedPixelArrayForDisplay(ImageType);
                var pixelFormat = PixelFormats.Gray8;

                if (bitmapArray != null && bitmapArray.Length > 0)
                {
                    // The existing source is reused when its size still matches, so a refresh
                    // writes into the same bitmap instead of allocating a new one.
                    var bitmap = (WriteableBitmap)FliImageSource;

                    if (bitmap == null || bitmap.PixelWidth != ImageWidth || bitmap.PixelHeight != ImageHeight)
                        bitmap = new WriteableBitmap(ImageWidth, ImageHeight, 96, 96, pixelFormat, null);

                    // startx is passed as the offset into bitmapArray at which copying starts.
                    bitmap.WritePixels(new Int32Rect(0, 0, this.ImageWidth, this.ImageHeight), bitmapArray, stride, startx);
                    FliImageSource = bitmap;
                }
                else
                {
                    FliImageSource = null;
                    fliProCameraManager.DisplayCamera.LogEvent("RefreshImageFrame. Null bitmapArray. FrameNumber = " + currentFrame.FrameNumber.ToString() + "(SFN=" + currentFrame.StaticFrameNumber.ToString() + ")");
                }
                // Elapsed time since the start of the method, logged as seconds and milliseconds.
                var span = System.DateTime.Now - start;
                fliProCameraManager.DisplayCamera.LogEvent("Display time: " + span.Seconds.ToString("00") + "." + span.Milliseconds.ToString("000") + "(SFN=" + currentFrame.StaticFrameNumber.ToString() + ")");
            }
        }

        /// <summary>
        /// Registers a panel's image, border, map parts and overlay rectangle. Overlay coordinates
        /// are reset to span the element, each list gets the new entry, and the single-value fields
        /// (image, border, mapBorder, mapRectangle, histoRectangle) take this call's arguments.
        /// </summary>
        public void RegisterImage(Image img, Border bdr, Image mapImg, Border mapBdr, Rectangle mapRec, Rectangle histoRec)
        {
            image = img;

            // The column line runs the full element height and the row line the full width until a
            // point is picked.
            ColumnHistogramBottomValue = image.ActualHeight;
            ColumnHistogramTopValue = 0;
            ColumnHistogramXValue = 0;

            RowHistogramLeftValue = 0;
            RowHistogramRightValue = image.ActualWidth;
            RowHistogramYValue = 0;

            SingleHistogramLineValueX1 = 0;
            SingleHistogramLineValueY1 = 0;
            SingleHistogramLineValueX2 = 0;
            SingleHistogramLineValueY2 = 0;

            imageList.Add(img);
            border = bdr;
            mapImage = mapImg;
            if (mapImg != null)
            {
                // The overview shows this view model's image, as the image panel does.
                mapImg.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("FliImageSource") { Source = this });
                if (mapImageList == null)
                    mapImageList = new List<Image>();
                mapImageList.Add(mapImg);
            }
            mapBorder = mapBdr;
            mapRectangle = mapRec;
            mapRectangleList.Add(mapRec);

            histoRectangle = histoRec;
            histoRectangleList.Add(histoRec);
        }

        public void RegisterHistogramPanel(HistogramPanel pnl)
        {
        }

        /// <summary>
        /// Draws a sender's image into the context. When the dirty flag is set, the frame's 16-bit
        /// pixels for the current image type are widened to 32 bits and copied into the bitmap with
        /// a pitch of width times 4 bytes; then the crop effect output is drawn with linear
        /// interpolation. With no frame it returns before drawing.
        /// </summary>
        public void Render(object sender, EventArgs args)
        {
            int index = GetSenderIndex(sender, false);
            if (index >= 0)
            {
                var context = GetRenderContext[index]();

                if (currentFrame == null)
                    return;

                if (_bitmap[index] != null && _effect[index] != null)
                {
                    if (_updateNeeded[index])
                    {
                        var bitmapArray = currentFrame.GetPixelArray(ImageType);
                        if (bitmapArray != null)
                        {
                            var temp = CopyToInt32(bitmapArray);
                            _bitmap[index].CopyFromMemory(temp, this.ImageWidth * 4);
                        }
                    }
                    // Cleared after every render with valid resources, including when the frame
                    // gave no pixel array, so the copy is tried once per request.
                    _updateNeeded[index] = false;
                }

                context.DrawImage(_cropEffect[index], InterpolationMode.Linear, CompositeMode.SourceOver);
            }
        }

        /// <summary>
        /// Queues, on the sender's dispatcher at Render priority, a lambda that writes seven effect
        /// property values by index and then calls the sender's render request. Min and Max are
        /// read when the lambda runs, so the latest values are used. With Max 1000 and Min 0, index
        /// 4 gets 0.001 and index 3 gets 0.
        /// </summary>
        public void RequestRender(object sender)
        {
            int index = GetSenderIndex(sender, false);
            if (index >= 0 && _effect[index] != null)
            {
                D3Dispatcher[index].BeginInvoke(new Action(() =>
                {
                    _effect[index].SetValue(0, 0f);
                    _effect[index].SetValue(1, 0f);
                    _effect[index].SetValue(2, 1f);
                    _effect[index].SetValue(4, 1f / (Max - Min));
                    _effect[index].SetValue(3, Min);
                    _effect[index].SetValue(6, 0f);
                    _effect[index].SetValue(5, 0f);
                    D3RequestRender[index]();
                }), DispatcherPriority.Render);
            }
        }

        public void SendMainImageChange()
        {
            OnMainImageChange(new MainImageChangeEventArgs(ImageType));
        }

        /// <summary>
        /// Stores the scale for the sender, registering it if new, and raises BitmapScale.
        /// </summary>
        public void SetBitmapScale(object sender, double scale)
        {
            int i = GetSenderIndex(sender, true);
            if (i >= 0)
            {
                _bitmapScale[i] = scale;
                OnPropertyChanged("BitmapScale");
            }
        }

        public void SetImageSettings(ImageSettings imageSettings)
        {
            Title = imageSettings.Title;
            ImageType = imageSettings.ImageType;
            FliImageSource = imageSettings.Source;
            OnFillBitmapAction(new EventArgs());
        }

        /// <summary>
        /// Shows a new frame. The frame is stored first; a null frame or one without metadata
        /// clears the WPF source and stops. The title is chosen by image type: the correction flags
        /// come first, then the CameraModel result markers, then stacked frames, then the gain name
        /// looked up from the metadata gain index. debugLineNum tracks progress so the logged error
        /// says how far the method got.
        /// </summary>
        public void SetImageFrame(FliFrame frame)
        {
            var startTime = System.DateTime.Now;
            currentFrame = frame;
            int debugLineNum = 0;
            try
            {
                if (frame == null || frame.FrameMetaData == null)
                {
                    FliImageSource = null;
                    return;
                }

                var metaData = currentFrame.FrameMetaData;
                var camera = fliProCameraManager.DisplayCamera;
                switch (ImageType)
                {
                    case FliFrame.FliImageType.HighGain:
                    case FliFrame.FliImageType.HighGainDummy:
                        if (fliProCameraManager.ApplyFlatFieldCorrection)
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (fliProCameraManager.SubtractReferenceFiles)
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_FPN_CORRECTED;
                        else if (metaData.CameraModel.Equals("DifferenceResults"))
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_DIFFERENCE;
                        else if (metaData.CameraModel.Equals("FlatFieldCorrectedResults"))
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (metaData.CameraModel.Equals("MergedResults"))
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_MANUALLY_MERGED;
                        else if (metaData.CameraModel.Equals("RatioResults"))
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_RATIO;
                        else if (metaData.IsStackedFrame)
                            Title = IMAGE_TITLE_STACKED_HIGH_GAIN + camera.GetGainValueFromMetadataIndex(camera.HighGainTable, metaData.HighGain).Name;
                        else
                            Title = IMAGE_TITLE_HIGH_GAIN + camera.GetGainValueFromMetadataIndex(camera.HighGainTable, metaData.HighGain).Name;
                        break;

                    case FliFrame.FliImageType.LowGain:
                    // For the three listed device types the low gain prefix becomes the current
                    // mode's name followed by " - ".
                    case FliFrame.FliImageType.LowGainDummy:
                        string gainPrefix = IMAGE_TITLE_LOW_GAIN;
                        if (camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode()
                            || camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode()
                            || camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode())
                        {
                            gainPrefix = camera.SupportedModes[camera.Mode].Name + " - ";
                        }

                        if (fliProCameraManager.ApplyFlatFieldCorrection)
                            Title = gainPrefix + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (fliProCameraManager.SubtractReferenceFiles)
                            Title = gainPrefix + IMAGE_TITLE_FPN_CORRECTED;
                        else if (metaData.CameraModel.Equals("DifferenceResults"))
                            Title = gainPrefix + IMAGE_TITLE_DIFFERENCE;
                        else if (metaData.CameraModel.Equals("FlatFieldCorrectedResults"))
                            Title = gainPrefix + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (metaData.CameraModel.Equals("MergedResults"))
                            Title = gainPrefix + IMAGE_TITLE_MANUALLY_MERGED;
                        else if (metaData.CameraModel.Equals("RatioResults"))
                            Title = gainPrefix + IMAGE_TITLE_RATIO;
                        else if (metaData.IsStackedFrame)
                            Title = IMAGE_TITLE_STACKED_LOW_GAIN + camera.GetGainValueFromMetadataIndex(camera.LowGainTable, metaData.LowGain).Name;
                        else if (metaData.IsHighFrame || metaData.HighGainOnlyImage)
                            Title = IMAGE_TITLE_HIGH_GAIN + camera.GetGainValueFromMetadataIndex(camera.HighGainTable, metaData.HighGain).Name;
                        else if (metaData.IsMergedFrame)
                            Title = IMAGE_TITLE_MERGED;
                        else
                            Title = gainPrefix + camera.GetGainValueFromMetadataIndex(camera.LowGainTable, metaData.LowGain).Name;
                        break;

                    case FliFrame.FliImageType.Merged:
                    case FliFrame.FliImageType.MergedDummy:
                        if (fliProCameraManager.ApplyFlatFieldCorrection)
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (fliProCameraManager.SubtractReferenceFiles)
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_FPN_CORRECTED;
                        else if (metaData.CameraModel.Equals("DifferenceResults"))
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_DIFFERENCE;
                        else if (metaData.CameraModel.Equals("FlatFieldCorrectedResults"))
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (metaData.CameraModel.Equals("MergedResults"))
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_MANUALLY_MERGED;
                        else if (metaData.CameraModel.Equals("RatioResults"))
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_RATIO;
                        else if (metaData.IsStackedFrame)
                            Title = IMAGE_TITLE_STACKED_MERGED;
                        else
                            Title = IMAGE_TITLE_MERGED;
                        break;
                }

                debugLineNum = 1;
                // Direct2D path: the panel reacts to FillBitmapAction by calling FillBitmap;
                // otherwise the 8-bit display buffer is written into FliImageSource.
                if (fliProCameraManager.USE_D3D11_IMAGE)
                    OnFillBitmapAction(new EventArgs());
                else
                {
                    // Get the raw pixel data from the frame object
                    byte[] bitmapArray = currentFrame.GetTransformedPixelArrayForDisplay(ImageType);
                    debugLineNum = 2;
                    int startx = currentFrame.GetPixelArrayOriginX(ImageType);
                    debugLineNum = 3;
                    currentFrame.GetPixelArrayOriginY(ImageType);
                    debugLineNum = 4;
                    ImageWidth = currentFrame.GetPixelArrayWidth(ImageType);
                    debugLineNum = 5;
                    ImageHeight = currentFrame.GetPixelArrayHeight(ImageType);
                    debugLineNum = 6;
                    int stride = currentFrame.GetStride(ImageType);
                    var pixelFormat = PixelFormats.Gray8;
                    debugLineNum = 7;

                    if (bitmapArray != null && bitmapArray.Length > 0)
                    {
                        WriteableBitmap bitmap = null;
                        // The current source is reused only if it is exactly a WriteableBitmap of
                        // the new frame size; any other source type or size gets a new Gray8
                        // bitmap.
                        if (FliImageSource != null && FliImageSource.GetType() == typeof(WriteableBitmap))
                            bitmap = (WriteableBitmap)FliImageSource;
                        debugLineNum = 8;

                        if (bitmap == null || bitmap.PixelWidth != ImageWidth || bitmap.PixelHeight != ImageHeight)
                            bitmap = new WriteableBitmap(ImageWidth, ImageHeight, 96, 96, pixelFormat, null);
                        debugLineNum = 9;

                        // startx is passed as the starting offset into bitmapArray.
                        bitmap.WritePixels(new Int32Rect(0, 0, this.ImageWidth, this.ImageHeight), bitmapArray, stride, startx);
                        FliImageSource = bitmap;
                    }
                    else
                    {
                        FliImageSource = null;
                        fliProCameraManager.DisplayCamera.LogEvent("SetImageFrame. Null bitmapArray. FrameNumber = " + currentFrame.FrameNumber.ToString() + "(SFN=" + currentFrame.StaticFrameNumber.ToString() + ")");
                    }
                    var span = System.DateTime.Now - startTime;
                    fliProCameraManager.DisplayCamera.LogEvent("Display time: " + span.Seconds.ToString("00") + "." + span.Milliseconds.ToString("000") + " (SFN=" + currentFrame.StaticFrameNumber.ToString() + ")");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged instead of thrown; the frame number in the message comes from
                // the stored frame.
                fliProCameraManager.DisplayCamera.LogEvent("ERROR in SetImageFrame: " + ex.Message + " after debugLineNum = " + debugLineNum.ToString() + "(SFN=" + currentFrame.StaticFrameNumber.ToString() + ")");
            }
        }

        /// <summary>
        /// Same steps as SetImageFrame with two differences in the shown code: the low gain case
        /// tests IsHighFrame alone, and errors show a message box on the default desktop instead of
        /// being logged.
        /// </summary>
        public void SetImageFrameNew(FliFrame frame)
        {
            var startTime = System.DateTime.Now;
            currentFrame = frame;
            int debugLineNum = 0;
            try
            {
                if (frame == null || currentFrame.FrameMetaData == null)
                {
                    FliImageSource = null;
                    return;
                }

                debugLineNum = 1;
                var metaData = currentFrame.FrameMetaData;
                var camera = fliProCameraManager.DisplayCamera;
                switch (ImageType)
                {
                    case FliFrame.FliImageType.HighGain:
                    case FliFrame.FliImageType.HighGainDummy:
                        if (fliProCameraManager.ApplyFlatFieldCorrection)
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (fliProCameraManager.SubtractReferenceFiles)
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_FPN_CORRECTED;
                        else if (metaData.CameraModel.Equals("DifferenceResults"))
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_DIFFERENCE;
                        else if (metaData.CameraModel.Equals("FlatFieldCorrectedResults"))
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (metaData.CameraModel.Equals("MergedResults"))
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_MANUALLY_MERGED;
                        else if (metaData.CameraModel.Equals("RatioResults"))
                            Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_RATIO;
                        else if (metaData.IsStackedFrame)
                            Title = IMAGE_TITLE_STACKED_HIGH_GAIN + camera.GetGainValueFromMetadataIndex(camera.HighGainTable, metaData.HighGain).Name;
                        else
                            Title = IMAGE_TITLE_HIGH_GAIN + camera.GetGainValueFromMetadataIndex(camera.HighGainTable, metaData.HighGain).Name;
                        break;

                    case FliFrame.FliImageType.LowGain:
                    case FliFrame.FliImageType.LowGainDummy:
                        string gainPrefix = IMAGE_TITLE_LOW_GAIN;
                        if (camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode()
                            || camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode()
                            || camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode())
                        {
                            gainPrefix = camera.SupportedModes[camera.Mode].Name + " - ";
                        }

                        if (fliProCameraManager.ApplyFlatFieldCorrection)
                            Title = gainPrefix + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (fliProCameraManager.SubtractReferenceFiles)
                            Title = gainPrefix + IMAGE_TITLE_FPN_CORRECTED;
                        else if (metaData.CameraModel.Equals("DifferenceResults"))
                            Title = gainPrefix + IMAGE_TITLE_DIFFERENCE;
                        else if (metaData.CameraModel.Equals("FlatFieldCorrectedResults"))
                            Title = gainPrefix + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (metaData.CameraModel.Equals("MergedResults"))
                            Title = gainPrefix + IMAGE_TITLE_MANUALLY_MERGED;
                        else if (metaData.CameraModel.Equals("RatioResults"))
                            Title = gainPrefix + IMAGE_TITLE_RATIO;
                        else if (metaData.IsStackedFrame)
                            Title = IMAGE_TITLE_STACKED_LOW_GAIN + camera.GetGainValueFromMetadataIndex(camera.LowGainTable, metaData.LowGain).Name;
                        else if (metaData.IsHighFrame)
                            Title = IMAGE_TITLE_HIGH_GAIN + camera.GetGainValueFromMetadataIndex(camera.HighGainTable, metaData.HighGain).Name;
                        else if (metaData.IsMergedFrame)
                            Title = IMAGE_TITLE_MERGED;
                        else
                            Title = gainPrefix + camera.GetGainValueFromMetadataIndex(camera.LowGainTable, metaData.LowGain).Name;
                        break;

                    case FliFrame.FliImageType.Merged:
                    case FliFrame.FliImageType.MergedDummy:
                        if (fliProCameraManager.ApplyFlatFieldCorrection)
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (fliProCameraManager.SubtractReferenceFiles)
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_FPN_CORRECTED;
                        else if (metaData.CameraModel.Equals("DifferenceResults"))
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_DIFFERENCE;
                        else if (metaData.CameraModel.Equals("FlatFieldCorrectedResults"))
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                        else if (metaData.CameraModel.Equals("MergedResults"))
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_MANUALLY_MERGED;
                        else if (metaData.CameraModel.Equals("RatioResults"))
                            Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_RATIO;
                        else if (metaData.IsStackedFrame)
                            Title = IMAGE_TITLE_STACKED_MERGED;
                        else
                            Title = IMAGE_TITLE_MERGED;
                        break;
                }

                debugLineNum = 2;
                if (fliProCameraManager.USE_D3D11_IMAGE)
                    OnFillBitmapAction(new EventArgs());
                else
                {
                    // Get the raw pixel data from the frame object
                    byte[] bitmapArray = currentFrame.GetTransformedPixelArrayForDisplay(ImageType);
                    debugLineNum = 3;
                    int startx = currentFrame.GetPixelArrayOriginX(ImageType);
                    debugLineNum = 4;
                    currentFrame.GetPixelArrayOriginY(ImageType);
                    debugLineNum = 5;
                    ImageWidth = currentFrame.GetPixelArrayWidth(ImageType);
                    debugLineNum = 6;
                    ImageHeight = currentFrame.GetPixelArrayHeight(ImageType);
                    debugLineNum = 7;
                    int stride = currentFrame.GetStride(ImageType);
                    var pixelFormat = PixelFormats.Gray8;
                    debugLineNum = 8;

                    if (bitmapArray != null && bitmapArray.Length > 0)
                    {
                        WriteableBitmap bitmap = null;
                        if (FliImageSource != null && FliImageSource.GetType() == typeof(WriteableBitmap))
                            bitmap = (WriteableBitmap)FliImageSource;
                        debugLineNum = 9;

                        if (bitmap == null || bitmap.PixelWidth != ImageWidth || bitmap.PixelHeight != ImageHeight)
                        {
                            debugLineNum = 10;
                            bitmap = new WriteableBitmap(ImageWidth, ImageHeight, 96, 96, pixelFormat, null);
                        }
                        debugLineNum = 11;

                        bitmap.WritePixels(new Int32Rect(0, 0, this.ImageWidth, this.ImageHeight), bitmapArray, stride, startx);
                        debugLineNum = 12;
                        FliImageSource = bitmap;
                    }
                    else
                    {
                        FliImageSource = null;
                        fliProCameraManager.DisplayCamera.LogEvent("SetImageFrameNew. Null bitmapArray. FrameNumber = " + currentFrame.FrameNumber.ToString() + "(SFN=" + currentFrame.StaticFrameNumber.ToString() + ")");
                    }
                    var span = System.DateTime.Now - startTime;
                    fliProCameraManager.DisplayCamera.LogEvent("Display time: " + span.Seconds.ToString("00") + "." + span.Milliseconds.ToString("000") + "(SFN=" + currentFrame.StaticFrameNumber.ToString() + ")");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in SetImageFrame: " + ex.Message + "\n\nDebug line = " + debugLineNum.ToString(), "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// The main view model supplies the analysis mode and receives every histogram, profile and
        /// pixel report, so it must be set before any mouse or region call that uses it.
        /// </summary>
        public void SetMainWindowDataContext(MainWindowViewModel mw)
        {
            mwvm = mw;
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Widens each 16-bit pixel to 32 bits so each fills the 4 bytes per pixel that Render's
        /// pitch of width times 4 expects; 65535 stays 65535.
        /// </summary>
        private uint[] CopyToInt32(ushort[] bitmapArray)
        {
            uint[] cpy = new uint[bitmapArray.Length];

            for (int i = 0; i < bitmapArray.Length; i++)
            {
                cpy[i] = (uint)(bitmapArray[i]);
            }

            return cpy;
        }

        /// <summary>
        /// Finds a sender's slot by reference with a linear search. With createNew set, an unknown
        /// sender is appended with the next index and a placeholder in each per-sender list, with
        /// scale 1.0 and no update pending; without it, -1 is returned for an unknown sender.
        /// </summary>
        private int GetSenderIndex(object sender, bool createNew)
        {
            foreach (SenderIndex si in SenderList)
            {
                if (si.Sender == sender)
                    return si.Index;
            }
            if (createNew)
            {
                SenderIndex newSi = new SenderIndex(sender, SenderList.Count);
                SenderList.Add(newSi);
                _bitmap.Add(new Bitmap1(IntPtr.Zero));
                _bitmapScale.Add(0.0);
                _bitmapScale[_bitmapScale.Count - 1] = 1.0;
                _brush.Add(new SolidColorBrush(IntPtr.Zero));
                _effect.Add(new Effect(IntPtr.Zero));
                _geometry.Add(new PathGeometry(IntPtr.Zero));
                _updateNeeded.Add(false);
                _updateNeeded[newSi.Index] = false;
                return newSi.Index;
            }

            return -1;
        }

        /// <summary>
        /// At 90 and 270 degrees the on-screen height is the element's width, so the two sizes
        /// swap; the flip and rotate maths use these on-screen sizes.
        /// </summary>
        private double GetCurrentImageHeight()
        {
            double currenImageHeight = image.ActualHeight;
            if (currentRotate == 90 || currentRotate == 270)
            {
                currenImageHeight = image.ActualWidth;
            }
            return currenImageHeight;
        }

        private double GetCurrentImageWidth()
        {
            double currentImageWidth = image.ActualWidth;
            if (currentRotate == 90 || currentRotate == 270)
            {
                currentImageWidth = image.ActualHeight;
            }
            return currentImageWidth;
        }

        /// <summary>
        /// Zooms by count steps of 1.1 about a screen point. The point is made border-relative and
        /// mapped into the element's own frame, since the matrix scales in element coordinates.
        /// Zooming out stops once M11 falls to 1.09, and anything below 1.09 snaps to identity.
        /// Example: M11 1.1 zoomed out becomes 1.0, then identity. Afterwards the matrix is
        /// clamped, overlays, map, scroll ranges and scroll values follow, and ZoomAction reports
        /// the level.
        /// </summary>
        private void GrabPanel_MouseWheel_Mover(MouseWheelEventArgs e, double xOffset, double yOffset, int count, bool useCenter = false)
        {
            Point pt = border.PointToScreen(new Point(0, 0));

            Matrix m = image.RenderTransform.Value;
            // Copy of the matrix before zooming, used below to tell whether overlays need
            // updating.
            Matrix mEvent = image.RenderTransform.Value;

            double centerX = xOffset - pt.X;
            double centerY = yOffset - pt.Y;
            GetTransformedCenterPoints(image, ref centerX, ref centerY);
            for (int i = 0; i < count; ++i)
            {
                if (e.Delta > 0)
                {
                    //   Zoom in on mouse pointer
                    m.ScaleAtPrepend(1.1, 1.1, centerX, centerY);
                }   //   Zoom out on mouse pointer
                else if (m.M11 > 1.09)
                {
                    m.ScaleAtPrepend(1 / 1.1, 1 / 1.1, centerX, centerY);
                }
            }

            double oldValueX = m.OffsetX;
            double oldValueY = m.OffsetY;

            if (m.M11 < 1.09)
                m = Matrix.Identity;

            // Example: a 600 wide image at M11 2 gives a large change of 12 and a small change of
            // 6.
            ScrollBarLargeChangeHorizontal = Math.Max(1, (image.ActualWidth * m.M11) / 100);
            ScrollBarSmallChangeHorizontal = ScrollBarLargeChangeHorizontal / 2;

            ScrollBarLargeChangeVertical = Math.Max(1, (image.ActualHeight * m.M11) / 100);
            ScrollBarSmallChangeVertical = ScrollBarLargeChangeVertical / 2;

            // Map transform follows the new zoom before clamping adjusts both.
            Matrix mapM = SetRectangle(m);

            KeepImageInsideBorder(ref m, ref mapM);
            oldValueX = m.OffsetX - oldValueX;
            oldValueY = m.OffsetY - oldValueY;

            ZoomActionEventArgs zArgs = new ZoomActionEventArgs()
            {
                Count = UnwindMatrix(m)
            };
            if (mapImage != null)
            {
                // Map border thickness grows with zoom level by integer division: level 8 gives 4,
                // level 20 gives 12, level 30 gives 40.
                if (zArgs.Count < 15)
                    mapRectangle.StrokeThickness = 2 + zArgs.Count / 4;
                else if (zArgs.Count < 30)
                    mapRectangle.StrokeThickness = 2 + zArgs.Count / 2;
                else
                    mapRectangle.StrokeThickness = 10 + zArgs.Count;
            }
            SetMatrixTransformImageList(m);
            // Overlays are rescaled unless the view was and stays at identity; once the zoom
            // reaches identity their transforms are folded into plain size and position.
            if ((m != Matrix.Identity) || (mEvent != Matrix.Identity))
                SetMatrixTransformHistogramList(MouseActionEnum.MouseWheel, e, count,
                    xOffset - pt.X, yOffset - pt.Y, oldValueX, oldValueY, useCenter);
            if (m == Matrix.Identity)
                SetMatrixTransformHistogramListToIdentity();

            if (mapRectangle != null)
            {
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }
            MaxImageHeight = image.ActualHeight * m.M11 <= border.ActualHeight ? 0 : image.ActualHeight * m.M11 - border.ActualHeight;
            MaxImageWidth = image.ActualWidth * m.M11 <= border.ActualWidth ? 0 : image.ActualWidth * m.M11 - border.ActualWidth;

            ShowColumnRowHistogram();
            ShowSingleHistogram();

            AlreadyMoved = true;
            double emptySpaceX = (border.ActualWidth - image.ActualWidth) / 2;
            double emptySpaceY = (border.ActualHeight - image.ActualHeight) / 2;
            ScrollBarValueHorizontal = -1 * (m.OffsetX + emptySpaceX);
            ScrollBarValueVertical = -1 * (m.OffsetY + emptySpaceY);
            AlreadyMoved = false;

            OnZoomAction(zArgs);
        }

        /// <summary>
        /// Maps a point measured from the border's top-left into the element's untransformed
        /// coordinates for the current orientation and flip, by mirroring or swapping axes.
        /// Example: east, unflipped, element 400x300, point (50, 100) becomes (200, 50).
        /// </summary>
        private void GetTransformedCenterPoints(FrameworkElement element, ref double centerX, ref double centerY)
        {
            if (ImageTopOrientation.north == currentTop)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    centerX = element.ActualWidth - centerX;
                }
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    centerY = element.ActualHeight - centerY;
                }
                else
                {
                    centerX = element.ActualWidth - centerX;
                    centerY = element.ActualHeight - centerY;
                }
            }
            else if (currentTop == ImageTopOrientation.east)
            {
                double tempX = centerX;
                centerX = element.ActualHeight - centerY;
                if (currentScaleX * currentScaleY < 0)
                {
                    centerY = element.ActualWidth - tempX;
                }
                else
                {
                    centerY = tempX;
                }
            }
            else if (currentTop == ImageTopOrientation.west)
            {
                double tempX = centerX;
                centerX = centerY;
                if (currentScaleX * currentScaleY < 0)
                {
                    centerY = tempX;
                }
                else
                {
                    centerY = element.ActualWidth - tempX;
                }
            }
        }

        /// <summary>
        /// Keeps the zoomed image covering the border on each axis. If it fits, it is centred; if
        /// it overhangs, any gap at the left or top is closed by aligning that edge, and any gap at
        /// the right or bottom by aligning the far edge. deltaX is where layout already puts the
        /// element. Example: border 800, image 600, deltaX 100, M11 2: OffsetX 50 becomes -100, and
        /// -600 becomes -500. Map offsets follow.
        /// </summary>
        private void KeepImageInsideBorder(ref Matrix m, ref Matrix mapM)
        {
            double deltaX = (border.ActualWidth - image.ActualWidth) / 2;
            double deltaY = (border.ActualHeight - image.ActualHeight) / 2;

            if (mapImage != null)
            {
                double mapDeltaX = (mapBorder.ActualWidth - mapRectangle.Width) / 2;
                double mapDeltaY = (mapBorder.ActualHeight - mapRectangle.Height) / 2;
            }

            // The small tolerance keeps a width equal to the border within rounding error on the
            // centring branch.
            if (image.ActualWidth * m.M11 <= border.ActualWidth + 0.000001)
            {
                m.OffsetX = (image.ActualWidth - image.ActualWidth * m.M11) / 2;
                if (mapImage != null)
                    mapM.OffsetX = (mapRectangle.Width - mapRectangle.Width * mapM.M11) / 2;
            }
            else
            {
                if (m.OffsetX > 0)
                {
                    m.OffsetX = -1 * deltaX;
                    mapM.OffsetX = 0;
                }
                else if ((image.ActualWidth * m.M11 > border.ActualWidth) && (deltaX + m.OffsetX > 0))
                {
                    m.OffsetX = -1 * deltaX;
                    mapM.OffsetX = 0;
                }
                else if (deltaX + m.OffsetX + image.ActualWidth * m.M11 < border.ActualWidth)
                {
                    if (image.ActualWidth * m.M11 < border.ActualWidth)
                    {
                        m.OffsetX = (image.ActualWidth - image.ActualWidth * m.M11) / 2;
                        if (mapImage != null)
                            mapM.OffsetX = (mapRectangle.Width - mapRectangle.Width * mapM.M11) / 2;
                    }
                    else
                    {
                        m.OffsetX = border.ActualWidth - image.ActualWidth * m.M11 - deltaX;
                        if (mapImage != null)
                        {
                            double scale = border.ActualWidth >= border.ActualHeight ? (mapRectangle.Height * mapM.M11) / border.ActualHeight : (mapRectangle.Width * mapM.M11) / border.ActualWidth;
                            mapM.OffsetX = -1 * m.OffsetX * scale;
                        }
                    }
                }
            }

            if (image.ActualHeight * m.M11 <= border.ActualHeight + 0.000001)
            {
                m.OffsetY = (image.ActualHeight - image.ActualHeight * m.M11) / 2;
                if (mapImage != null)
                {
                    mapM.OffsetY = (mapRectangle.Height - mapRectangle.Height * mapM.M11) / 2;
                }
            }
            else
            {
                if (m.OffsetY > 0)
                {
                    m.OffsetY = -1 * deltaY;
                    mapM.OffsetY = 0;
                }
                else if (image.ActualHeight * m.M11 > border.ActualHeight && (deltaY + m.OffsetY) > 0)
                {
                    m.OffsetY = -1 * deltaY;
                    mapM.OffsetY = 0;
                }
                else if (deltaY + m.OffsetY + image.ActualHeight * m.M11 < border.ActualHeight)
                {
                    if (image.ActualHeight * m.M11 < border.ActualHeight)
                    {
                        m.OffsetY = (image.ActualHeight - image.ActualHeight * m.M11) / 2;
                        if (mapImage != null)
                        {
                            mapM.OffsetY = (mapRectangle.Height - mapRectangle.Height * mapM.M11) / 2;
                        }
                    }
                    else
                    {
                        m.OffsetY = border.ActualHeight - image.ActualHeight * m.M11 - deltaY;
                        if (mapImage != null)
                        {
                            double scale = border.ActualWidth >= border.ActualHeight ? (mapRectangle.Height * mapM.M11) / border.ActualHeight : (mapRectangle.Width * mapM.M11) / border.ActualWidth;
                            mapM.OffsetY = -1 * m.OffsetY * scale;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds an element's own transform with count steps of 1.1 about the given centre;
        /// whenever a step lands between 0.92 and 1.09 the matrix snaps to identity, so reaching
        /// unit scale drops any leftover offset. One step out from identity gives about 0.909,
        /// which is kept.
        /// </summary>
        private Matrix ScaleAtPrepend(UIElement element, int delta, double centerX, double centerY, int count)
        {
            Matrix m = element.RenderTransform.Value;
            for (int i = 0; i < count; ++i)
            {
                if (delta > 0)
                {
                    //   Zoom in on mouse pointer
                    m.ScaleAtPrepend(1.1, 1.1, centerX, centerY);
                    if ((m.M11 > .92) && (m.M11 < 1.09))
                    {
                        m = Matrix.Identity;
                    }
                }
                else
                {
                    //   Zoom out on mouse pointer
                    m.ScaleAtPrepend(1 / 1.1, 1 / 1.1, centerX, centerY);
                    if ((m.M11 > .92) && (m.M11 < 1.09))
                    {
                        m = Matrix.Identity;
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// Sends the stored frame column and row again, as a histogram request in
        /// ColumnAndRowHistogram mode and as a profile request otherwise.
        /// </summary>
        public void SetHistogramColumnRow()
        {
            Point p = new Point(ColumnHistogramAbsoluteXValue, RowHistogramAbsoluteYValue);
            if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.ColumnAndRowHistogram)
            {
                mwvm.HistogramColumnRowDefinedInImage(p);
                return;
            }
            mwvm.ProfileColumnRowDefinedInImage(p);
        }

        /// <summary>
        /// Turns a point in element coordinates into a frame column and row by scaling with frame
        /// size over element size and adding the frame area's corner. Points with negative
        /// coordinates or beyond the border's width or height are ignored. Example: x 100 with a
        /// 2048 wide frame in a 512 wide element and corner 0 gives column 400. Nothing is sent
        /// without a frame.
        /// </summary>
        private void SetHistogramColumnRow(Point p)
        {
            Point ptImage = new Point();
            if (p.X < 0 || p.Y < 0 || p.X > border.ActualWidth || p.Y > border.ActualHeight)
                return;

            if (currentFrame != null)
            {
                ptImage.X = currentFrame.FrameAreaWH.UL.X + p.X * this.ImageWidth / image.ActualWidth;
                ptImage.Y = currentFrame.FrameAreaWH.UL.Y + p.Y * this.ImageHeight / image.ActualHeight;
                ColumnHistogramAbsoluteXValue = Convert.ToInt32(Math.Floor(ptImage.X));
                RowHistogramAbsoluteYValue = Convert.ToInt32(Math.Floor(ptImage.Y));
                if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.ColumnAndRowHistogram)
                    mwvm.HistogramColumnRowDefinedInImage(ptImage);
                else
                    mwvm.ProfileColumnRowDefinedInImage(ptImage);
            }
        }

        /// <summary>
        /// Updates the region overlay while dragging and reports the region in frame pixels. The
        /// border point is held inside the image's on-screen footprint (axes swapped at 90 and 270
        /// degrees), the element point inside the zoomed size. Corners are sorted so tlImg is
        /// smaller, and the larger corner scales by size minus 1: with 2048 wide frame, 512 wide
        /// element, start x 100 and end 300, tlImg.X is 400 and brImg.X about 1199.4.
        /// </summary>
        private void SetHistogramRectangle(Point p, Point pImg, bool analyze)
        {
            Point tlImg = new Point();
            Point brImg = new Point();

            Matrix m = image.RenderTransform.Value;

            double deltaX = (border.ActualWidth - image.ActualWidth * m.M11) / 2;
            double deltaY = (border.ActualHeight - image.ActualHeight * m.M11) / 2;
            if (currentRotate == 90 || currentRotate == 270)
            {
                deltaX = (border.ActualWidth - image.ActualHeight * m.M11) / 2;
                deltaY = (border.ActualHeight - image.ActualWidth * m.M11) / 2;
            }

            p.X = Math.Max(deltaX, p.X);
            p.Y = Math.Max(deltaY, p.Y);
            p.X = Math.Min(border.ActualWidth - deltaX, p.X);
            p.Y = Math.Min(border.ActualHeight - deltaY, p.Y);

            pImg.X = Math.Max(0, pImg.X);
            pImg.Y = Math.Max(0, pImg.Y);
            pImg.X = Math.Min(image.ActualWidth * m.M11, pImg.X);
            pImg.Y = Math.Min(image.ActualHeight * m.M11, pImg.Y);

            double ImageWidthTemp = currentFrame != null ? this.ImageWidth : image.ActualWidth;
            double ImageHeightTemp = currentFrame != null ? this.ImageHeight : image.ActualHeight;
            double originX = currentFrame != null ? currentFrame.FrameAreaWH.UL.X : 0;
            double originY = currentFrame != null ? currentFrame.FrameAreaWH.UL.Y : 0;
            foreach (var rec in histoRectangleList)
            {

                if (startHistogram.X < pImg.X)
                {
                    tlImg.X = originX + (image.ActualWidth == 0 ? 0 : startHistogram.X * ImageWidthTemp / image.ActualWidth);
                    brImg.X = originX + (image.ActualWidth == 0 ? 0 : pImg.X * (ImageWidthTemp - 1) / image.ActualWidth);
                }
                else
                {
                    tlImg.X = originX + (image.ActualWidth == 0 ? 0 : pImg.X * ImageWidthTemp / image.ActualWidth);
                    brImg.X = originX + (image.ActualWidth == 0 ? 0 : startHistogram.X * ImageWidthTemp / image.ActualWidth);
                }
                if (startHistogram.Y < pImg.Y)
                {
                    tlImg.Y = originY + (image.ActualHeight == 0 ? 0 : startHistogram.Y * ImageHeightTemp / image.ActualHeight);
                    brImg.Y = originY + (image.ActualHeight == 0 ? 0 : pImg.Y * (ImageHeightTemp - 1) / image.ActualHeight);
                }
                else
                {
                    tlImg.Y = originY + (image.ActualHeight == 0 ? 0 : pImg.Y * ImageHeightTemp / image.ActualHeight);
                    brImg.Y = originY + (image.ActualHeight == 0 ? 0 : startHistogram.Y * ImageHeightTemp / image.ActualHeight);
                }

                // Width and height are kept non-negative by starting the rectangle at whichever of
                // the press point and current point is smaller.
                if (startHistogramRect.X < p.X)
                {
                    Canvas.SetLeft(rec, startHistogramRect.X);
                    rec.Width = p.X - startHistogramRect.X;
                }
                else
                {
                    Canvas.SetLeft(rec, p.X);
                    rec.Width = startHistogramRect.X - p.X;
                }
                if (startHistogramRect.Y < p.Y)
                {
                    Canvas.SetTop(rec, startHistogramRect.Y);
                    rec.Height = p.Y - startHistogramRect.Y;
                }
                else
                {
                    Canvas.SetTop(rec, p.Y);
                    rec.Height = startHistogramRect.Y - p.Y;
                }
            }

            // After the sort above brImg.X is at least tlImg.X; when they are equal the else
            // branch passes the corners swapped with a zero width.
            if (brImg.X > tlImg.X)
            {
                mwvm.HistogramDefinedInImage(tlImg, brImg, brImg.X - tlImg.X, brImg.Y - tlImg.Y, analyze);
                if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.RegionHistogram)
                    mwvm.HistogramColumnRowRegionDefinedInImage(tlImg, brImg, brImg.X - tlImg.X, brImg.Y - tlImg.Y, analyze);
                else if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.RegionProfile)
                    mwvm.ProfileColumnRowRegionDefinedInImage(tlImg, brImg, brImg.X - tlImg.X, brImg.Y - tlImg.Y, analyze);
            }
            else
            {
                mwvm.HistogramDefinedInImage(brImg, tlImg, tlImg.X - brImg.X, tlImg.Y - brImg.Y, analyze);
                if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.RegionHistogram)
                    mwvm.HistogramColumnRowRegionDefinedInImage(brImg, tlImg, tlImg.X - brImg.X, tlImg.Y - brImg.Y, analyze);
                else if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.RegionProfile)
                    mwvm.ProfileColumnRowRegionDefinedInImage(brImg, tlImg, tlImg.X - brImg.X, tlImg.Y - brImg.Y, analyze);
            }
        }

        /// <summary>
        /// Places the overlay from a rectangle in shown-image pixels and reports it in frame
        /// coordinates. Each corner is scaled to the element, then moved by the centring gap times
        /// M11 and the pan offset. Example: UL.X 512 of 2048 in a 512 wide element with no gap or
        /// pan gives 128. The overlay size is the corner difference plus 1, times M11.
        /// </summary>
        public void SetHistogramRectangle(FliRectangle rec, bool analyze)
        {
            Point p1 = border.PointToScreen(new Point(0, 0));
            Point p2 = image.PointToScreen(new Point(0, 0));

            Point tlRoi = new Point();
            Point brRoi = new Point();

            Point tl = new Point(rec.UL.X, rec.UL.Y);
            Point br = new Point(rec.LR.X, rec.LR.Y);

            Matrix m = image.RenderTransform.Value;

            double deltaX = Math.Max(0, (border.ActualWidth - image.ActualWidth * m.M11) / 2);
            double deltaY = Math.Max(0, (border.ActualHeight - image.ActualHeight * m.M11) / 2);

            if (currentRotate == 90 || currentRotate == 270)
            {
                deltaX = (border.ActualWidth - image.ActualHeight * m.M11) / 2;
                deltaY = (border.ActualHeight - image.ActualWidth * m.M11) / 2;
            }

            p1.X = Math.Max(deltaX, p1.X);
            p1.Y = Math.Max(deltaY, p1.Y);
            p1.X = Math.Min(border.ActualWidth - deltaX, p1.X);
            p1.Y = Math.Min(border.ActualHeight - deltaY, p1.Y);

            double ImageWidthTemp = currentFrame != null ? this.ImageWidth : image.ActualWidth;
            double ImageHeightTemp = currentFrame != null ? this.ImageHeight : image.ActualHeight;
            double originX = currentFrame != null ? currentFrame.FrameAreaWH.UL.X : 0;
            double originY = currentFrame != null ? currentFrame.FrameAreaWH.UL.Y : 0;
            double xScale = image.ActualWidth / ImageWidthTemp;
            double yScale = image.ActualHeight / ImageHeightTemp;

            tlRoi.X = rec.UL.X * image.ActualWidth / ImageWidthTemp + deltaX * m.M11 + m.OffsetX;
            tlRoi.Y = rec.UL.Y * image.ActualHeight / ImageHeightTemp + deltaY * m.M11 + m.OffsetY;
            brRoi.X = (rec.LR.X) * image.ActualWidth / (ImageWidthTemp - 1) + deltaX * m.M11 + m.OffsetX;
            brRoi.Y = (rec.LR.Y) * image.ActualHeight / (ImageHeightTemp - 1) + deltaY * m.M11 + m.OffsetY;

            foreach (var roi in histoRectangleList)
            {
                Canvas.SetLeft(roi, tlRoi.X);
                roi.Width = ((brRoi.X - tlRoi.X) + 1) * m.M11;
                Canvas.SetTop(roi, tlRoi.Y);
                roi.Height = ((brRoi.Y - tlRoi.Y) + 1) * m.M11;
                roi.Visibility = Visibility.Visible;
            }

            // Corners are shifted by the frame area origin before reporting, only when the frame
            // has metadata.
            if (currentFrame != null && currentFrame.FrameMetaData != null)
            {
                tl.X += currentFrame.FrameAreaWH.UL.X;
                br.X += currentFrame.FrameAreaWH.UL.X;

                tl.Y += currentFrame.FrameAreaWH.UL.Y;
                br.Y += currentFrame.FrameAreaWH.UL.Y;
            }

            mwvm.HistogramDefinedInImage(tl, br, br.X - tl.X, br.Y - tl.Y, analyze);
            if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.RegionHistogram)
                mwvm.HistogramColumnRowRegionDefinedInImage(tl, br, br.X - tl.X, br.Y - tl.Y, analyze);
            else if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.RegionProfile)
                mwvm.ProfileColumnRowRegionDefinedInImage(tl, br, br.X - tl.X, br.Y - tl.Y, analyze);
        }

        /// <summary>
        /// Reports the camera's stored region again when the first overlay is larger than one unit
        /// each way and the region's lower-right corner is not at the origin. It reads
        /// currentFrame.Camera, so a frame must be loaded; ShowHistogramRectangle checks that
        /// before calling.
        /// </summary>
        private void SetHistogramRectangle(bool analyze)
        {
            Point tlImg = new Point();
            Point brImg = new Point();

            double ImageWidthTemp = currentFrame != null ? this.ImageWidth : image.ActualWidth;
            double ImageHeightTemp = currentFrame != null ? this.ImageHeight : image.ActualHeight;
            double x1 = currentFrame != null ? currentFrame.FrameAreaWH.UL.X : 0;
            double y1 = currentFrame != null ? currentFrame.FrameAreaWH.UL.Y : 0;
            if (histoRectangleList.Count > 0 && histoRectangleList[0].Width > 1 && histoRectangleList[0].Height > 1)
            {
                tlImg.X = (double)(currentFrame.Camera.RegionArea.UL.X);
                tlImg.Y = (double)(currentFrame.Camera.RegionArea.UL.Y);
                brImg.X = (double)(currentFrame.Camera.RegionArea.LR.X);
                brImg.Y = (double)(currentFrame.Camera.RegionArea.LR.Y);

                if (brImg.X != 0 || brImg.Y != 0)
                {
                    if (brImg.X > tlImg.X)
                    {
                        mwvm.HistogramDefinedInImage(tlImg, brImg, brImg.X - tlImg.X, brImg.Y - tlImg.Y, analyze);
                        if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.RegionHistogram)
                            mwvm.HistogramColumnRowRegionDefinedInImage(tlImg, brImg, brImg.X - tlImg.X, brImg.Y - tlImg.Y, analyze);
                        else
                            mwvm.ProfileColumnRowRegionDefinedInImage(tlImg, brImg, brImg.X - tlImg.X, brImg.Y - tlImg.Y, analyze);
                    }
                    else
                    {
                        if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.HistogramRegion)
                        {
                            mwvm.HistogramDefinedInImage(brImg, tlImg, tlImg.X - brImg.X, tlImg.Y - brImg.Y, analyze);
                        }
                        else if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.RegionHistogram)
                            mwvm.HistogramColumnRowRegionDefinedInImage(brImg, tlImg, tlImg.X - brImg.X, tlImg.Y - brImg.Y, analyze);
                        else
                            mwvm.ProfileColumnRowRegionDefinedInImage(brImg, tlImg, tlImg.X - brImg.X, tlImg.Y - brImg.Y, analyze);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the stored single-line endpoints again, as a histogram request in
        /// SingleLineHistogram mode and as a profile request otherwise.
        /// </summary>
        public void SetHistogramSingle()
        {
            Point startHist = new Point(SingleHistogramAbsoluteValueX1, SingleHistogramAbsoluteValueY1);
            Point endHist = new Point(SingleHistogramAbsoluteValueX2, SingleHistogramAbsoluteValueY2);
            if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.SingleLineHistogram)
            {
                mwvm.HistogramSingleDefinedInImage(startHist, endHist);
                return;
            }
            mwvm.ProfileSingleDefinedInImage(startHist, endHist);
        }

        /// <summary>
        /// Converts the single line from element coordinates to frame pixels: start from
        /// startHistogram, end from p, both scaled and offset by the frame area corner and, when
        /// dummy data is not part of the image, by the pre-dummy columns and rows. Example: start x
        /// 100 with 2048 over 512 and 8 pre-dummy columns gives 408. Results are floored into the
        /// stored endpoints and reported.
        /// </summary>
        private void SetHistogramSingle(Point p)
        {
            Point tlImg = new Point();
            Point brImg = new Point();
            if (p.X < 0 || p.Y < 0 || p.X > border.ActualWidth || p.Y > border.ActualHeight)
                return;
            if (currentFrame != null)
            {
                int preDummyPixelsPerRow = this.fliProCameraManager.ImageAndDummyData ? 0 : this.currentFrame.FrameMetaData.PreDummyPixelsPerRow;
                int preDummyRows = this.fliProCameraManager.ImageAndDummyData ? 0 : this.currentFrame.FrameMetaData.PreDummyRows;

                tlImg.X = currentFrame.FrameAreaWH.UL.X + startHistogram.X * this.ImageWidth / image.ActualWidth + preDummyPixelsPerRow;
                tlImg.Y = currentFrame.FrameAreaWH.UL.Y + startHistogram.Y * this.ImageHeight / image.ActualHeight + preDummyRows;

                brImg.X = currentFrame.FrameAreaWH.UL.X + p.X * this.ImageWidth / image.ActualWidth + preDummyPixelsPerRow;
                brImg.Y = currentFrame.FrameAreaWH.UL.Y + p.Y * this.ImageHeight / image.ActualHeight + preDummyRows;

                SingleHistogramAbsoluteValueX1 = Convert.ToInt32(Math.Floor(tlImg.X));
                SingleHistogramAbsoluteValueY1 = Convert.ToInt32(Math.Floor(tlImg.Y));
                SingleHistogramAbsoluteValueX2 = Convert.ToInt32(Math.Floor(brImg.X));
                SingleHistogramAbsoluteValueY2 = Convert.ToInt32(Math.Floor(brImg.Y));

                if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.SingleLineHistogram)
                    mwvm.HistogramSingleDefinedInImage(tlImg, brImg);
                else
                    mwvm.ProfileSingleDefinedInImage(tlImg, brImg);
            }
        }

        /// <summary>
        /// Gives every registered image the same new matrix; UpdateLayout runs layout at once so
        /// positions read right after, such as TranslatePoint in the overlay code, reflect it.
        /// </summary>
        private void SetMatrixTransformImageList(Matrix m)
        {
            foreach (Image img in imageList)
            {
                img.RenderTransform = new MatrixTransform(m);
                img.UpdateLayout();
            }
        }

        /// <summary>
        /// Moves the visible overlay rectangles with the image. For a wheel zoom each rectangle's
        /// own matrix is rebuilt by ScaleAtPrepend about the pointer position inside it, or about
        /// the border centre when useCenter is set, and then shifted by the offset change clamping
        /// caused; for any other action it is only shifted.
        /// </summary>
        private void SetMatrixTransformHistogramList(MouseActionEnum action, MouseWheelEventArgs e, int count, double centerX, double centerY, double xShift, double yShift, bool useCenter = false)
        {
            foreach (var rec in histoRectangleList)
            {
                if (rec.Visibility == Visibility.Visible)
                {
                    Matrix m = rec.RenderTransform.Value;
                    if (action == MouseActionEnum.MouseWheel)
                    {
                        Point ptHisto = e.MouseDevice.GetPosition(rec);
                        if (useCenter)
                        {
                            Point imgCenter = new Point(border.ActualWidth / 2, border.ActualHeight / 2);
                            Point borderPt = border.PointToScreen(imgCenter);
                            Point recPt = rec.PointToScreen(new Point(0, 0));
                            ptHisto = new Point(borderPt.X - recPt.X, borderPt.Y - recPt.Y);
                        }
                        double centerHistoX = ptHisto.X;
                        double centerHistoY = ptHisto.Y;
                        GetTransformedCenterPoints(rec, ref centerHistoX, ref centerHistoY);
                        m = ScaleAtPrepend(rec, e.Delta, ptHisto.X, ptHisto.Y, count);
                        // At identity no shift is added, so an overlay that has zoomed back to
                        // unit scale sits exactly where its Canvas position puts it.
                        if (m != Matrix.Identity)
                        {
                            m.OffsetX += xShift;
                            m.OffsetY += yShift;
                        }
                    }
                    else
                    {
                        m.OffsetX += xShift;
                        m.OffsetY += yShift;
                    }
                    rec.RenderTransform = new MatrixTransform(m);
                    rec.UpdateLayout();
                }
            }
        }

        /// <summary>
        /// Folds each visible overlay's transform into plain geometry: size times M11, Canvas
        /// position from the drag start plus the matrix offset, then identity. Example: width 50,
        /// M11 2, OffsetX 10 becomes width 100 at startHistogramRect.X + 10.
        /// </summary>
        private void SetMatrixTransformHistogramListToIdentity()
        {
            foreach (var rec in histoRectangleList)
            {
                if (rec.Visibility == Visibility.Visible)
                {
                    Matrix m = rec.RenderTransform.Value;
                    if (m != Matrix.Identity)
                    {
                        rec.Width = rec.Width * m.M11;
                        rec.Height = rec.Height * m.M11;
                        Canvas.SetLeft(rec, startHistogramRect.X + m.OffsetX);
                        Canvas.SetTop(rec, startHistogramRect.Y + m.OffsetY);
                        rec.RenderTransform = new MatrixTransform(Matrix.Identity);
                    }
                }
            }
        }

        /// <summary>
        /// Applies one matrix and stroke thickness to every registered map rectangle.
        /// </summary>
        private void SetMatrixTransformRectangleList(Matrix m, double strokeThickness)
        {
            foreach (Rectangle img in mapRectangleList)
            {
                img.RenderTransform = new MatrixTransform(m);
                img.StrokeThickness = strokeThickness;
            }
        }

        /// <summary>
        /// Sizes the map rectangle from two image points: their spread is scaled by map border over
        /// element size, and the pan offset by map size over zoomed image size. The stroke grows
        /// with the horizontal scale, by a quarter below 30 and one to one above.
        /// </summary>
        private void SetMapRectangle(Point tl, Point br)
        {
            Matrix mapM = new Matrix(1, 0, 0, 1, 0, 0);
            Matrix m = image.RenderTransform.Value;
            if (mapImage != null)
            {
                // First calculate the coordinates between the 2 points
                double width = 0, height = 0;
                if (br.X > tl.X)
                {
                    width = br.X - tl.X;
                    height = br.Y - tl.Y;
                }
                else
                {
                    width = tl.X - br.X;
                    height = tl.Y - br.Y;
                }

                // Then scale based on the proportions of the loaded image versus the scroll image

                double rectWidth = mapBorder.ActualWidth / image.ActualWidth * width;
                double rectHeight = mapBorder.ActualHeight / image.ActualHeight * height;

                double scale = image.ActualWidth >= image.ActualHeight ? mapBorder.ActualWidth / (image.ActualWidth * m.M11) : mapBorder.ActualHeight / (image.ActualHeight * m.M11);
                double loadedImageScaleFactor = border.ActualWidth / (image.ActualWidth * m.M11);
                mapM = new Matrix(rectWidth, 0, 0, rectHeight, m.OffsetX * scale * -1, m.OffsetY * scale * -1);

                if (mapM.M11 < 30)
                {
                    mapRectangle.StrokeThickness = 2 + mapM.M11 / 4;
                }
                else
                {
                    mapRectangle.StrokeThickness = 2 + mapM.M11;
                }
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }
        }

        /// <summary>
        /// Derives the map rectangle transform from the main matrix. Its scale is the visible
        /// fraction of the zoomed image, capped at 1, and its offset the negated pan offset scaled
        /// from zoomed image to map, not below 0. Example: border 800x600, image 600x600, M11 2:
        /// fraction 600/1200 = 0.5, map scale 150/1200 = 0.125, so OffsetX -300 gives 37.5.
        /// </summary>
        private Matrix SetRectangle(Matrix m)
        {
            Matrix mapM = new Matrix(1, 0, 0, 1, 0, 0);

            if (mapImage != null)
            {
                double scale = border.ActualWidth >= border.ActualHeight ? mapBorder.ActualHeight / (image.ActualHeight * m.M11) : mapBorder.ActualWidth / (image.ActualWidth * m.M11);
                double loadedImageScaleFactor = Math.Min(1,border.ActualWidth >= border.ActualHeight ? border.ActualHeight / (image.ActualHeight * m.M11) : border.ActualWidth / (image.ActualWidth * m.M11));
                mapM = new Matrix(loadedImageScaleFactor, 0, 0, loadedImageScaleFactor, Math.Max(0, m.OffsetX * scale * -1), Math.Max(0, m.OffsetY * scale * -1));
            }
            return mapM;
        }

        /// <summary>
        /// Redraws the column and row lines from the stored frame column and row. Those are scaled
        /// to element coordinates and passed through TranslatePoint, which includes the layout and
        /// render transforms, to get border positions. Each line's span is clipped to the image's
        /// on-screen footprint, reached from the element origin forward or backward depending on
        /// orientation and flip.
        /// </summary>
        private void ShowColumnRowHistogram()
        {
            double x = (double)ColumnHistogramAbsoluteXValue / (double)ImageWidth * image.ActualWidth;
            double y = (double)RowHistogramAbsoluteYValue / (double)ImageHeight * image.ActualHeight;
            Point p = image.TranslatePoint(new Point(x, y), (UIElement)image.Parent);
            Point ptImage = image.TranslatePoint(new Point(0, 0), (UIElement)image.Parent);
            if (ImageTopOrientation.north == currentTop)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    RowHistogramLeftValue = Math.Max(0, ptImage.X - image.ActualWidth * image.RenderTransform.Value.M11);
                    RowHistogramRightValue = Math.Min(ptImage.X, border.ActualWidth);
                }
                else
                {
                    RowHistogramLeftValue = Math.Max(0, ptImage.X);
                    RowHistogramRightValue = Math.Min(RowHistogramLeftValue + image.ActualWidth * image.RenderTransform.Value.M11, border.ActualWidth);
                }
                ColumnHistogramXValue = Math.Min(Math.Max(0, p.X), border.ActualWidth);

                ColumnHistogramTopValue = Math.Max(0, ptImage.Y);
                ColumnHistogramBottomValue = Math.Min(ColumnHistogramTopValue + image.ActualHeight * image.RenderTransform.Value.M11, border.ActualHeight);
                RowHistogramYValue = Math.Min(Math.Max(0, p.Y), border.ActualHeight);
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    RowHistogramLeftValue = Math.Max(0, ptImage.X);
                    RowHistogramRightValue = Math.Min(RowHistogramLeftValue + image.ActualWidth * image.RenderTransform.Value.M11, border.ActualWidth);
                }
                else
                {
                    RowHistogramLeftValue = Math.Max(0, ptImage.X - image.ActualWidth * image.RenderTransform.Value.M11);
                    RowHistogramRightValue = Math.Min(ptImage.X, border.ActualWidth);
                }
                ColumnHistogramXValue = Math.Min(Math.Max(0, p.X), border.ActualWidth);

                ColumnHistogramTopValue = Math.Max(0, ptImage.Y - image.ActualHeight * image.RenderTransform.Value.M11);

                ColumnHistogramBottomValue = Math.Min(ptImage.Y, border.ActualHeight);
                RowHistogramYValue = Math.Min(Math.Max(0, p.Y), border.ActualHeight);
            }
            else if (currentTop == ImageTopOrientation.east)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    ColumnHistogramTopValue = Math.Max(0, ptImage.Y - image.ActualWidth * image.RenderTransform.Value.M11);
                    ColumnHistogramBottomValue = Math.Min(ptImage.Y, border.ActualHeight);
                }
                else
                {
                    ColumnHistogramTopValue = Math.Max(0, ptImage.Y);
                    ColumnHistogramBottomValue = Math.Min(ptImage.Y + image.ActualWidth * image.RenderTransform.Value.M11, border.ActualHeight);
                }
                ColumnHistogramXValue = Math.Min(Math.Max(0, p.X), border.ActualWidth);

                RowHistogramLeftValue = Math.Max(0, ptImage.X - image.ActualHeight * image.RenderTransform.Value.M11);
                RowHistogramRightValue = Math.Min(ptImage.X, border.ActualWidth);
                RowHistogramYValue = Math.Min(Math.Max(0, p.Y), border.ActualHeight);
            }
            else if (currentTop == ImageTopOrientation.west)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    ColumnHistogramTopValue = Math.Max(0, ptImage.Y);
                    ColumnHistogramBottomValue = Math.Min(ptImage.Y + image.ActualHeight * image.RenderTransform.Value.M11, border.ActualHeight);
                }
                else
                {
                    ColumnHistogramTopValue = Math.Max(0, ptImage.Y - image.ActualWidth * image.RenderTransform.Value.M11);
                    ColumnHistogramBottomValue = Math.Min(ptImage.Y, border.ActualHeight);
                }
                ColumnHistogramXValue = Math.Min(Math.Max(0, p.X), border.ActualWidth);

                RowHistogramLeftValue = Math.Max(0, ptImage.X);
                RowHistogramRightValue = Math.Min(ptImage.X + image.ActualHeight * image.RenderTransform.Value.M11, border.ActualWidth);
                RowHistogramYValue = Math.Min(Math.Max(0, p.Y), border.ActualHeight);
            }
        }

        /// <summary>
        /// Redraws the single line's endpoints from the stored frame coordinates, scaled into
        /// element space and translated to the parent, then held inside the image's on-screen
        /// footprint with the same orientation and flip branches as the crosshair.
        /// </summary>
        private void ShowSingleHistogram()
        {
            double x = (double)SingleHistogramAbsoluteValueX1 / (double)ImageWidth * image.ActualWidth;
            double y = (double)SingleHistogramAbsoluteValueY1 / (double)ImageHeight * image.ActualHeight;
            double x2 = (double)SingleHistogramAbsoluteValueX2 / (double)ImageWidth * image.ActualWidth;
            double y2 = (double)SingleHistogramAbsoluteValueY2 / (double)ImageHeight * image.ActualHeight;

            Point p = image.TranslatePoint(new Point(x, y), (UIElement)image.Parent);
            Point p2 = image.TranslatePoint(new Point(x2, y2), (UIElement)image.Parent);
            Matrix m = image.RenderTransform.Value;
            Point ptImage = image.TranslatePoint(new Point(0, 0), (UIElement)image.Parent);
            if (ImageTopOrientation.north == currentTop)
            {
                SingleHistogramLineValueY1 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + image.ActualHeight * m.M11, border.ActualHeight));
                SingleHistogramLineValueY2 = Math.Min(Math.Max(p2.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + image.ActualHeight * m.M11, border.ActualHeight));

                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueX1 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - image.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p2.X, Math.Max(0, ptImage.X - image.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                }
                else
                {
                    SingleHistogramLineValueX1 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + image.ActualWidth * m.M11, border.ActualWidth));
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p2.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + image.ActualWidth * m.M11, border.ActualWidth));
                }
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                SingleHistogramLineValueY1 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - image.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                SingleHistogramLineValueY2 = Math.Min(Math.Max(p2.Y, Math.Max(0, ptImage.Y - image.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));

                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueX1 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + image.ActualWidth * m.M11, border.ActualWidth));
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p2.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + image.ActualWidth * m.M11, border.ActualWidth));
                }
                else
                {
                    SingleHistogramLineValueX1 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - image.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p2.X, Math.Max(0, ptImage.X - image.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                }
            }
            else if (currentTop == ImageTopOrientation.east)
            {
                SingleHistogramLineValueX1 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X - image.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));
                SingleHistogramLineValueX2 = Math.Min(Math.Max(p2.X, Math.Max(0, ptImage.X - image.ActualWidth * m.M11)), Math.Min(ptImage.X, border.ActualWidth));

                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueY1 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - image.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p2.Y, Math.Max(0, ptImage.Y - image.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                }
                else
                {
                    SingleHistogramLineValueY1 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + image.ActualHeight * m.M11, border.ActualHeight));
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p2.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + image.ActualHeight * m.M11, border.ActualHeight));
                }
            }
            else if (currentTop == ImageTopOrientation.west)
            {
                SingleHistogramLineValueX1 = Math.Min(Math.Max(p.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + image.ActualWidth * m.M11, border.ActualWidth));
                SingleHistogramLineValueX2 = Math.Min(Math.Max(p2.X, Math.Max(0, ptImage.X)), Math.Min(ptImage.X + image.ActualWidth * m.M11, border.ActualWidth));

                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueY1 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + image.ActualHeight * m.M11, border.ActualHeight));
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p2.Y, Math.Max(0, ptImage.Y)), Math.Min(ptImage.Y + image.ActualHeight * m.M11, border.ActualHeight));
                }
                else
                {
                    SingleHistogramLineValueY1 = Math.Min(Math.Max(p.Y, Math.Max(0, ptImage.Y - image.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p2.Y, Math.Max(0, ptImage.Y - image.ActualHeight * m.M11)), Math.Min(ptImage.Y, border.ActualHeight));
                }
            }
        }

        // This is triggered when Histogram is checked in the Bottom context menu so that the last region defined can be displayed
        public void ShowHistogramRectangle()
        {
            // A frame is needed because SetHistogramRectangle(bool) reads the camera through
            // currentFrame.
            if (currentFrame != null)
            {
                foreach (var rec in histoRectangleList)
                {
                    rec.Visibility = Visibility.Visible;
                }
                SetHistogramRectangle(true);
            }
        }

        /// <summary>
        /// Counts how many divisions by 1.1 bring M11 down to 1 or less, plus one: M11 1.0 gives 1
        /// and 1.1 gives 2.
        /// </summary>
        private int UnwindMatrix(Matrix m)
        {
            int zoom = 1;
            for (double z = m.M11; z > 1; z /= 1.1)
            {
                zoom += 1;
            }
            return zoom;
        }
        #endregion Private Methods

        /// <summary>
        /// Gates the right-button histogram and profile gestures; when false both right-button
        /// handlers do nothing.
        /// </summary>
        public bool AllowHistogram
        {
            get
            {
                return _AllowHistogram;
            }
            set
            {
                SetValue(ref _AllowHistogram, value);
            }
        }

        /// <summary>
        /// Frame column picked for the column and row analysis; ShowColumnRowHistogram turns it
        /// back into a screen position after every pan, zoom or rotation.
        /// </summary>
        public int ColumnHistogramAbsoluteXValue
        {
            get
            {
                return _ColumnHistogramAbsoluteXValue;
            }
            set
            {
                SetValue(ref _ColumnHistogramAbsoluteXValue, value);
            }
        }

        /// <summary>
        /// Column and row line values are border coordinates for the overlay lines, recomputed by
        /// ShowColumnRowHistogram and SetColumnRowHistogramPoint.
        /// </summary>
        public double ColumnHistogramBottomValue
        {
            get
            {
                return _ColumnHistogramBottomValue;
            }
            set
            {
                SetValue(ref _ColumnHistogramBottomValue, value);
            }
        }

        public double ColumnHistogramTopValue
        {
            get
            {
                return _ColumnHistogramTopValue;
            }
            set
            {
                SetValue(ref _ColumnHistogramTopValue, value);
            }
        }

        public double ColumnHistogramXValue
        {
            get
            {
                return _ColumnHistogramXValue;
            }
            set
            {
                SetValue(ref _ColumnHistogramXValue, value);
            }
        }

        /// <summary>
        /// Only carried through ImageSettings in the shown code; SetImageSettings does not restore
        /// it.
        /// </summary>
        public SharpDX.Direct2D1.ImageSource D3DImageSource
        {
            get
            {
                return _D3DImageSource;
            }
            set
            {
                SetValue(ref _D3DImageSource, value);
            }
        }

        /// <summary>
        /// WPF bitmap for the non-Direct2D path; RegisterImage binds each map image's Source to it
        /// as well.
        /// </summary>
        public System.Windows.Media.ImageSource FliImageSource
        {
            get
            {
                return _FliImageSource;
            }
            set
            {
                SetValue(ref _FliImageSource, value);
            }
        }

        public System.Drawing.Rectangle HistogramRectangle
        {
            get
            {
                return _HistogramRectangle;
            }
            set
            {
                SetValue(ref _HistogramRectangle, value);
            }
        }

        public Visibility HistogramVisibility
        {
            get
            {
                return _HistogramVisibility;
            }
            set
            {
                SetValue(ref _HistogramVisibility, value);
            }
        }

        // This is the current image that is being displayed
        public FliFrame.FliImageType ImageType
        {
            get
            {
                return _ImageType;
            }
            set
            {
                SetValue(ref _ImageType, value);
            }
        }

        /// <summary>
        /// Smaller of the host grid's width and height, as set by ImageGrid_SizeChanged.
        /// </summary>
        public double ImageSize
        {
            get
            {
                return _ImageSize;
            }
            set
            {
                SetValue(ref _ImageSize, value);
            }
        }

        public Visibility LineHistogramVisibility
        {
            get
            {
                return _LineHistogramVisibility;
            }
            set
            {
                SetValue(ref _LineHistogramVisibility, value);
            }
        }

        /// <summary>
        /// How far the zoomed image overhangs the border vertically, 0 when it fits; recomputed
        /// after resize, reset and zoom.
        /// </summary>
        public double MaxImageHeight
        {
            get
            {
                return _MaxImageHeight;
            }
            set
            {
                SetValue(ref _MaxImageHeight, value);
            }
        }

        public double MaxImageWidth
        {
            get
            {
                return _MaxImageWidth;
            }
            set
            {
                SetValue(ref _MaxImageWidth, value);
            }
        }

        public bool NewRenderRequired
        {
            get
            {
                return _NewRenderRequired;
            }
            set
            {
                SetValue(ref _NewRenderRequired, value);
            }
        }

        public int RowHistogramAbsoluteYValue
        {
            get
            {
                return _RowHistogramAbsoluteYValue;
            }
            set
            {
                SetValue(ref _RowHistogramAbsoluteYValue, value);
            }
        }

        public double RowHistogramLeftValue
        {
            get
            {
                return _RowHistogramLeftValue;
            }
            set
            {
                SetValue(ref _RowHistogramLeftValue, value);
            }
        }

        public double RowHistogramRightValue
        {
            get
            {
                return _RowHistogramRightValue;
            }
            set
            {
                SetValue(ref _RowHistogramRightValue, value);
            }
        }

        public double RowHistogramYValue
        {
            get
            {
                return _RowHistogramYValue;
            }
            set
            {
                SetValue(ref _RowHistogramYValue, value);
            }
        }

        public double ScrollBarLargeChangeHorizontal
        {
            get
            {
                return _ScrollBarLargeChangeHorizontal;
            }
            set
            {
                SetValue(ref _ScrollBarLargeChangeHorizontal, value);
            }
        }

        public double ScrollBarLargeChangeVertical
        {
            get
            {
                return _ScrollBarLargeChangeVertical;
            }
            set
            {
                SetValue(ref _ScrollBarLargeChangeVertical, value);
            }
        }

        public double ScrollBarSmallChangeHorizontal
        {
            get
            {
                return _ScrollBarSmallChangeHorizontal;
            }
            set
            {
                SetValue(ref _ScrollBarSmallChangeHorizontal, value);
            }
        }

        public double ScrollBarSmallChangeVertical
        {
            get
            {
                return _ScrollBarSmallChangeVertical;
            }
            set
            {
                SetValue(ref _ScrollBarSmallChangeVertical, value);
            }
        }

        /// <summary>
        /// Negated pan offset relative to the centred position. A changed value is passed on
        /// negated to image_ScrollBarMove_Horizontal, which pans unless AlreadyMoved shows the
        /// change came from this class syncing the bar.
        /// </summary>
        public double ScrollBarValueHorizontal
        {
            get
            {
                return _ScrollBarValueHorizontal;
            }
            set
            {
                double oldScrollBarValueHorizontal = _ScrollBarValueHorizontal;
                if (SetValue(ref _ScrollBarValueHorizontal, value))
                {
                    image_ScrollBarMove_Horizontal(-1 * oldScrollBarValueHorizontal, -1 * _ScrollBarValueHorizontal);
                }
            }
        }

        /// <summary>
        /// Vertical counterpart: a changed value is passed on negated to
        /// image_ScrollBarMove_Vertical, which pans unless AlreadyMoved is set.
        /// </summary>
        public double ScrollBarValueVertical
        {
            get
            {
                return _ScrollBarValueVertical;
            }
            set
            {
                double oldScrollBarValueVertical = _ScrollBarValueVertical;
                if (SetValue(ref _ScrollBarValueVertical, value))
                {
                    image_ScrollBarMove_Vertical(-1 * oldScrollBarValueVertical, -1 * _ScrollBarValueVertical);
                }
            }
        }

        /// <summary>
        /// Single-line endpoints in frame pixels, floored by SetHistogramSingle(Point) and read
        /// back by ShowSingleHistogram and SetHistogramSingle().
        /// </summary>
        public int SingleHistogramAbsoluteValueX1
        {
            get
            {
                return _SingleHistogramAbsoluteValueX1;
            }
            set
            {
                SetValue(ref _SingleHistogramAbsoluteValueX1, value);
            }
        }

        public int SingleHistogramAbsoluteValueX2
        {
            get
            {
                return _SingleHistogramAbsoluteValueX2;
            }
            set
            {
                SetValue(ref _SingleHistogramAbsoluteValueX2, value);
            }
        }

        public int SingleHistogramAbsoluteValueY1
        {
            get
            {
                return _SingleHistogramAbsoluteValueY1;
            }
            set
            {
                SetValue(ref _SingleHistogramAbsoluteValueY1, value);
            }
        }

        public int SingleHistogramAbsoluteValueY2
        {
            get
            {
                return _SingleHistogramAbsoluteValueY2;
            }
            set
            {
                SetValue(ref _SingleHistogramAbsoluteValueY2, value);
            }
        }

        /// <summary>
        /// Single-line endpoints in border coordinates for the drawn line.
        /// </summary>
        public double SingleHistogramLineValueX1
        {
            get
            {
                return _SingleHistogramLineValueX1;
            }
            set
            {
                SetValue(ref _SingleHistogramLineValueX1, value);
            }
        }

        public double SingleHistogramLineValueX2
        {
            get
            {
                return _SingleHistogramLineValueX2;
            }
            set
            {
                SetValue(ref _SingleHistogramLineValueX2, value);
            }
        }

        public double SingleHistogramLineValueY1
        {
            get
            {
                return _SingleHistogramLineValueY1;
            }
            set
            {
                SetValue(ref _SingleHistogramLineValueY1, value);
            }
        }

        public double SingleHistogramLineValueY2
        {
            get
            {
                return _SingleHistogramLineValueY2;
            }
            set
            {
                SetValue(ref _SingleHistogramLineValueY2, value);
            }
        }

        public Visibility SingleLineHistogramVisibility
        {
            get
            {
                return _SingleLineHistogramVisibility;
            }
            set
            {
                SetValue(ref _SingleLineHistogramVisibility, value);
            }
        }

        /// <summary>
        /// Based on the border's set Height, not its ActualHeight, less 50.
        /// </summary>
        public double SliderHeight
        {
            get
            {
                return border.Height - 50;
            }
        }

        public string Title
        {
            get
            {
                return _Title;
            }
            set
            {
                SetValue(ref _Title, value);
            }
        }

        public Visibility ZoomVisibility
        {
            get
            {
                return _ZoomVisibility;
            }
            set
            {
                SetValue(ref _ZoomVisibility, value);
            }
        }

        /// <summary>
        /// Exactly one of this and D3D11ImageVisibility is Visible, chosen by USE_D3D11_IMAGE.
        /// </summary>
        public Visibility RegularImageVisibility
        {
            get
            {
                return fliProCameraManager.USE_D3D11_IMAGE ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public Visibility D3D11ImageVisibility
        {
            get
            {
                return fliProCameraManager.USE_D3D11_IMAGE ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion Properties

        #region Protected Methods
        /// <summary>
        /// The handler is copied to a local so the null test and the call use the same delegate
        /// even if a subscriber detaches in between; the same pattern is used by the raisers below.
        /// </summary>
        protected virtual void OnFillBitmapAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = FillBitmapAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public virtual void OnMainImageChange(MainImageChangeEventArgs e)
        {
            EventHandler<MainImageChangeEventArgs> handler = MainImageChange;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public virtual void OnMouseAction(MouseActionEventArgs e)
        {
            EventHandler<MouseActionEventArgs> handler = MouseAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public virtual void OnZoomAction(ZoomActionEventArgs e)
        {
            EventHandler<ZoomActionEventArgs> handler = ZoomAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion Protected Methods

        /// <summary>
        /// Image offsets when the current drag or scroll started; image_MouseMove_Mover adds the
        /// pointer's travel since start to these.
        /// </summary>
        private Point origin1;
        /// <summary>
        /// Drag start in border coordinates, or the scroll value a scroll-bar move started from.
        /// </summary>
        private Point start;
        /// <summary>
        /// Region or line start in element coordinates, used for pixel conversions.
        /// </summary>
        private Point startHistogram;
        /// <summary>
        /// Same start point in border coordinates, used to place and size the overlay rectangles.
        /// </summary>
        private Point startHistogramRect;
        /// <summary>
        /// Map rectangle offsets and scaled start point, recorded at drag start so the map moves in
        /// step with the main image.
        /// </summary>
        private Point mapOrigin;
        private Point mapStart;

        /// <summary>
        /// Current border and image; most geometry reads these, and the mouse handlers and
        /// ImageGrid_SizeChanged can replace them.
        /// </summary>
        private Border border;
        private Image image;

        private Border mapBorder;
        /// <summary>
        /// Null when no map was registered; every map step is guarded on this field.
        /// </summary>
        private Image mapImage;
        private List<Image> mapImageList;
        private Rectangle mapRectangle;

        private Rectangle histoRectangle;

        /// <summary>
        /// Reset to north by ResetImage; stepped by RotateImage and the flips.
        /// </summary>
        private ImageTopOrientation currentTop = ImageTopOrientation.north;
        /// <summary>
        /// Rotation in degrees, kept to 0, 90, 180 or 270 by RotateImage.
        /// </summary>
        private int currentRotate = 0;

        /// <summary>
        /// Set while code writes the scroll values so the setters do not pan again.
        /// </summary>
        private bool AlreadyMoved = false;

        private MainWindowViewModel mwvm;

        /// <summary>
        /// Frame shown now; null means no frame, in which case conversions fall back to element
        /// sizes.
        /// </summary>
        private FliFrame currentFrame = null;

        /// <summary>
        /// Pixel size of the current image type, refreshed when a frame is set or resources are
        /// checked; pixel and overlay conversions scale by these.
        /// </summary>
        private int ImageWidth;
        private int ImageHeight;

        /// <summary>
        /// Capture flags: a right press sets one of them by analysis mode, image_MouseMove routes
        /// by them, and a right release or ApplyRegionDefinition clears all four.
        /// </summary>
        private bool ActiveHistogramCapture = false;

        private bool ActiveColumnRowCapture = false;

        private bool ActiveRegionCapture = false;

        private bool ActiveSingleCapture = false;

        /// <summary>
        /// Static, so the effect registration is shared by every instance.
        /// </summary>
        private static bool _effectRegistered = false;

        private bool _AllowHistogram;

        private int _ColumnHistogramAbsoluteXValue;

        private double _ColumnHistogramBottomValue;
        private double _ColumnHistogramTopValue;
        private double _ColumnHistogramXValue;

        private SharpDX.Direct2D1.ImageSource _D3DImageSource;

        private System.Windows.Media.ImageSource _FliImageSource;

        private System.Drawing.Rectangle _HistogramRectangle;

        private double _ImageSize;

        private double _MaxImageHeight;

        private double _MaxImageWidth;

        /// <summary>
        /// Lower end of the display range; RequestRender passes it to the effect and subtracts it
        /// from Max for the scale.
        /// </summary>
        public float Min;

        private bool _NewRenderRequired;

        private int _RowHistogramAbsoluteYValue;

        private double _RowHistogramLeftValue;

        private double _RowHistogramRightValue;

        private double _RowHistogramYValue;

        private double _ScrollBarValueHorizontal;

        private double _ScrollBarValueVertical;

        private int _SingleHistogramAbsoluteValueX1;

        private int _SingleHistogramAbsoluteValueX2;

        private int _SingleHistogramAbsoluteValueY1;

        private int _SingleHistogramAbsoluteValueY2;

        private double _SingleHistogramLineValueX1;

        private double _SingleHistogramLineValueX2;
        private double _SingleHistogramLineValueY1;
        private double _SingleHistogramLineValueY2;
    }
}
