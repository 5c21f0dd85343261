using FenvoZo.View;
using DrataNo;
using CalteBex;
using CalteBex.Mvvm;
using CyroTec;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace FenvoZo.ViewModel
{
    /// <summary>
    /// Derives from ObservableProperties, whose SetValue raises the change notification for each
    /// bindable property below; the two scrollbar setters also use its boolean result to decide
    /// whether to move the image.
    /// </summary>
    public class ImagePanelViewModel : ObservableProperties
    {
        /// <summary>
        /// Titles built by SetImageFrame: the gain prefixes end in " - " so that a gain name or a
        /// correction title can be appended, while the merged and result titles are used alone or
        /// joined with an explicit " - ".
        /// </summary>
        public const string IMAGE_TITLE_HIGH_GAIN = "High Gain Image - ";
        public const string IMAGE_TITLE_LOW_GAIN = "Low Gain Image - ";
        public const string IMAGE_TITLE_MERGED = "Merged Image";
        public const string IMAGE_TITLE_STACKED_HIGH_GAIN = "Stacked High Gain Image - ";
        public const string IMAGE_TITLE_STACKED_LOW_GAIN = "Stacked Low Gain Image - ";
        public const string IMAGE_TITLE_STACKED_MERGED = "Stacked Merged Image";
        public const string IMAGE_TITLE_FLAT_FIELD_CORRECTED = "Flat Field Corrected Results Image";
        public const string IMAGE_TITLE_FPN_CORRECTED = "FPN Corrected Image";
        public const string IMAGE_TITLE_DIFFERENCE = "Difference Results Image";
        public const string IMAGE_TITLE_MANUALLY_MERGED = "Manually Merged Image";

        /// <summary>
        /// Image render offset captured when a drag or scrollbar move begins; image_MouseMove_Mover
        /// adds the pointer travel since start to it, so origin1 and start must always be set
        /// together before a move.
        /// </summary>
        private Point origin1;
        /// <summary>
        /// Pointer position relative to the border at drag start, or a scrollbar value standing in
        /// for it on one axis; all pan travel is measured from this point.
        /// </summary>
        private Point start;
        /// <summary>
        /// Right-button press point in image-local coordinates; region and line selections convert
        /// it to frame pixels as their fixed corner or first endpoint.
        /// </summary>
        private Point startHistogram;
        /// <summary>
        /// The same press point in border coordinates, used to place and size the on-screen
        /// selection rectangles.
        /// </summary>
        private Point startHistogramRect;
        /// <summary>
        /// Minimap rectangle offset at drag start; during a pan the rectangle moves against the
        /// drag by the pointer travel scaled into map units.
        /// </summary>
        private Point mapOrigin;
        /// <summary>
        /// Drag start point already multiplied by the map proportion, so the mover can subtract it
        /// from scaled pointer positions.
        /// </summary>
        private Point mapStart;
        /// <summary>
        /// Every registered image; all receive the same render and layout transforms so that
        /// stacked views stay aligned. BorderSizeChanged reads entry 0, so at least one
        /// registration must come first.
        /// </summary>
        private List<System.Windows.Controls.Image> imageList = new List<System.Windows.Controls.Image>();
        private Border border;
        /// <summary>
        /// Reference image for size and pointer queries; RegisterImage, ImageGrid_SizeChanged and
        /// the button-down handlers reassign it, so it follows the element last registered, resized
        /// or clicked.
        /// </summary>
        private System.Windows.Controls.Image image = null;
        /// <summary>
        /// Optional minimap image; while it is null every minimap branch in this class is skipped.
        /// </summary>
        private System.Windows.Controls.Image mapImage = null;
        /// <summary>
        /// Created on the first registration that supplies a minimap image, and left null
        /// otherwise.
        /// </summary>
        private List<System.Windows.Controls.Image> mapImageList = null;
        private Border mapBorder = null;
        /// <summary>
        /// Minimap rectangle marking the visible part of the zoomed image; its render matrix
        /// follows the image matrix at map scale.
        /// </summary>
        private Rectangle mapRectangle;
        private List<Rectangle> mapRectangleList = new List<Rectangle>();
        /// <summary>
        /// Last registered selection rectangle; drawing goes through histoRectangleList so every
        /// registered panel shows the same selection.
        /// </summary>
        private Rectangle histoRectangle;
        private List<Rectangle> histoRectangleList = new List<Rectangle>();
        /// <summary>
        /// Which image edge currently faces the top of the panel. Together with the sign of
        /// currentScaleX * currentScaleY, negative when exactly one flip is active, it decides
        /// where the image's local origin lands on screen, which the clamping, zoom-centre and
        /// overlay code all depend on.
        /// </summary>
        private ImageTopOrientation currentTop = ImageTopOrientation.north;
        /// <summary>
        /// Layout rotation in degrees, a multiple of 90 that RotateImage keeps between 0 and 270.
        /// </summary>
        private int currentRotate = 0;
        /// <summary>
        /// Layout scale signs, 1 or -1; each flip negates one of them.
        /// </summary>
        private int currentScaleX = 1;
        private int currentScaleY = 1;
        /// <summary>
        /// Set while this class writes ScrollBarValueHorizontal or ScrollBarValueVertical itself,
        /// so the handlers called from those setters skip the pan and broadcast that a user scroll
        /// would cause.
        /// </summary>
        private bool AlreadyMoved = false;
        /// <summary>
        /// Frame on display, or null; many conversions fall back to displayed sizes and a zero
        /// origin when it is null.
        /// </summary>
        private FliFrame currentFrame = null;
        /// <summary>
        /// Pixel size of the current frame for ImageType, refreshed by GetImageSize,
        /// RefreshImageFrame and SetImageFrame; every screen-to-pixel conversion scales by
        /// ImageWidth / image.ActualWidth and the matching height ratio.
        /// </summary>
        private int ImageWidth = 0;
        private int ImageHeight = 0;
        private MainWindowViewModel mwvm;
        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        /// <summary>
        /// Right-drag modes. image_MouseRightButtonDown sets one according to the analysis mode,
        /// image_MouseMove dispatches on them, and image_MouseRightButtonUp clears all four; with
        /// none set, a captured move pans the image.
        /// </summary>
        private bool ActiveHistogramCapture = false;
        private bool ActiveColumnRowCapture = false;
        private bool ActiveRegionCapture = false;
        private bool ActiveSingleCapture = false;
        private ControlPanelViewModel cpvm = ControlPanelViewModel.Instance;

        public enum ImageTopOrientation
        {
            north,
            south,
            east,
            west
        }

        /// <summary>
        /// Keeps the pan position proportional when the border resizes: each offset is divided by
        /// the previous border size and multiplied by the new one. Example: OffsetX -100 in a
        /// 400-wide border gives -0.25, and at 800 wide the offset becomes -200. The overlays and
        /// scroll ranges are then recomputed from the adjusted matrix.
        /// </summary>
        public void BorderSizeChanged(SizeChangedEventArgs e)
        {
            image = imageList[0];
            Matrix m = image.RenderTransform.Value;
            double scaleX = m.OffsetX / e.PreviousSize.Width;
            double scaleY = m.OffsetY / e.PreviousSize.Height;

            m.OffsetX = scaleX * e.NewSize.Width;
            m.OffsetY = scaleY * e.NewSize.Height;
            SetMatrixTransformImageList(m);
            ShowColumnRowHistogram();
            ShowSingleHistogram();

            // Scroll range is the zoomed height beyond the border, or 0 when it fits; M11 serves
            // both axes because zoom is uniform. Example: 500 high at zoom 1.21 in a 500-high
            // border gives 105.
            MaxImageHeight = image.ActualHeight * m.M11 <= border.ActualHeight ? 0.0d : image.ActualHeight * m.M11 - border.ActualHeight;
            MaxImageWidth = image.ActualWidth * m.M11 <= border.ActualWidth ? 0.0d : image.ActualWidth * m.M11 - border.ActualWidth;
        }

        /// <summary>
        /// Wheel zoom around the pointer. The image-local pointer position is turned into screen
        /// coordinates by adding the border's screen origin, because the mover subtracts that
        /// origin again. The broadcast carries the position as a fraction of the image size, so a
        /// panel of another size can replay it through the overload below.
        /// </summary>
        public void GrabPanel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Point o = e.MouseDevice.GetPosition(image);
            Point absoluteP = border.PointToScreen(new Point(0, 0));
            GrabPanel_MouseWheel_Mover(e, absoluteP.X + o.X, absoluteP.Y + o.Y, 1);

            MouseActionEventArgs mouseArgs = new MouseActionEventArgs()
            {
                Action = MouseActionEnum.MouseWheel,
                MouseArgs = e,
                xOffset = o.X / image.ActualWidth,
                yOffset = o.Y / image.ActualHeight,
                Count = 1
            };
            OnMouseAction(mouseArgs);
        }

        /// <summary>
        /// Replays a broadcast wheel zoom: the fractions are scaled back by this panel's displayed
        /// image size and passed on as screen coordinates with the same step count.
        /// </summary>
        public void GrabPanel_MouseWheel(MouseWheelEventArgs e, double xOffset, double yOffset, int count)
        {
            Point absoluteP = border.PointToScreen(new Point(0, 0));
            xOffset *= image.ActualWidth;
            yOffset *= image.ActualHeight;
            GrabPanel_MouseWheel_Mover(e, absoluteP.X + xOffset, absoluteP.Y + yOffset, count);
        }

        /// <summary>
        /// Applies count zoom steps of 1.1 around a point and then updates everything that depends
        /// on the matrix: scrollbar step sizes, minimap rectangle, clamping, overlays, scroll
        /// values and the ZoomAction count. A positive Delta zooms in; zero or negative zooms out.
        /// Callers must pass screen coordinates, since the border's screen origin is subtracted
        /// here.
        /// </summary>
        private void GrabPanel_MouseWheel_Mover(MouseWheelEventArgs e, double xOffset, double yOffset, int count)
        {
            Point absoluteP = border.PointToScreen(new Point(0, 0));
            Matrix m = image.RenderTransform.Value;
            // Back to the caller's element-relative position, then remapped for the current
            // rotation and flips before it is used as the scaling centre.
            double centerX = xOffset - absoluteP.X;
            double centerY = yOffset - absoluteP.Y;
            GetTransformedCenterPoints(ref centerX, ref centerY);
            for(int i = 0; i < count; i ++)
            {
                if (e.Delta > 0)
                {
                    // ScaleAtPrepend applies the scale before the existing matrix, so the centre
                    // is given in the image's untransformed coordinates and that point keeps its
                    // place on screen.
                    m.ScaleAtPrepend(1.1, 1.1, centerX, centerY);
                }
                else if (m.M11 > 1.09)
                {
                    // Zooming out only happens while the scale is above 1.09, so repeated steps
                    // cannot shrink the image below its fitted size.
                    m.ScaleAtPrepend(1.0 / 1.1, 1.0 / 1.1, centerX, centerY);
                }
            }
            // Any scale below 1.09 snaps to identity, which also drops the pan offset. Example: at
            // 1.1 one step out gives 1.0, and the whole matrix resets.
            if (m.M11 < 1.09)
            {
                m = Matrix.Identity;
            }
            // Scrollbar steps are 1% of the zoomed size, at least 1, with the small step at half
            // of the large one. Example: 800 wide at zoom 2 gives 16 and 8.
            ScrollBarLargeChangeHorizontal = Math.Max(1, image.ActualWidth * m.M11 / 100);
            ScrollBarSmallChangeHorizontal = ScrollBarLargeChangeHorizontal / 2;
            ScrollBarLargeChangeVertical = Math.Max(1, image.ActualHeight * m.M11 / 100);
            ScrollBarSmallChangeVertical = ScrollBarLargeChangeVertical / 2;
            // Minimap matrix for the new zoom, built before clamping so both matrices are clamped
            // together.
            Matrix mapM = SetRectangle(m);

            KeepImageInsideBorder(ref m, ref mapM);
            // The count is roughly the number of 1.1 steps plus one, the value zoom listeners
            // receive.
            ZoomActionEventArgs zoomArgs = new ZoomActionEventArgs() { Count = UnwindMatrix(m) };

            if (mapImage != null)
            {
                if (zoomArgs.Count < 15)
                {
                    // Outline thickness grows with zoom so the shrinking map rectangle stays
                    // visible; Count is an int, so these divisions truncate. Example: Count 9
                    // gives 2 + 2 = 4, Count 20 gives 12, Count 30 gives 40.
                    mapRectangle.StrokeThickness = 2 + zoomArgs.Count / 4;
                }
                else if (zoomArgs.Count < 30)
                {
                    mapRectangle.StrokeThickness = 2 + zoomArgs.Count / 2;
                }
                else
                {
                    mapRectangle.StrokeThickness = 10 + zoomArgs.Count;
                }
            }

            SetMatrixTransformImageList(m);
            // The map rectangle field can still be null when nothing with a map was registered.
            if (mapRectangle != null)
            {
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }

            MaxImageHeight = image.ActualHeight * m.M11 <= border.ActualHeight ? 0.0d : image.ActualHeight * m.M11 - border.ActualHeight;
            MaxImageWidth = image.ActualWidth * m.M11 <= border.ActualWidth ? 0.0d : image.ActualWidth * m.M11 - border.ActualWidth;
            ShowColumnRowHistogram();
            ShowSingleHistogram();
            // The flag is on while the scroll values are written, so the setters do not start a
            // second pan; it is cleared right after.
            AlreadyMoved = true;

            // The scroll value is the negated left-edge position: the image is laid out centred
            // with scrollGap on each side, so its left edge sits at scrollGap + OffsetX. Example:
            // border 600, image 500, offset -150 gives a gap of 50 and a scroll value of 100.
            double scrollGap = (border.ActualWidth - image.ActualWidth) / 2;
            double scrollGapV = (border.ActualHeight - image.ActualHeight) / 2;
            ScrollBarValueHorizontal = -1 * (m.OffsetX + scrollGap);
            ScrollBarValueVertical = -1 * (m.OffsetY + scrollGapV);

            AlreadyMoved = false;
            // Raised last, once the matrix and the scroll values are final.
            OnZoomAction(zoomArgs);
        }

        /// <summary>
        /// Remaps a zoom centre for the current orientation and flip parity, reading
        /// image.ActualWidth and ActualHeight as the unrotated size. North mirrors x only when
        /// exactly one flip is active. South mirrors both axes, or only y with one flip. East sets
        /// x to height minus y and y to x, or to width minus x with one flip; west sets x to y and
        /// y to width minus x, or to x with one flip.
        /// </summary>
        private void GetTransformedCenterPoints(ref double centerX, ref double centerY)
        {
            if (currentTop == ImageTopOrientation.north)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    centerX = image.ActualWidth - centerX;
                }
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    centerY = image.ActualHeight - centerY;
                }
                else
                {
                    centerX = image.ActualWidth - centerX;
                    centerY = image.ActualHeight - centerY;
                }

            }
            else if (currentTop == ImageTopOrientation.east)
            {
                double temp = centerX;
                centerX = image.ActualHeight - centerY;
                if (currentScaleX * currentScaleY < 0)
                {
                    centerY = image.ActualWidth - temp;
                }
                else
                {
                    centerY = temp;
                }

            }
            else if (currentTop == ImageTopOrientation.west)
            {
                double temp = centerX;
                centerX = centerY;
                if (currentScaleX * currentScaleY < 0)
                {
                    centerY = temp;
                }
                else
                {
                    centerY = image.ActualWidth - temp;
                }
            }
        }

        /// <summary>
        /// Ends a left-button drag: it releases the capture taken at button down and resets the
        /// application-wide cursor override. The broadcast carries zero offsets because a release
        /// has no position to replay.
        /// </summary>
        public void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //Set the flag that indicates that the image is no longer being dragged.
            image.ReleaseMouseCapture();

            Mouse.OverrideCursor = Cursors.Arrow;
            MouseActionEventArgs mouseArgs = new MouseActionEventArgs()
            {
                Action = MouseActionEnum.MouseLeftButtonUp,
                MouseArgs = e,
                xOffset = 0,
                yOffset = 0
            };
            OnMouseAction(mouseArgs);
        }

        /// <summary>
        /// Acts only on captured moves, so nothing happens until a button-down handler has captured
        /// the mouse. An active right-drag mode updates its selection; otherwise the image pans.
        /// </summary>
        public void image_MouseMove(object sender, MouseEventArgs e)
        {
            if (!image.IsMouseCaptured) return;
            Point p = e.MouseDevice.GetPosition(border);
            Point pImg = e.MouseDevice.GetPosition(image);

            if (ActiveHistogramCapture || ActiveRegionCapture)
            {
                // Region modes resize the rubber-band rectangle and report it with analyze false,
                // leaving the analysis for the button release.
                SetHistogramRectangle(p, pImg, false);
            }
            else if (ActiveColumnRowCapture)
            {
                // Column/row modes move the crosshair in border coordinates, then convert the
                // image-local point to a frame pixel and report it.
                SetColumnRowHistogramPoint((System.Windows.Controls.Image)sender, p);
                SetHistogramColumnRow(pImg);
            }
            else if (ActiveSingleCapture)
            {
                SetSingleHistogramPoint((System.Windows.Controls.Image)sender, p, false);
                SetHistogramSingle(pImg);
            }
            else
            {
                // Plain drag: screen coordinates for the mover and a broadcast with both offsets
                // divided by the border width; the replay overload multiplies both by the width,
                // so the two must change together.
                Point absoluteP = border.PointToScreen(new Point(0, 0));
                image_MouseMove_Mover(absoluteP.X + p.X, absoluteP.Y + p.Y);

                MouseActionEventArgs mouseArgs = new MouseActionEventArgs()
                {
                    Action = MouseActionEnum.MouseMove,
                    MouseArgs = e,
                    xOffset = p.X / border.ActualWidth,
                    yOffset = p.Y / border.ActualWidth
                };
                OnMouseAction(mouseArgs);
            }
        }

        /// <summary>
        /// Replays a broadcast drag: fractions of the border width become this panel's border
        /// coordinates. It relies on anchors set by the replay of the matching button-down.
        /// </summary>
        public void image_MouseMove(MouseEventArgs e, double xOffset, double yOffset)
        {
            Point absoluteP = border.PointToScreen(new Point(0, 0));
            xOffset *= border.ActualWidth;
            yOffset *= border.ActualWidth;
            image_MouseMove_Mover(absoluteP.X + xOffset, absoluteP.Y + yOffset);
        }

        /// <summary>
        /// Pans to a pointer position given in screen coordinates: the new offset is origin1 plus
        /// the travel since start. Example: origin1.X -100, start.X 200 and a pointer at 250 give
        /// an offset of -50. The minimap rectangle moves the other way by the same travel in map
        /// units. After clamping, the images, map, overlays and scroll values are updated.
        /// </summary>
        public void image_MouseMove_Mover(double xOffset, double yOffset)
        {
            Point absoluteP = border.PointToScreen(new Point(0, 0));
            Matrix m = image.RenderTransform.Value;
            // Default matrix when there is no map; KeepImageInsideBorder may still write its
            // offsets, but it is applied only when a map exists.
            Matrix mapM = new Matrix();

            m.OffsetX = origin1.X + ((xOffset - absoluteP.X) - start.X);
            m.OffsetY = origin1.Y + ((yOffset - absoluteP.Y) - start.Y);
            if (mapImage != null)
            {
                mapM = mapRectangle.RenderTransform.Value;
                // Map units per border unit, measured along the border's shorter side. Example: in
                // an 800x600 border, a 150-high rectangle at scale 1 gives 150 / 600 = 0.25.
                double proportion = border.ActualWidth >= border.ActualHeight ? mapRectangle.Height * mapM.M11 / border.ActualHeight : mapRectangle.Width * mapM.M11 / border.ActualWidth;
                mapM.OffsetX = mapOrigin.X - (((xOffset - absoluteP.X) * proportion) - mapStart.X);
                mapM.OffsetY = mapOrigin.Y - (((yOffset - absoluteP.Y) * proportion) - mapStart.Y);
            }

            KeepImageInsideBorder(ref m, ref mapM);
            SetMatrixTransformImageList(m);
            if (mapImage != null)
            {
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }
            ShowColumnRowHistogram();
            ShowSingleHistogram();
            AlreadyMoved = true;
            double scrollGap = (border.ActualWidth - image.ActualWidth) / 2;
            double scrollGapV = (border.ActualHeight - image.ActualHeight) / 2;
            ScrollBarValueHorizontal = -1 * (m.OffsetX + scrollGap);
            ScrollBarValueVertical = -1 * (m.OffsetY + scrollGapV);
            AlreadyMoved = false;
        }

        /// <summary>
        /// Starts a left-button drag. A press while the image already holds capture, such as during
        /// a right-drag, is ignored. The sender becomes the reference image, the mouse is captured
        /// so moves keep arriving outside the element, and start, origin1, mapStart and mapOrigin
        /// are recorded for image_MouseMove_Mover.
        /// </summary>
        public void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (image != null && image.IsMouseCaptured) return;
            image = (System.Windows.Controls.Image)sender;

            //Set the "mouse captured" flag since we've started to drag the image.
            image.CaptureMouse();

            // Application-wide override: the hand cursor stays until the button-up sets the arrow.
            Mouse.OverrideCursor = Cursors.Hand;
            start = e.GetPosition(border);
            origin1.X = this.image.RenderTransform.Value.OffsetX;
            origin1.Y = this.image.RenderTransform.Value.OffsetY;
            if (mapImage != null)
            {
                // Map anchors are taken from the first registered map rectangle.
                mapRectangle = mapRectangleList[0];
                Matrix mm = mapRectangle.RenderTransform.Value;
                double proportion = border.ActualWidth >= border.ActualHeight ? mapRectangle.Height * mm.M11 / border.ActualHeight : mapRectangle.Width * mm.M11 / border.ActualWidth;
                mapStart = new Point(start.X * proportion, start.Y * proportion);
                mapOrigin.X = mapRectangle.RenderTransform.Value.OffsetX;
                mapOrigin.Y = mapRectangle.RenderTransform.Value.OffsetY;
            }

            MouseActionEventArgs mouseArgs = new MouseActionEventArgs()
            {
                Action = MouseActionEnum.MouseLeftButtonDown,
                MouseArgs = e,
                xOffset = start.X / border.ActualWidth,
                yOffset = start.Y / border.ActualWidth,
            };
            OnMouseAction(mouseArgs);
        }

        /// <summary>
        /// Replay of a broadcast button-down: sets the same anchors from fractions of the border
        /// width but neither captures the mouse nor changes the cursor, so only the replayed moves
        /// that follow pan this panel.
        /// </summary>
        public void image_MouseLeftButtonDown(MouseButtonEventArgs e, double xOffset, double yOffset)
        {
            xOffset *= border.ActualWidth;
            yOffset *= border.ActualWidth;
            start = new Point(xOffset, yOffset);
            origin1.X = this.image.RenderTransform.Value.OffsetX;
            origin1.Y = this.image.RenderTransform.Value.OffsetY;
            if (mapImage != null)
            {
                Matrix mm = mapRectangle.RenderTransform.Value;
                double proportion = border.ActualWidth >= border.ActualHeight ? mapRectangle.Height * mm.M11 / border.ActualHeight : mapRectangle.Width * mm.M11 / border.ActualWidth;
                mapStart = new Point(start.X * proportion, start.Y * proportion);
                mapOrigin.X = mapRectangle.RenderTransform.Value.OffsetX;
                mapOrigin.Y = mapRectangle.RenderTransform.Value.OffsetY;
            }
        }

        /// <summary>
        /// Starts a right-drag selection when AllowHistogram is set. It records the press point in
        /// border and image coordinates, captures the mouse so image_MouseMove receives the drag,
        /// converts the press point to a frame pixel, and starts the selection that matches
        /// mwvm.ImageAnalysisValue. A mode not listed in the switch sets no capture flag.
        /// </summary>
        public void image_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (AllowHistogram)
            {
                image = (System.Windows.Controls.Image) sender;

                var mouseArgs = new MouseActionEventArgs()
                {
                    Action = MouseActionEnum.MouseRightButtonDown,
                    MouseArgs = e,
                    xOffset = 0,
                    yOffset = 0
                };
                startHistogramRect = e.GetPosition(border);
                startHistogram = e.GetPosition(image);
                image.CaptureMouse();
                OnMouseAction(mouseArgs);

                // Frame pixel = frame origin + image-local position × frame size ÷ displayed size.
                // Example: a frame 2048 wide at UL.X 100 shown 512 wide, pressed at x 128, gives
                // 100 + 512 = 612. Without a frame, displayed units and a zero origin are used; a
                // zero displayed width yields the origin alone.
                double proportionX = currentFrame == null ? (double)image.ActualWidth : ImageWidth;
                double proportionY = currentFrame == null ? (double)image.ActualHeight : ImageHeight;
                double kx = currentFrame == null ? (double)0 : currentFrame.FrameAreaWH.UL.X;
                double ky = currentFrame == null ? (double)0 : currentFrame.FrameAreaWH.UL.Y;

                var histPoint = new Point(kx + (image.ActualWidth == 0 ? 0 : startHistogram.X * proportionX / image.ActualWidth),
                    ky + (image.ActualWidth == 0 ? 0 : startHistogram.Y * proportionX / image.ActualWidth));

                switch(mwvm.ImageAnalysisValue) {
                    case ControlPanelViewModel.ImageAnalysisEnum.HistogramRegion:
                        // Region selection starts as a zero-size region at the press point,
                        // reported without analysis, and every selection rectangle is reset to
                        // that point and shown.
                        ActiveHistogramCapture = true;
                        mwvm.HistogramDefinedInImage(histPoint, histPoint, 0, 0, false, false);
                        foreach (var rect in histoRectangleList)
                        {
                            Canvas.SetLeft(rect, startHistogramRect.X);
                            Canvas.SetTop(rect, startHistogramRect.Y);
                            rect.Width = 0;
                            rect.Height = 0;
                            rect.Visibility = Visibility.Visible;
                        }
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogram:
                    case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowProfile:
                        // Crosshair modes redraw the lines, move them to the press point and
                        // report its frame pixel at once, before the drag flag is set.
                        ShowColumnRowHistogram();
                        SetColumnRowHistogramPoint((System.Windows.Controls.Image)sender, startHistogramRect);
                        SetHistogramColumnRow(startHistogram);
                        ActiveColumnRowCapture = true;
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogramRegion:
                    case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowProfileRegion:
                        // Region column/row modes show the same zero-size rectangles and report
                        // the zero-size region.
                        ActiveRegionCapture = true;
                        foreach (var rect in histoRectangleList)
                        {
                            Canvas.SetLeft(rect, startHistogramRect.X);
                            Canvas.SetTop(rect, startHistogramRect.Y);
                            rect.Width = 0;
                            rect.Height = 0;
                            rect.Visibility = Visibility.Visible;
                        }
                        mwvm.HistogramDefinedInImage(histPoint, histPoint, 0, 0, false, false);
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.SingleHistogram:
                    case ControlPanelViewModel.ImageAnalysisEnum.SingleProfile:
                        // Line modes set both endpoints to the press point, so the line starts as
                        // a single point that the drag then stretches.
                        ShowSingleHistogram();
                        SetSingleHistogramPoint((System.Windows.Controls.Image)sender, startHistogramRect, true);
                        SingleHistogramLineValueY1 = SingleHistogramLineValueY2;
                        SingleHistogramLineValueX1 = SingleHistogramLineValueX2;
                        SetHistogramSingle(startHistogram);
                        ActiveSingleCapture = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Moves the crosshair to p, in border coordinates, clamping each axis to the part of the
        /// displayed image inside the border. e is where the image's local origin lands in the
        /// parent; after a flip or rotation that origin sits on the right or bottom edge, so the
        /// range extends left or up from e. Example, north and unflipped: e.X -50 and width 500 at
        /// zoom 2 give a range from 0 to the smaller of 950 and the border width.
        /// </summary>
        private void SetColumnRowHistogramPoint(System.Windows.Controls.Image imagePanel, Point p)
        {
            Point e = image.TranslatePoint(new Point(0, 0), (UIElement)image.Parent);
            Matrix m = image.RenderTransform.Value;
            if (currentTop == ImageTopOrientation.north)
            {
                RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y)), Math.Min(e.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, e.X - imagePanel.ActualWidth * m.M11)), Math.Min(e.X, border.ActualWidth));
                }
                else
                {
                    ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, e.X)), Math.Min(e.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                }
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y - imagePanel.ActualHeight * m.M11)), Math.Min(e.Y, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, e.X)), Math.Min(e.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                }
                else
                {
                    ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, e.X - imagePanel.ActualWidth * m.M11)), Math.Min(e.X, border.ActualWidth));
                }

            }
            else if (currentTop == ImageTopOrientation.east)
            {
                ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, e.X - imagePanel.ActualWidth * m.M11)), Math.Min(e.X, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y - imagePanel.ActualHeight * m.M11)), Math.Min(e.Y, border.ActualHeight));
                }
                else
                {
                    RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y)), Math.Min(e.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
            }
            else if (currentTop == ImageTopOrientation.west)
            {
                ColumnHistogramXValue = Math.Min(Math.Max(p.X, Math.Max(0, e.X)), Math.Min(e.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y)), Math.Min(e.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
                else
                {
                    RowHistogramYValue = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y - imagePanel.ActualHeight * m.M11)), Math.Min(e.Y, border.ActualHeight));
                }
            }
        }

        /// <summary>
        /// Same clamping as SetColumnRowHistogramPoint, written to the second line endpoint only.
        /// </summary>
        private void SetSingleHistogramPoint(System.Windows.Controls.Image imagePanel, Point p)
        {

            Point e = image.TranslatePoint(new Point(0, 0), (UIElement)image.Parent);
            Matrix m = image.RenderTransform.Value;

            if (currentTop == ImageTopOrientation.north)
            {
                SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y)), Math.Min(e.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, e.X - imagePanel.ActualWidth * m.M11)), Math.Min(e.X, border.ActualWidth));
                }
                else
                {
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, e.X)), Math.Min(e.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                }
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y - imagePanel.ActualHeight * m.M11)), Math.Min(e.Y, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, e.X)), Math.Min(e.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                }
                else
                {
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, e.X - imagePanel.ActualWidth * m.M11)), Math.Min(e.X, border.ActualWidth));
                }

            }
            else if (currentTop == ImageTopOrientation.east)
            {
                SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, e.X - imagePanel.ActualWidth * m.M11)), Math.Min(e.X, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y - imagePanel.ActualHeight * m.M11)), Math.Min(e.Y, border.ActualHeight));
                }
                else
                {
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y)), Math.Min(e.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
            }
            else if (currentTop == ImageTopOrientation.west)
            {
                SingleHistogramLineValueX2 = Math.Min(Math.Max(p.X, Math.Max(0, e.X)), Math.Min(e.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y)), Math.Min(e.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
                else
                {
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y - imagePanel.ActualHeight * m.M11)), Math.Min(e.Y, border.ActualHeight));
                }
            }
        }

        /// <summary>
        /// Clamps p like the other point setters and writes it as the line's end; when isStart is
        /// true it also becomes the start, collapsing the line to a point.
        /// </summary>
        private void SetSingleHistogramPoint(System.Windows.Controls.Image imagePanel, Point p, bool isStart)
        {
            Point e = image.TranslatePoint(new Point(0, 0), (UIElement)image.Parent);
            Matrix m = image.RenderTransform.Value;
            double x = 0;
            double y = 0;
            if (currentTop == ImageTopOrientation.north)
            {
                y = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y)), Math.Min(e.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    x = Math.Min(Math.Max(p.X, Math.Max(0, e.X - imagePanel.ActualWidth * m.M11)), Math.Min(e.X, border.ActualWidth));
                }
                else
                {
                    x = Math.Min(Math.Max(p.X, Math.Max(0, e.X)), Math.Min(e.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                }
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                y = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y - imagePanel.ActualHeight * m.M11)), Math.Min(e.Y, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    x = Math.Min(Math.Max(p.X, Math.Max(0, e.X)), Math.Min(e.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                }
                else
                {
                    x = Math.Min(Math.Max(p.X, Math.Max(0, e.X - imagePanel.ActualWidth * m.M11)), Math.Min(e.X, border.ActualWidth));
                }

            }
            else if (currentTop == ImageTopOrientation.east)
            {
                x = Math.Min(Math.Max(p.X, Math.Max(0, e.X - imagePanel.ActualWidth * m.M11)), Math.Min(e.X, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    y = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y - imagePanel.ActualHeight * m.M11)), Math.Min(e.Y, border.ActualHeight));
                }
                else
                {
                    y = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y)), Math.Min(e.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
            }
            else if (currentTop == ImageTopOrientation.west)
            {
                x = Math.Min(Math.Max(p.X, Math.Max(0, e.X)), Math.Min(e.X + imagePanel.ActualWidth * m.M11, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    y = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y)), Math.Min(e.Y + imagePanel.ActualHeight * m.M11, border.ActualHeight));
                }
                else
                {
                    y = Math.Min(Math.Max(p.Y, Math.Max(0, e.Y - imagePanel.ActualHeight * m.M11)), Math.Min(e.Y, border.ActualHeight));
                }
            }
            if (isStart)
            {
                SingleHistogramLineValueX1 = x;
                SingleHistogramLineValueY1 = y;
            }

            SingleHistogramLineValueX2 = x;
            SingleHistogramLineValueY2 = y;
        }

        /// <summary>
        /// Finishes a right-drag. It acts only when AllowHistogram is set and a capture mode is
        /// active. The flags are cleared first so later captured moves pan again, capture is
        /// released, and the final position is applied. Region modes pass analyze true, requesting
        /// the analysis the drag updates skipped. The mode is read again from mwvm here, not
        /// remembered from the press.
        /// </summary>
        public void image_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (AllowHistogram && (ActiveHistogramCapture || ActiveColumnRowCapture || ActiveRegionCapture || ActiveSingleCapture))
            {
                ActiveHistogramCapture = false;
                ActiveColumnRowCapture = false;
                ActiveRegionCapture = false;
                ActiveSingleCapture = false;
                image.ReleaseMouseCapture();
                Point p = e.MouseDevice.GetPosition(border);
                Point pImg = e.MouseDevice.GetPosition(image);
                switch(mwvm.ImageAnalysisValue) {
                    case ControlPanelViewModel.ImageAnalysisEnum.HistogramRegion:
                        SetHistogramRectangle(p, pImg, true);
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogram:
                        SetColumnRowHistogramPoint((System.Windows.Controls.Image)sender, p);
                        SetHistogramColumnRow(pImg);
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogramRegion:
                        SetHistogramRectangle(p, pImg, true);
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.SingleHistogram:
                        SetSingleHistogramPoint((System.Windows.Controls.Image)sender, p, false);
                        SetHistogramSingle(pImg);
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowProfile:
                        SetColumnRowHistogramPoint((System.Windows.Controls.Image)sender, p);
                        SetHistogramColumnRow(pImg);
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowProfileRegion:
                        SetHistogramRectangle(p, pImg, true);
                        break;
                    case ControlPanelViewModel.ImageAnalysisEnum.SingleProfile:
                        SetSingleHistogramPoint((System.Windows.Controls.Image) sender, p, false);
                        SetHistogramSingle(pImg);
                        break;
                }
            }
        }

        /// <summary>
        /// Replays a broadcast scrollbar move. oldValue and newValue arrive as fractions of the
        /// border width and are negated scrollbar values. start gets the old value on the moved
        /// axis and the current offset on the other, and the mover gets the new value there, so
        /// only that axis shifts, by newValue - oldValue. Example: a scrollbar going from 100 to
        /// 120 arrives as -100 and -120, so the offset falls by 20.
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
                Matrix mm = mapRectangle.RenderTransform.Value;
                double proportion = border.ActualWidth >= border.ActualHeight ? mapRectangle.Height * mm.M11 / border.ActualHeight : mapRectangle.Width * mm.M11 / border.ActualWidth;
                mapStart = new Point(start.X * proportion, start.Y * proportion);
                mapOrigin.X = mapRectangle.RenderTransform.Value.OffsetX;
                mapOrigin.Y = mapRectangle.RenderTransform.Value.OffsetY;
            }

            Point absoluteP = border.PointToScreen(new Point(0, 0));
            if (action == MouseActionEnum.ScrollBarMoveHorizontal)
            {
                image_MouseMove_Mover(absoluteP.X + newValue, absoluteP.Y + image.RenderTransform.Value.OffsetY);
            }
            else
            {
                image_MouseMove_Mover(absoluteP.X + image.RenderTransform.Value.OffsetX, absoluteP.Y + newValue);
            }
        }

        /// <summary>
        /// Called from the ScrollBarValueHorizontal setter. It does nothing while AlreadyMoved is
        /// set, so only scroll values written from outside this class pan the image; those moves
        /// are then broadcast with both values divided by the border width.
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
                    Matrix mm = mapRectangle.RenderTransform.Value;
                    double proportion = border.ActualWidth >= border.ActualHeight ? mapRectangle.Height * mm.M11 / border.ActualHeight : mapRectangle.Width * mm.M11 / border.ActualWidth;
                    mapStart = new Point(start.X * proportion, start.Y * proportion);
                    mapOrigin.X = mapRectangle.RenderTransform.Value.OffsetX;
                    mapOrigin.Y = mapRectangle.RenderTransform.Value.OffsetY;
                }

                Point absoluteP = border.PointToScreen(new Point(0, 0));
                image_MouseMove_Mover(absoluteP.X + newValue, absoluteP.Y + image.RenderTransform.Value.OffsetY);

                MouseActionEventArgs mouseArgs = new MouseActionEventArgs()
                {
                    Action = MouseActionEnum.ScrollBarMoveHorizontal,
                    MouseArgs = null,
                    xOffset = oldValue / border.ActualWidth,
                    yOffset = newValue / border.ActualWidth,
                };
                OnMouseAction(mouseArgs);
            }
        }

        /// <summary>
        /// Vertical counterpart: the anchor keeps the current x offset, so only the y offset
        /// shifts.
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
                    Matrix mm = mapRectangle.RenderTransform.Value;
                    double proportion = border.ActualWidth >= border.ActualHeight ? mapRectangle.Height * mm.M11 / border.ActualHeight : mapRectangle.Width * mm.M11 / border.ActualWidth;
                    mapStart = new Point(start.X * proportion, start.Y * proportion);
                    mapOrigin.X = mapRectangle.RenderTransform.Value.OffsetX;
                    mapOrigin.Y = mapRectangle.RenderTransform.Value.OffsetY;
                }

                Point absoluteP = border.PointToScreen(new Point(0, 0));
                image_MouseMove_Mover(absoluteP.X + image.RenderTransform.Value.OffsetX, absoluteP.Y + newValue);

                MouseActionEventArgs mouseArgs = new MouseActionEventArgs()
                {
                    Action = MouseActionEnum.ScrollBarMoveVertical,
                    MouseArgs = null,
                    xOffset = oldValue / border.ActualWidth,
                    yOffset = newValue / border.ActualWidth,
                };
                OnMouseAction(mouseArgs);
            }
        }

        /// <summary>
        /// Reports the frame pixel under the pointer and its value. The position is scaled to frame
        /// pixels and clamped to 0 .. size - 1. Example: a 512-wide display of a 2048 frame with
        /// the pointer at x 100.3 gives 401.2, read as column 401. Without a frame it reports the
        /// image-local position and "0".
        /// </summary>
        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            Point mi = e.MouseDevice.GetPosition(image);
            if (currentFrame != null)
            {
                double m_x = Math.Min(ImageWidth - 1, Math.Max(0, mi.X * ImageWidth / image.ActualWidth));
                double m_y = Math.Min(ImageHeight - 1, Math.Max(0, mi.Y * ImageHeight / image.ActualHeight));
                double pn_y = m_y;
                // Unless ImageAndDummyData is set, PreDummyRows from the metadata (0 without
                // metadata) is added to the row used for the lookup; the reported coordinate
                // leaves it out.
                if(!cpvm.ImageAndDummyData)
                {
                    pn_y += currentFrame.FrameMetaData == null ? 0 : currentFrame.FrameMetaData.PreDummyRows;
                }


                ushort pix = currentFrame.GetPixel(ImageType, Convert.ToInt32(Math.Floor(m_x)), Convert.ToInt32(Math.Floor(pn_y)));
                // With UseShiftedAveraging the raw value is divided by 16 and shown with one
                // decimal, so 1000 shows as 62.5; otherwise the integer is shown.
                string pixValue = currentFrame.FrameMetaData != null && currentFrame.FrameMetaData.UseShiftedAveraging ? (pix / 16.0).ToString("0.0") : pix.ToString("0");
                mwvm.MouseMovedInImage(new Point(currentFrame.FrameAreaWH.UL.X + m_x, currentFrame.FrameAreaWH.UL.Y + m_y), pixValue);
            }
            else
            {
                mwvm.MouseMovedInImage(mi, "0");
            }
        }

        /// <summary>
        /// Zoom slider handler: each unit of slider change is one 1.1 zoom step around the border
        /// centre, in or out with the direction of change. Example: 3 to 5 gives two zoom-in steps.
        /// A synthetic wheel event carries the direction as a delta of 1 or -1, and the step count
        /// is rounded by Convert.ToInt32, which rounds halves to even.
        /// </summary>
        public void Zoom_ValueChanged(System.Windows.Controls.Image image, RoutedPropertyChangedEventArgs<double> zoom)
        {
            Point pBorder = new Point(border.ActualWidth / 2, border.ActualHeight / 2);
            Point absoluteP = border.PointToScreen(new Point(0, 0));
            MouseWheelEventArgs wheelE = new MouseWheelEventArgs(InputManager.Current.PrimaryMouseDevice, 10, zoom.NewValue > zoom.OldValue ? 1 : -1);
            MouseActionEventArgs mouseArgs = new MouseActionEventArgs()
            {
                Action = MouseActionEnum.MouseWheel,
                MouseArgs = wheelE,
                xOffset = pBorder.X / border.ActualWidth,
                yOffset = pBorder.Y / border.ActualHeight,
                Count = Convert.ToInt32(Math.Abs(zoom.NewValue - zoom.OldValue))
            };
            GrabPanel_MouseWheel_Mover(wheelE, absoluteP.X + pBorder.X, absoluteP.Y + pBorder.Y, mouseArgs.Count);
            OnMouseAction(mouseArgs);
        }


        /// <summary>
        /// Mirrors the image horizontally. The offset is mirrored across the layout width: OffsetX'
        /// = width - OffsetX - width × zoom, using the rotation-aware width. Example: width 500,
        /// zoom 2, offset -200 gives 500 + 200 - 1000 = -300. East and west swap while north and
        /// south stay, and the minimap rectangle is mirrored inside its border the same way.
        /// </summary>
        public void FlipLeftToRight()
        {
            Matrix m = image.RenderTransform.Value;
            double imgWidth = GetCurrentImageWidth();
            double offX = imgWidth - m.OffsetX - (imgWidth * m.M11);
            double offY = m.OffsetY;
            Matrix mapM = new Matrix();
            double mapOffX = 0;
            double mapOffY = 0;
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
                mapOffX = mapBorder.ActualWidth - (mapRectangle.Width * mapM.M11 + mapM.OffsetX);
                mapOffY = mapM.OffsetY;
            }

            // Negating ScaleX changes the flip parity the orientation code reads;
            // SetTransformations applies it to all images as a layout transform.
            currentScaleX *= -1;
            SetTransformations();
            m.OffsetX = offX;
            m.OffsetY = offY;
            SetMatrixTransformImageList(m);
            if (mapImage != null)
            {
                mapM.OffsetX = mapOffX;
                mapM.OffsetY = mapOffY;
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }
            ShowColumnRowHistogram();
            ShowSingleHistogram();
            AlreadyMoved = true;
            double scrollGap = (border.ActualWidth - image.ActualWidth) / 2;
            double scrollGapV = (border.ActualHeight - image.ActualHeight) / 2;
            ScrollBarValueHorizontal = -1 * (m.OffsetX + scrollGap);
            ScrollBarValueVertical = -1 * (m.OffsetY + scrollGapV);

            AlreadyMoved = false;
        }

        /// <summary>
        /// Vertical mirror: the same arithmetic on the y offset with the rotation-aware height;
        /// north and south swap, east and west stay, and ScaleY is negated.
        /// </summary>
        public void FlipTopToBottom()
        {
            Matrix m = image.RenderTransform.Value;
            double imgHeight = GetCurrentImageHeight();
            double offX = m.OffsetX;
            double offY = imgHeight - m.OffsetY - (imgHeight * m.M11);
            Matrix mapM = new Matrix();
            double mapOffX = 0;
            double mapOffY = 0;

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
                mapOffX = mapM.OffsetX;
                mapOffY = mapBorder.ActualHeight - (mapRectangle.Height * mapM.M11 + mapM.OffsetY);
            }
            currentScaleY *= -1;
            SetTransformations();
            m.OffsetX = offX;
            m.OffsetY = offY;
            SetMatrixTransformImageList(m);
            if (mapImage != null)
            {
                mapM.OffsetX = mapOffX;
                mapM.OffsetY = mapOffY;
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }
            ShowColumnRowHistogram();
            ShowSingleHistogram();
            AlreadyMoved = true;
            double scrollGap = (border.ActualWidth - image.ActualWidth) / 2;
            double scrollGapV = (border.ActualHeight - image.ActualHeight) / 2;
            ScrollBarValueHorizontal = -1 * (m.OffsetX + scrollGap);
            ScrollBarValueVertical = -1 * (m.OffsetY + scrollGapV);

            AlreadyMoved = false;
        }


        /// <summary>
        /// Returns to the initial view: no zoom or pan, rotation 0, no flips, north on top, map
        /// outline 2. UpdateLayout runs before the overlays are redrawn so they are computed from
        /// the reset layout. ZoomAction reports Count 1, the value UnwindMatrix gives for identity.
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
            image.UpdateLayout();
            ShowColumnRowHistogram();
            ShowSingleHistogram();

            Matrix m = image.RenderTransform.Value;
            MaxImageHeight = image.ActualHeight * m.M11 <= border.ActualHeight ? 0.0d : image.ActualHeight * m.M11 - border.ActualHeight;
            MaxImageWidth = image.ActualWidth * m.M11 <= border.ActualWidth ? 0.0d : image.ActualWidth * m.M11 - border.ActualWidth;

            ZoomActionEventArgs zoomArgs = new ZoomActionEventArgs() { Count = 1 };
            OnZoomAction(zoomArgs);
        }

        /// <summary>
        /// Turns the view a quarter turn: the stored angle rises by 90, or falls by 90 when exactly
        /// one flip is active, and the top edge moves north, east, south, west and back to north.
        /// The offsets turn with the axes: new OffsetX = height - OffsetY - height × zoom and new
        /// OffsetY = old OffsetX, and the minimap rectangle is handled the same way.
        /// </summary>
        public void RotateImage(double rotationAngle)
        {
            Matrix m = image.RenderTransform.Value;
            double imgHeight = GetCurrentImageHeight();
            double offX = imgHeight - m.OffsetY - (imgHeight * m.M11);
            double offY = m.OffsetX;
            Matrix mapM = new Matrix();
            double mapOffX = 0;
            double mapOffY = 0;
            if (mapImage != null)
            {
                mapM = mapRectangle.RenderTransform.Value;
                mapOffX = mapBorder.ActualHeight - (mapRectangle.Height * mapM.M11 + mapM.OffsetY);
                mapOffY = mapM.OffsetX;
            }
            if (currentScaleX * currentScaleY > 0)
            {
                currentRotate += 90;
            }
            else
            {
                currentRotate -= 90;
            }
            // Keeps the angle in the range 0 to 270. GetCurrentImageWidth and
            // GetCurrentImageHeight check only 90 and 270.
            currentRotate %= 360;
            // Example: 0 - 90 = -90, which % leaves at -90, so 360 is added to give 270.
            if (currentRotate < 0) currentRotate += 360;
            SetTransformations();
            if (currentTop == ImageTopOrientation.north)
            {
                currentTop = ImageTopOrientation.east;
            }
            else if (currentTop == ImageTopOrientation.east)
            {
                currentTop = ImageTopOrientation.south;
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                currentTop = ImageTopOrientation.west;
            }
            else if (currentTop == ImageTopOrientation.west)
            {
                currentTop = ImageTopOrientation.north;
            }
            m.OffsetX = offX;
            m.OffsetY = offY;
            // Clamped after the turn so the rotated image stays inside the border; the map offsets
            // computed before the call are written afterwards, replacing any clamped map values.
            KeepImageInsideBorder(ref m, ref mapM);
            SetMatrixTransformImageList(m);
            if (mapImage != null)
            {
                mapM.OffsetX = mapOffX;
                mapM.OffsetY = mapOffY;
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }
            ShowColumnRowHistogram();
            ShowSingleHistogram();

            AlreadyMoved = true;
            // Here the gap uses the zoomed size and is never negative, and the scroll values
            // change only when the zoomed width exceeds the border.
            double scrollGap = Math.Max(0, (border.ActualWidth - image.ActualWidth * m.M11) / 2);
            double scrollGapV = Math.Max(0, (border.ActualHeight - image.ActualHeight * m.M11) / 2);
            if (image.ActualWidth * m.M11 > border.ActualWidth)
            {
                ScrollBarValueHorizontal = -1 * (m.OffsetX + scrollGap);
                ScrollBarValueVertical = -1 * (m.OffsetY + scrollGapV);
            }
            AlreadyMoved = false;
        }

        /// <summary>
        /// Builds one TransformGroup, rotation first and then the flip scales, and assigns that
        /// same instance as the LayoutTransform of every image and map image. GetCurrentImageWidth
        /// and GetCurrentImageHeight swap width and height at 90 and 270 to match this rotation.
        /// </summary>
        private void SetTransformations()
        {
            TransformGroup tGroup = new TransformGroup();
            tGroup.Children.Add(new RotateTransform(currentRotate));
            tGroup.Children.Add(new ScaleTransform()
            {
                ScaleX = currentScaleX,
                ScaleY = currentScaleY
            });

            foreach (var i in imageList)
            {
                i.LayoutTransform = tGroup;
            }
            if (mapImage != null)
            {
                foreach (var i in mapImageList)
                {
                    i.LayoutTransform = tGroup;
                }
            }
        }

        /// <summary>
        /// Hides the selection rectangles unless grabbing is paused, in which case nothing changes.
        /// erase records whether any rectangle was visible; in HistogramRegion mode with a frame
        /// loaded it is passed to mwvm together with a zero-size region. Every other mode only
        /// hides the rectangles.
        /// </summary>
        public void ClearHistogramRectangle()
        {
            bool erase = false;
            if (!fliProCameraManager.GrabPaused)
            {
                foreach (var rect in histoRectangleList)
                {
                    if (rect.Visibility == Visibility.Visible)
                    {
                        rect.Visibility = Visibility.Hidden;
                        erase = true;
                    }
                }
                if (currentFrame != null)
                {
                    switch (mwvm.ImageAnalysisValue)
                    {
                        case ControlPanelViewModel.ImageAnalysisEnum.NoAnalysis:
                            break;
                        case ControlPanelViewModel.ImageAnalysisEnum.HistogramRegion:
                            mwvm.HistogramDefinedInImage(new Point(0, 0), new Point(0, 0), 0, 0, erase, true);
                            break;
                        case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogram:
                        case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogramRegion:
                        case ControlPanelViewModel.ImageAnalysisEnum.SingleHistogram:
                        case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowProfile:
                        case ControlPanelViewModel.ImageAnalysisEnum.ColumnRowProfileRegion:
                        case ControlPanelViewModel.ImageAnalysisEnum.SingleProfile:
                            break;
                        default:
                            break;
                    }
                }
            }

        }

        public FliFrame GetImageFrame()
        {
            return currentFrame;
        }

        /// <summary>
        /// Frame pixel height when a frame is loaded, otherwise the displayed height truncated to
        /// an int.
        /// </summary>
        public int GetImageHeight()
        {
            return currentFrame == null ? (int)image.ActualHeight : ImageHeight;
        }

        public int GetImageWidth()
        {
            return currentFrame == null ? (int)image.ActualWidth : ImageWidth;
        }

        /// <summary>
        /// 1 when no image is registered, otherwise the step count from UnwindMatrix.
        /// </summary>
        public int GetZoomFactor()
        {
            int zoomFactor = 1;
            if (image != null)
            {
                Matrix m = image.RenderTransform.Value;
                zoomFactor = UnwindMatrix(m);
            }
            return zoomFactor;
        }

        /// <summary>
        /// Also refreshes ImageWidth and ImageHeight, which the screen-to-pixel conversions use;
        /// without a frame both become 2048.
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
        /// Rebinds the reference image and border, sets ImageSize to the smaller side of the new
        /// grid size, resizes the minimap rectangle, then reapplies the current matrix through the
        /// same clamp, apply, overlay, scroll-range and scroll-value steps used after a zoom.
        /// </summary>
        public void ImageGrid_SizeChanged(object sender, Border borderPanel, System.Windows.Controls.Image imagePanel, double newWidth, double newHeight)
        {
            Matrix mapM = new Matrix();
            double imgRect = Math.Min(newWidth, newHeight);
            ImageSize = imgRect;
            image = imagePanel;
            border = borderPanel;
            if (mapImage != null)
            {
                mapM = mapRectangle.RenderTransform.Value;
                // Map-to-border ratio along the border's shorter side. Example: border 800x600 and
                // map 200x150 give 0.25, so a 600x600 image gets a 150x150 rectangle.
                double proportion = border.ActualWidth >= border.ActualHeight ? mapBorder.ActualHeight / border.ActualHeight : mapBorder.ActualWidth / border.ActualWidth;
                mapRectangle.Height = proportion * image.ActualHeight;
                mapRectangle.Width = proportion * image.ActualWidth;
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }
            Matrix m = image.RenderTransform.Value;
            // The map matrix is rebuilt from the image matrix, replacing the one applied just
            // above.
            mapM = SetRectangle(m);

            KeepImageInsideBorder(ref m, ref mapM);
            SetMatrixTransformImageList(m);
            if (mapRectangle != null)
            {
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }
            ShowColumnRowHistogram();
            ShowSingleHistogram();
            MaxImageHeight = image.ActualHeight * m.M11 <= border.ActualHeight ? 0.0d : image.ActualHeight * m.M11 - border.ActualHeight;
            MaxImageWidth = image.ActualWidth * m.M11 <= border.ActualWidth ? 0.0d : image.ActualWidth * m.M11 - border.ActualWidth;

            AlreadyMoved = true;
            double scrollGap = (border.ActualWidth - image.ActualWidth) / 2;
            double scrollGapV = (border.ActualHeight - image.ActualHeight) / 2;
            ScrollBarValueHorizontal = -1 * (m.OffsetX + scrollGap);
            ScrollBarValueVertical = -1 * (m.OffsetY + scrollGapV);

            AlreadyMoved = false;
        }

        public void ImageGrid_SizeChanged()
        {

        }

        /// <summary>
        /// Sets the bound source directly, without the frame, size or title updates of
        /// SetImageFrame.
        /// </summary>
        public void InitializeSource(BitmapImage image)
        {
            FliImageSource = image;

        }

        /// <summary>
        /// Snapshot of title, image type and source, produced by GetImageSettings and restored by
        /// SetImageSettings.
        /// </summary>
        public class ImageSettings
        {
            public String Title { get; set; }
            public FliFrame.FliImageType ImageType { get; set; }
            public ImageSource Source { get; set; }
        }

        public ImageSettings GetImageSettings()
        {
            ImageSettings settings = new ImageSettings()
            {
                Title = Title,
                ImageType = ImageType,
                Source = FliImageSource
            };
            return settings;
        }

        /// <summary>
        /// Restores a snapshot; only these properties change, while currentFrame, ImageWidth and
        /// ImageHeight are left as they are.
        /// </summary>
        public void SetImageSettings(ImageSettings imageSettings)
        {
            Title = imageSettings.Title;
            ImageType = imageSettings.ImageType;
            FliImageSource = imageSettings.Source;
        }

        /// <summary>
        /// Redraws the current frame for the current ImageType without touching the title. With no
        /// frame it returns at once; an empty or null display array clears the source.
        /// </summary>
        public void RefreshImageFrame()
        {
            if (currentFrame == null)
            {
                return;
            }
            DateTime start = DateTime.Now;
            ImageWidth = currentFrame.GetPixelArrayWidth(ImageType);
            ImageHeight = currentFrame.GetPixelArrayHeight(ImageType);
            // Gray8 uses one byte per pixel, so the stride in bytes is the frame's total width:
            // 2048 columns give 2048 bytes per row.
            int strideTmp = currentFrame.FrameAreaWHTotal.W;
            byte[] newImage = currentFrame.GetTransformedPixelArrayForDisplay(ImageType);
            PixelFormat format = PixelFormats.Gray8;
            if ((newImage != null) && (newImage.Length > 0))
            {
                WriteableBitmap writeableBitmap = FliImageSource as WriteableBitmap;
                // The existing bitmap is reused when its pixel size matches; otherwise a new 96
                // DPI Gray8 bitmap is created.
                if ((writeableBitmap == null) || (writeableBitmap.PixelWidth != ImageWidth) || (writeableBitmap.PixelHeight != ImageHeight))
                {
                    writeableBitmap = new WriteableBitmap(ImageWidth, ImageHeight, 96, 96, format, null);
                }
                writeableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, writeableBitmap.PixelWidth, writeableBitmap.PixelHeight),
                    newImage, strideTmp, 0);
                FliImageSource = writeableBitmap;
            }
            else
            {
                FliImageSource = null;
            }
            TimeSpan difference = DateTime.Now - start;
            // Only the Seconds and Milliseconds components are printed, so 1.234 s shows as 01.234
            // and 61.5 s as 01.500.
            fliProCameraManager.DisplayCamera.LogEvent("Display time: " + difference.Seconds.ToString("00") + "." + difference.Milliseconds.ToString("000"));
        }

        /// <summary>
        /// Shows a new frame: stores it, picks the title, converts its display array into the
        /// bitmap and logs the time taken. A null frame clears the source and keeps the current
        /// title and sizes.
        /// </summary>
        public void SetImageFrame(FliFrame frame)
        {
            DateTime start = DateTime.Now;
            currentFrame = frame;
            if (frame == null)
            {
                FliImageSource = null;
                return;
            }

            var camera = fliProCameraManager.DisplayCamera;
            var metaData = currentFrame.FrameMetaData;
            switch (ImageType)
            {
                case FliFrame.FliImageType.HighGainResults:
                case FliFrame.FliImageType.HighGainRaw:
                    // Title precedence for each gain: the global flat-field setting, then
                    // reference subtraction, then the CameraModel markers of result frames, then
                    // stacked frames, then the gain name looked up from the metadata index.
                    if (fliProCameraManager.ApplyFlatFieldCorrection)
                    {
                        Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                    }
                    else if (fliProCameraManager.SubtractReferenceFiles)
                    {
                        Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_FPN_CORRECTED;
                    }
                    else if (metaData != null && metaData.CameraModel.Equals("DifferenceResults"))
                    {
                        Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_DIFFERENCE;
                    }
                    else if (metaData != null && metaData.CameraModel.Equals("FlatFieldCorrectedResults"))
                    {
                        Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                    }
                    else if (metaData != null && metaData.CameraModel.Equals("MergedResults"))
                    {
                        Title = IMAGE_TITLE_HIGH_GAIN + IMAGE_TITLE_MANUALLY_MERGED;
                    }
                    else if (metaData != null && metaData.IsStackedFrame)
                    {
                        Title = IMAGE_TITLE_STACKED_HIGH_GAIN + camera.GetGainValueFromMetadataIndex(camera.HighGainTable, metaData.HighGain).Name;
                    }
                    else
                    {
                        Title = IMAGE_TITLE_HIGH_GAIN + camera.GetGainValueFromMetadataIndex(camera.HighGainTable, metaData.HighGain).Name;
                    }
                    break;
                case FliFrame.FliImageType.LowGainResults:
                case FliFrame.FliImageType.LowGainRaw:
                    if (fliProCameraManager.ApplyFlatFieldCorrection)
                    {
                        Title = IMAGE_TITLE_LOW_GAIN + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                    }
                    else if (fliProCameraManager.SubtractReferenceFiles)
                    {
                        Title = IMAGE_TITLE_LOW_GAIN + IMAGE_TITLE_FPN_CORRECTED;
                    }
                    else if (metaData != null && metaData.CameraModel.Equals("DifferenceResults"))
                    {
                        Title = IMAGE_TITLE_LOW_GAIN + IMAGE_TITLE_DIFFERENCE;
                    }
                    else if (metaData != null && metaData.CameraModel.Equals("FlatFieldCorrectedResults"))
                    {
                        Title = IMAGE_TITLE_LOW_GAIN + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                    }
                    else if (metaData != null && metaData.CameraModel.Equals("MergedResults"))
                    {
                        Title = IMAGE_TITLE_LOW_GAIN + IMAGE_TITLE_MANUALLY_MERGED;
                    }
                    else if (metaData != null && metaData.IsStackedFrame)
                    {
                        Title = IMAGE_TITLE_STACKED_LOW_GAIN + camera.GetGainValueFromMetadataIndex(camera.LowGainTable, metaData.LowGain).Name;
                    }
                    else if (metaData != null && metaData.IsHighFrame)
                    {
                        // A low-gain image whose metadata marks it as a high frame gets the
                        // high-gain title and gain name; one marked as merged gets the merged
                        // title.
                        Title = IMAGE_TITLE_HIGH_GAIN + camera.GetGainValueFromMetadataIndex(camera.HighGainTable, metaData.HighGain).Name;
                    }
                    else if (metaData != null && metaData.IsMergedFrame)
                    {
                        Title = IMAGE_TITLE_MERGED;
                    }
                    else
                    {
                        Title = IMAGE_TITLE_LOW_GAIN + camera.GetGainValueFromMetadataIndex(camera.LowGainTable, metaData.LowGain).Name;
                    }
                    break;
                case FliFrame.FliImageType.MergedResults:
                case FliFrame.FliImageType.MergedRaw:
                    if (fliProCameraManager.ApplyFlatFieldCorrection)
                    {
                        // IMAGE_TITLE_MERGED has no trailing separator, so " - " is inserted here.
                        Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                    }
                    else if (fliProCameraManager.SubtractReferenceFiles)
                    {
                        Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_FPN_CORRECTED;
                    }
                    else if (metaData != null && metaData.CameraModel.Equals("DifferenceResults"))
                    {
                        Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_DIFFERENCE;
                    }
                    else if (metaData != null && metaData.CameraModel.Equals("FlatFieldCorrectedResults"))
                    {
                        Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_FLAT_FIELD_CORRECTED;
                    }
                    else if (metaData != null && metaData.CameraModel.Equals("MergedResults"))
                    {
                        Title = IMAGE_TITLE_MERGED + " - " + IMAGE_TITLE_MANUALLY_MERGED;
                    }
                    else if (metaData != null && metaData.IsStackedFrame)
                    {
                        Title = IMAGE_TITLE_STACKED_MERGED;
                    }
                    else
                    {
                        Title = IMAGE_TITLE_MERGED;
                    }
                    break;
            }

            byte[] newImage = currentFrame.GetTransformedPixelArrayForDisplay(ImageType);
            ImageWidth = currentFrame.GetPixelArrayWidth(ImageType);
            ImageHeight = currentFrame.GetPixelArrayHeight(ImageType);
            int strideTmp = currentFrame.FrameAreaWHTotal.W;
            PixelFormat format = PixelFormats.Gray8;
            if ((newImage != null) && (newImage.Length > 0))
            {
                WriteableBitmap writeableBitmap = null;
                // Only an object whose exact type is WriteableBitmap is reused.
                if (FliImageSource != null && FliImageSource.GetType() == typeof(WriteableBitmap))
                {
                    writeableBitmap = (WriteableBitmap)FliImageSource;
                }
                if ((writeableBitmap == null) || (writeableBitmap.PixelWidth != ImageWidth) || (writeableBitmap.PixelHeight != ImageHeight))
                {
                    writeableBitmap = new WriteableBitmap(ImageWidth, ImageHeight, 96, 96, format, null);
                }
                writeableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, writeableBitmap.PixelWidth, writeableBitmap.PixelHeight),
                    newImage, strideTmp, 0);
                FliImageSource = writeableBitmap;
            }
            else
            {
                FliImageSource = null;
            }
            TimeSpan difference = DateTime.Now - start;
            fliProCameraManager.DisplayCamera.LogEvent("Display time: " + difference.Seconds.ToString("00") + "." + difference.Milliseconds.ToString("000"));
        }

        /// <summary>
        /// Adds one image to the synchronized set. The single-valued fields image, border,
        /// mapImage, mapBorder, mapRectangle and histoRectangle are overwritten each time, so they
        /// refer to the last registration, while the lists keep every one. The overlays are reset:
        /// the column line spans the full image height at x 0, the row line the full width at y 0,
        /// and the single line collapses at 0,0.
        /// </summary>
        public void RegisterImage(System.Windows.Controls.Image img, Border bdr, System.Windows.Controls.Image mapImg, Border mapBdr, Rectangle mapRec, Rectangle histoRec)
        {
            image = img;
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
                if (mapImageList == null)
                {
                    mapImageList = new List<System.Windows.Controls.Image>();
                }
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
        /// Widens each 16-bit value into a new 32-bit array of the same length; an empty input
        /// gives an empty array.
        /// </summary>
        private uint[] CopyToInt32(ushort[] bitmapArray)
        {
            uint[] copyArray = new uint[bitmapArray.Length];
            for (int index = 0; index < bitmapArray.Length; index++)
            {
                copyArray[index] = bitmapArray[index];
            }
            return copyArray;
        }

        /// <summary>
        /// Raises MainImageChange carrying the current ImageType.
        /// </summary>
        public void SendMainImageChange()
        {
            OnMainImageChange(new MainImageChangeEventArgs(ImageType));
        }

        public class MainImageChangeEventArgs : EventArgs
        {
            public MainImageChangeEventArgs(FliFrame.FliImageType imageType)
            {
                ImageType = imageType;
            }
            public FliFrame.FliImageType ImageType { get; set; }
        };

        public event EventHandler<MainImageChangeEventArgs> MainImageChange;
        public virtual void OnMainImageChange(MainImageChangeEventArgs e)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot turn the call into a null invocation.
            EventHandler<MainImageChangeEventArgs> handler = MainImageChange;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Pairs an arbitrary sender with an integer index.
        /// </summary>
        public class SenderIndex
        {
            public System.Object Sender;
            public int Index;

            public SenderIndex()
            {
            }

            public SenderIndex(System.Object sender, int index)
            {
                Sender = sender;
                Index = index;
            }
        }

        /// <summary>
        /// Broadcast gesture. xOffset and yOffset are fractions so a panel of another size can
        /// replay them: of the image size for the wheel, of the border width on both axes for move
        /// and button-down, and old and new scroll values over the border width for scrollbar
        /// moves. Count is the number of wheel steps.
        /// </summary>
        public class MouseActionEventArgs : EventArgs
        {
            public MouseActionEnum Action { get; set; }
            public System.Object MouseArgs { get; set; }
            public double xOffset { get; set; }
            public double yOffset { get; set; }
            public int Count { get; set; }
        }

        public enum MouseActionEnum
        {
            MouseWheel,
            MouseMove,
            MouseLeftButtonUp,
            MouseLeftButtonDown,
            MouseRightButtonDown,
            ScrollBarMoveHorizontal,
            ScrollBarMoveVertical
        };

        public event EventHandler<MouseActionEventArgs> MouseAction;
        public virtual void OnMouseAction(MouseActionEventArgs e)
        {
            EventHandler<MouseActionEventArgs> handler = MouseAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Carries the zoom step count from UnwindMatrix, or 1 after a reset.
        /// </summary>
        public class ZoomActionEventArgs : EventArgs
        {
            public int Count { get; set; }
        }

        public event EventHandler<ZoomActionEventArgs> ZoomAction;
        public virtual void OnZoomAction(ZoomActionEventArgs e)
        {
            EventHandler<ZoomActionEventArgs> handler = ZoomAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Displayed height across the layout rotation: at 90 or 270 the image's width runs
        /// vertically. It relies on currentRotate holding only 0, 90, 180 or 270.
        /// </summary>
        private double GetCurrentImageHeight()
        {
            double imgHeight = image.ActualHeight;
            if (currentRotate == 90 || currentRotate == 270)
            {
                imgHeight = image.ActualWidth;
            }
            return imgHeight;
        }

        /// <summary>
        /// Width counterpart of GetCurrentImageHeight, swapped the same way at 90 and 270.
        /// </summary>
        private double GetCurrentImageWidth()
        {
            double imgWidth = image.ActualWidth;
            if (currentRotate == 90 || currentRotate == 270)
            {
                imgWidth = image.ActualHeight;
            }
            return imgWidth;
        }

        /// <summary>
        /// Must be called before any right-button, histogram or pointer-readout handler, because
        /// they all call into mwvm.
        /// </summary>
        public void SetMainWindowDataContext(MainWindowViewModel mw)
        {
            mwvm = mw;
        }

        /// <summary>
        /// Gates both right-button handlers; when false, a right press neither captures the mouse
        /// nor starts a selection.
        /// </summary>
        private bool _AllowHistogram = false;
        public bool AllowHistogram
        {
            get { return _AllowHistogram; }
            set { SetValue(ref _AllowHistogram, value, "AllowHistogram"); }
        }

        /// <summary>
        /// Crosshair column as a frame pixel; ShowColumnRowHistogram maps it back to the screen
        /// after each pan, zoom or flip, so the crosshair stays on the same pixel.
        /// </summary>
        private int _ColumnHistogramAbsoluteXValue = 0;
        public int ColumnHistogramAbsoluteXValue
        {
            get { return _ColumnHistogramAbsoluteXValue; }
            set { SetValue(ref _ColumnHistogramAbsoluteXValue, value, "ColumnHistogramAbsoluteXValue"); }
        }

        /// <summary>
        /// Vertical extent of the column crosshair line in border coordinates.
        /// </summary>
        private double _ColumnHistogramBottomValue = 0;
        public double ColumnHistogramBottomValue
        {
            get { return _ColumnHistogramBottomValue; }
            set { SetValue(ref _ColumnHistogramBottomValue, value, "ColumnHistogramBottomValue"); }
        }

        private double _ColumnHistogramTopValue = 0;
        public double ColumnHistogramTopValue
        {
            get { return _ColumnHistogramTopValue; }
            set { SetValue(ref _ColumnHistogramTopValue, value, "ColumnHistogramTopValue"); }
        }

        /// <summary>
        /// Screen x of the column crosshair line in border coordinates.
        /// </summary>
        private double _ColumnHistogramXValue = 0;
        public double ColumnHistogramXValue
        {
            get { return _ColumnHistogramXValue; }
            set { SetValue(ref _ColumnHistogramXValue, value, "ColumnHistogramXValue"); }
        }




        /// <summary>
        /// Bitmap bound to every registered image; SetImageFrame and RefreshImageFrame replace or
        /// rewrite it.
        /// </summary>
        private ImageSource _FliImageSource = null;
        public ImageSource FliImageSource
        {
            get { return _FliImageSource; }
            set { SetValue(ref _FliImageSource, value, "FliImageSource"); }
        }

        private System.Drawing.Rectangle _HistogramRectangle;
        public System.Drawing.Rectangle HistogramRectangle
        {
            get { return _HistogramRectangle; }
            set { SetValue(ref _HistogramRectangle, value, "HistogramRectangle"); }
        }

        private Visibility _HistogramVisibility = Visibility.Collapsed;
        public Visibility HistogramVisibility
        {
            get
            {
                return _HistogramVisibility;
            }
            set { SetValue(ref _HistogramVisibility, value, "HistogramVisibility"); }
        }

        private FliFrame.FliImageType _ImageType = FliFrame.FliImageType.MergedResults;
        public FliFrame.FliImageType ImageType
        {
            get { return _ImageType; }
            set { SetValue(ref _ImageType, value, "ImageType"); }
        }

        /// <summary>
        /// Smaller of the grid's new width and height, set by ImageGrid_SizeChanged.
        /// </summary>
        private double _ImageSize = 0;
        public double ImageSize
        {
            get { return _ImageSize; }
            set { SetValue(ref _ImageSize, value, "ImageSize"); }
        }

        private Visibility _LineHistogramVisibility = Visibility.Collapsed;
        public Visibility LineHistogramVisibility
        {
            get
            {
                return _LineHistogramVisibility;
            }
            set { SetValue(ref _LineHistogramVisibility, value, "LineHistogramVisibility"); }
        }

        /// <summary>
        /// Largest scroll value: the zoomed image height beyond the border, or 0 when it fits.
        /// </summary>
        private double _MaxImageHeight = 0;
        public double MaxImageHeight
        {
            get { return _MaxImageHeight; }
            set
            {
                SetValue(ref _MaxImageHeight, value, "MaxImageHeight");
            }
        }

        private double _MaxImageWidth = 0;
        public double MaxImageWidth
        {
            get { return _MaxImageWidth; }
            set
            {
                SetValue(ref _MaxImageWidth, value, "MaxImageWidth");
            }
        }

        public float Min = 0;
        public float Max = 1000;

        private bool _NewRenderRequired = false;
        public bool NewRenderRequired
        {
            get { return _NewRenderRequired; }
            set { SetValue(ref _NewRenderRequired, value, "NewRenderRequired"); }
        }

        /// <summary>
        /// Crosshair row as a frame pixel, mapped back to the screen like
        /// ColumnHistogramAbsoluteXValue.
        /// </summary>
        private int _RowHistogramAbsoluteYValue = 0;
        public int RowHistogramAbsoluteYValue
        {
            get { return _RowHistogramAbsoluteYValue; }
            set { SetValue(ref _RowHistogramAbsoluteYValue, value, "RowHistogramAbsoluteYValue"); }
        }

        /// <summary>
        /// Horizontal extent of the row crosshair line in border coordinates.
        /// </summary>
        private double _RowHistogramLeftValue = 0;
        public double RowHistogramLeftValue
        {
            get { return _RowHistogramLeftValue; }
            set { SetValue(ref _RowHistogramLeftValue, value, "RowHistogramLeftValue"); }
        }

        private double _RowHistogramRightValue = 0;
        public double RowHistogramRightValue
        {
            get { return _RowHistogramRightValue; }
            set { SetValue(ref _RowHistogramRightValue, value, "RowHistogramRightValue"); }
        }

        private double _RowHistogramYValue = 0;
        public double RowHistogramYValue
        {
            get { return _RowHistogramYValue; }
            set { SetValue(ref _RowHistogramYValue, value, "RowHistogramYValue"); }
        }

        /// <summary>
        /// Scrollbar step sizes, recomputed on each wheel or slider zoom as 1% of the zoomed size.
        /// </summary>
        private double _ScrollBarLargeChangeHorizontal = 1;
        public double ScrollBarLargeChangeHorizontal
        {
            get { return _ScrollBarLargeChangeHorizontal; }
            set { SetValue(ref _ScrollBarLargeChangeHorizontal, value, "ScrollBarLargeChangeHorizontal"); }
        }

        private double _ScrollBarLargeChangeVertical = 1;
        public double ScrollBarLargeChangeVertical
        {
            get { return _ScrollBarLargeChangeVertical; }
            set { SetValue(ref _ScrollBarLargeChangeVertical, value, "ScrollBarLargeChangeVertical"); }
        }

        private double _ScrollBarSmallChangeHorizontal = 0.5;
        public double ScrollBarSmallChangeHorizontal
        {
            get { return _ScrollBarSmallChangeHorizontal; }
            set { SetValue(ref _ScrollBarSmallChangeHorizontal, value, "ScrollBarSmallChangeHorizontal"); }
        }

        private double _ScrollBarSmallChangeVertical = 0.5;
        public double ScrollBarSmallChangeVertical
        {
            get { return _ScrollBarSmallChangeVertical; }
            set { SetValue(ref _ScrollBarSmallChangeVertical, value, "ScrollBarSmallChangeVertical"); }
        }

        /// <summary>
        /// The setter pans the image when the value changes: the handler receives the negated old
        /// and new values, so raising the value from 0 to 30 moves the image 30 units left. While
        /// AlreadyMoved is set the handler does nothing, which lets this class store a value it
        /// derived from the matrix.
        /// </summary>
        private double _ScrollBarValueHorizontal = 0.0;
        public double ScrollBarValueHorizontal
        {
            get { return _ScrollBarValueHorizontal; }
            set
            {
                double oldValue = _ScrollBarValueHorizontal;
                if (SetValue(ref _ScrollBarValueHorizontal, value, "ScrollBarValueHorizontal"))
                {
                    image_ScrollBarMove_Horizontal(-1 * oldValue, -1 * _ScrollBarValueHorizontal);
                }
            }
        }

        /// <summary>
        /// Vertical counterpart: raising the value moves the image up by the same amount.
        /// </summary>
        private double _ScrollBarValueVertical = 0.0;
        public double ScrollBarValueVertical
        {
            get { return _ScrollBarValueVertical; }
            set
            {
                double oldValue = _ScrollBarValueVertical;
                if (SetValue(ref _ScrollBarValueVertical, value, "ScrollBarValueVertical"))
                {
                    image_ScrollBarMove_Vertical(-1 * oldValue, -1 * _ScrollBarValueVertical);
                }
            }
        }

        /// <summary>
        /// Line endpoints as frame pixels, set by SetHistogramSingle(Point) and mapped back to the
        /// screen by ShowSingleHistogram.
        /// </summary>
        private int _SingleHistogramAbsoluteValueX1 = 0;
        public int SingleHistogramAbsoluteValueX1
        {
            get { return _SingleHistogramAbsoluteValueX1; }
            set { SetValue(ref _SingleHistogramAbsoluteValueX1, value, "SingleHistogramAbsoluteValueX1"); }
        }

        private int _SingleHistogramAbsoluteValueX2 = 0;
        public int SingleHistogramAbsoluteValueX2
        {
            get { return _SingleHistogramAbsoluteValueX2; }
            set { SetValue(ref _SingleHistogramAbsoluteValueX2, value, "SingleHistogramAbsoluteValueX2"); }
        }

        private int _SingleHistogramAbsoluteValueY1 = 0;
        public int SingleHistogramAbsoluteValueY1
        {
            get { return _SingleHistogramAbsoluteValueY1; }
            set { SetValue(ref _SingleHistogramAbsoluteValueY1, value, "SingleHistogramAbsoluteValueY1"); }
        }

        private int _SingleHistogramAbsoluteValueY2 = 0;
        public int SingleHistogramAbsoluteValueY2
        {
            get { return _SingleHistogramAbsoluteValueY2; }
            set { SetValue(ref _SingleHistogramAbsoluteValueY2, value, "SingleHistogramAbsoluteValueY2"); }
        }

        /// <summary>
        /// Line endpoints in border coordinates as drawn on screen; endpoint 1 starts at the press
        /// point and endpoint 2 follows the pointer.
        /// </summary>
        private double _SingleHistogramLineValueX1 = 0;
        public double SingleHistogramLineValueX1
        {
            get { return _SingleHistogramLineValueX1; }
            set { SetValue(ref _SingleHistogramLineValueX1, value, "SingleHistogramLineValueX1"); }
        }

        private double _SingleHistogramLineValueX2 = 0;
        public double SingleHistogramLineValueX2
        {
            get { return _SingleHistogramLineValueX2; }
            set { SetValue(ref _SingleHistogramLineValueX2, value, "SingleHistogramLineValueX2"); }
        }

        private double _SingleHistogramLineValueY1 = 0;
        public double SingleHistogramLineValueY1
        {
            get { return _SingleHistogramLineValueY1; }
            set { SetValue(ref _SingleHistogramLineValueY1, value, "SingleHistogramLineValueY1"); }
        }

        private double _SingleHistogramLineValueY2 = 0;
        public double SingleHistogramLineValueY2
        {
            get { return _SingleHistogramLineValueY2; }
            set { SetValue(ref _SingleHistogramLineValueY2, value, "SingleHistogramLineValueY2"); }
        }

        private Visibility _SingleLineHistogramVisibility = Visibility.Collapsed;
        public Visibility SingleLineHistogramVisibility
        {
            get
            {
                return _SingleLineHistogramVisibility;
            }
            set { SetValue(ref _SingleLineHistogramVisibility, value, "SingleLineHistogramVisibility"); }
        }

        /// <summary>
        /// Computed from the border's declared Height less 50, not its ActualHeight; no change
        /// notification is raised for it.
        /// </summary>
        public double SliderHeight
        {
            get { return border.Height - 50; }
        }

        private String _Title = "Image Title";
        public String Title
        {
            get { return _Title; }
            set { SetValue(ref _Title, value, "Title"); }
        }

        private Visibility _ZoomVisibility = Visibility.Collapsed;
        public Visibility ZoomVisibility
        {
            get
            {
                return _ZoomVisibility;
            }
            set { SetValue(ref _ZoomVisibility, value, "ZoomVisibility"); }
        }

        /// <summary>
        /// Always returns Visible.
        /// </summary>
        public Visibility RegularImageVisibility
        {
            get
            {
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Clamps a matrix so the zoomed image stays within the border, one axis at a time. The
        /// image is laid out centred with scrollGap on each side, so its on-screen left edge is
        /// scrollGap + OffsetX. If the zoomed size fits it is centred; otherwise a left edge inside
        /// the border is pulled to 0 and a right edge inside the border is pulled to the border's
        /// right edge. The map offsets follow: 0 at the left, centred, or the negated image offset
        /// in map units.
        /// </summary>
        private void KeepImageInsideBorder(ref Matrix m, ref Matrix mapM)
        {
            double scrollGap = (border.ActualWidth - image.ActualWidth) / 2;
            double scrollGapV = (border.ActualHeight - image.ActualHeight) / 2;
            double mapScrollGap = 0;
            double mapScrollGapV = 0;
            if (mapImage != null)
            {
                mapScrollGap = (mapBorder.ActualWidth - mapRectangle.Width) / 2;
                mapScrollGapV = (mapBorder.ActualHeight - mapRectangle.Height) / 2;
            }
            if (image.ActualWidth * m.M11 <= border.ActualWidth + 0.000001)
            {
                // Centring offset (W - W × zoom) / 2, which is 0 at zoom 1; the 1e-6 tolerance
                // keeps a size equal to the border in this branch despite rounding.
                m.OffsetX = (image.ActualWidth - image.ActualWidth * m.M11) / 2;
                if (mapImage != null)
                {
                    mapM.OffsetX = (mapRectangle.Width - mapRectangle.Width * mapM.M11) / 2;
                }
            }
            else
            {
                if (m.OffsetX > 0)
                {
                    // Left edge pinned to the border's left edge, with the map rectangle at the
                    // left end of the map.
                    m.OffsetX = -1 * scrollGap;
                    mapM.OffsetX = 0;
                }
                else if (image.ActualWidth * m.M11 > border.ActualWidth && scrollGap + m.OffsetX > 0)
                {
                    m.OffsetX = -1 * scrollGap;
                    mapM.OffsetX = 0;
                }
                else
                {
                    if (scrollGap + m.OffsetX + (image.ActualWidth * m.M11) < border.ActualWidth)
                    {
                        if (image.ActualWidth * m.M11 < border.ActualWidth)
                        {
                            m.OffsetX = (image.ActualWidth - image.ActualWidth * m.M11) / 2;
                            if (mapImage != null)
                            {
                                mapM.OffsetX = (mapRectangle.Width - mapRectangle.Width * mapM.M11) / 2;
                            }
                        }
                        else
                        {
                            // Right edge pinned to the border. Example: border 600, image 500 (gap
                            // 50), zoom 2 gives 1000 wide; an offset of -500 puts the right edge
                            // at 550, so it becomes 600 - 1000 - 50 = -450, putting the right edge
                            // at 600.
                            m.OffsetX = border.ActualWidth - image.ActualWidth * m.M11 - scrollGap;
                            if (mapImage != null)
                            {
                                double proportion = border.ActualWidth >= border.ActualHeight ? mapRectangle.Height * mapM.M11 / border.ActualHeight : mapRectangle.Width * mapM.M11 / border.ActualWidth;
                                mapM.OffsetX = -1 * m.OffsetX * proportion;
                            }
                        }
                    }
                }
            }
            // Vertical axis, the same rules applied with heights.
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
                    m.OffsetY = -1 * scrollGapV;
                    mapM.OffsetY = 0;
                }
                else if (image.ActualHeight * m.M11 > border.ActualHeight && scrollGapV + m.OffsetY > 0)
                {
                    m.OffsetY = -1 * scrollGapV;
                    mapM.OffsetY = 0;
                }
                else
                {
                    if (scrollGapV + m.OffsetY + (image.ActualHeight * m.M11) < border.ActualHeight)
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
                            m.OffsetY = border.ActualHeight - image.ActualHeight * m.M11 - scrollGapV;
                            if (mapImage != null)
                            {
                                double proportion = border.ActualWidth >= border.ActualHeight ? mapRectangle.Height * mapM.M11 / border.ActualHeight : mapRectangle.Width * mapM.M11 / border.ActualWidth;
                                mapM.OffsetY = -1 * m.OffsetY * proportion;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resends the stored crosshair pixel, as a histogram in ColumnRowHistogram mode and as a
        /// profile in any other mode.
        /// </summary>
        public void SetHistogramColumnRow()
        {
            Point cStart = new Point(ColumnHistogramAbsoluteXValue, RowHistogramAbsoluteYValue);
            if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogram)
            {
                mwvm.HistogramColumnRowDefinedInImage(cStart);
            } else
            {
                mwvm.ProfileColumnRowDefinedInImage(cStart);
            }
        }

        /// <summary>
        /// Converts an image-local point to a frame pixel and reports it, only when a frame is
        /// loaded and the point lies between 0 and the border size. Example: x 256 on a 512-wide
        /// display of a 2048 frame at UL.X 0 gives column 1024. The floored values are stored for
        /// redraws, while the unrounded point is sent.
        /// </summary>
        private void SetHistogramColumnRow(Point p)
        {
            Point histStart = new Point();
            if (p.X >= 0 && p.Y >= 0 && p.X <= border.ActualWidth && p.Y <= border.ActualHeight)
            {
                if (currentFrame != null)
                {
                    histStart.X = (currentFrame.FrameAreaWH.UL.X + (p.X * ImageWidth / image.ActualWidth));
                    histStart.Y = (currentFrame.FrameAreaWH.UL.Y + (p.Y * ImageHeight / image.ActualHeight));
                    ColumnHistogramAbsoluteXValue = Convert.ToInt32(Math.Floor(histStart.X));
                    RowHistogramAbsoluteYValue = Convert.ToInt32(Math.Floor(histStart.Y));
                    if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogram)
                    {
                        mwvm.HistogramColumnRowDefinedInImage(histStart);
                    } else
                    {
                        mwvm.ProfileColumnRowDefinedInImage(histStart);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the rubber-band selection from the pointer in border (p) and image (pImg)
        /// coordinates and reports the region in frame pixels. p is clamped to the displayed image
        /// area and pImg to the image bounds. When the pointer is right of or below the press
        /// point, its coordinate is scaled with size - 1, so dragging to the right edge of a
        /// 512-wide display of a 2048 frame gives 2047. startP ends up with the larger coordinate
        /// on each axis and currP with the smaller.
        /// </summary>
        private void SetHistogramRectangle(Point p, Point pImg, bool analyze)
        {
            Point currP = new Point();
            Point startP = new Point();
            Matrix m = image.RenderTransform.Value;
            double gapW = (border.ActualWidth - image.ActualWidth * m.M11) / 2;
            double gapH = (border.ActualHeight - image.ActualHeight * m.M11) / 2;
            // At 90 and 270 the displayed width comes from the image height and vice versa, so the
            // gaps are computed with the sizes swapped.
            if (currentRotate == 90 || currentRotate == 270)
            {
                gapW = (border.ActualWidth - image.ActualHeight * m.M11) / 2;
                gapH = (border.ActualHeight - image.ActualWidth * m.M11) / 2;
            }
            p.X = Math.Max(gapW, p.X);
            p.Y = Math.Max(gapH, p.Y);
            p.X = Math.Min(border.ActualWidth - gapW, p.X);
            p.Y = Math.Min(border.ActualHeight - gapH, p.Y);
            pImg.X = Math.Max(0, pImg.X);
            pImg.Y = Math.Max(0, pImg.Y);
            pImg.X = Math.Min(image.ActualWidth, pImg.X);
            pImg.Y = Math.Min(image.ActualHeight, pImg.Y);
            double proportionX = currentFrame == null ? (double)image.ActualWidth : ImageWidth;
            double proportionY = currentFrame == null ? (double)image.ActualHeight : ImageHeight;
            double kx = currentFrame == null ? (double)0 : currentFrame.FrameAreaWH.UL.X;
            double ky = currentFrame == null ? (double)0 : currentFrame.FrameAreaWH.UL.Y;

            // The corners are recomputed for each rectangle with the same result; with no
            // registered rectangles both stay at 0,0.
            foreach (var rect in histoRectangleList)
            {
                if (startHistogram.X < pImg.X)
                {
                    currP.X = kx + (image.ActualWidth == 0 ? 0 : startHistogram.X * proportionX / image.ActualWidth);
                    startP.X = kx + (image.ActualWidth == 0 ? 0 : pImg.X * (proportionX - 1) / image.ActualWidth);
                }
                else
                {
                    currP.X = kx + (image.ActualWidth == 0 ? 0 : pImg.X * proportionX / image.ActualWidth);
                    startP.X = kx + (image.ActualWidth == 0 ? 0 : startHistogram.X * proportionX / image.ActualWidth);
                }
                if (startHistogram.Y < pImg.Y)
                {
                    currP.Y = ky + (image.ActualHeight == 0 ? 0 : startHistogram.Y * proportionY / image.ActualHeight);
                    startP.Y = ky + (image.ActualHeight == 0 ? 0 : pImg.Y * (proportionY - 1) / image.ActualHeight);
                }
                else
                {
                    currP.Y = ky + (image.ActualHeight == 0 ? 0 : pImg.Y * proportionY / image.ActualHeight);
                    startP.Y = ky + (image.ActualHeight == 0 ? 0 : startHistogram.Y * proportionY / image.ActualHeight);
                }

                // The drawn rectangle is normalized so its width and height are never negative,
                // whichever way the drag goes.
                if (startHistogramRect.X < p.X)
                {
                    Canvas.SetLeft(rect, startHistogramRect.X);
                    rect.Width = p.X - startHistogramRect.X;
                }
                else
                {
                    Canvas.SetLeft(rect, p.X);
                    rect.Width = startHistogramRect.X - p.X;
                }
                if (startHistogramRect.Y < p.Y)
                {
                    Canvas.SetTop(rect, startHistogramRect.Y);
                    rect.Height = p.Y - startHistogramRect.Y;
                }
                else
                {
                    Canvas.SetTop(rect, p.Y);
                    rect.Height = startHistogramRect.Y - p.Y;
                }
            }
            // The region is reported with its smaller x corner first and a non-negative width;
            // HistogramDefinedInImage is called in every mode, followed by the column/row
            // histogram or profile region call in those modes.
            if (startP.X > currP.X)
            {
                mwvm.HistogramDefinedInImage(currP, startP, startP.X - currP.X, startP.Y - currP.Y, analyze, false);
                if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogramRegion)
                {
                    mwvm.HistogramColumnRowRegionDefinedInImage(currP, startP, startP.X - currP.X, startP.Y - currP.Y, analyze);
                } else if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.ColumnRowProfileRegion)
                {
                    mwvm.ProfileColumnRowRegionDefinedInImage(currP, startP, startP.X - currP.X, startP.Y - currP.Y, analyze);
                }
            }
            else
            {
                mwvm.HistogramDefinedInImage(startP, currP, currP.X - startP.X, currP.Y - startP.Y, analyze, false);
                if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogramRegion)
                {
                    mwvm.HistogramColumnRowRegionDefinedInImage(startP, currP, currP.X - startP.X, currP.Y - startP.Y, analyze);
                } else if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.ColumnRowProfileRegion)
                {
                    mwvm.ProfileColumnRowRegionDefinedInImage(startP, currP, currP.X - startP.X, currP.Y - startP.Y, analyze);
                }
            }
        }

        /// <summary>
        /// Reports the region already drawn on screen, read from the first selection rectangle's
        /// canvas position and size, only when both sides exceed 1. The canvas values are scaled to
        /// frame pixels with the displayed image size, and the far corner is capped at the frame
        /// size before the origin is added. HistogramRegion and ColumnRowHistogramRegion have their
        /// own calls; any other mode is reported as a profile region.
        /// </summary>
        private void SetHistogramRectangle(bool analyze)
        {
            Point startP = new Point();
            Point currP = new Point();
            double proportionX = currentFrame == null ? (double)image.ActualWidth : ImageWidth;
            double proportionY = currentFrame == null ? (double)image.ActualHeight : ImageHeight;
            double kx = currentFrame == null ? (double)0 : currentFrame.FrameAreaWH.UL.X;
            double ky = currentFrame == null ? (double)0 : currentFrame.FrameAreaWH.UL.Y;
            if (histoRectangleList.Count > 0 && histoRectangleList[0].Width > 1 && histoRectangleList[0].Height > 1)
            {
                double pointX = Canvas.GetLeft(histoRectangleList[0]);
                double pointY = Canvas.GetTop(histoRectangleList[0]);
                startP.X = kx + (image.ActualWidth == 0 ? 0 : pointX * proportionX / image.ActualWidth);
                currP.X = kx + Math.Min(proportionX, image.ActualWidth == 0 ? 0 : (pointX + histoRectangleList[0].Width) * proportionX / image.ActualWidth);
                startP.Y = ky + (image.ActualHeight == 0 ? 0 : pointY * proportionY / image.ActualHeight);
                currP.Y = ky + Math.Min(proportionY, image.ActualHeight == 0 ? 0 : (pointY + histoRectangleList[0].Height) * proportionY / image.ActualHeight);
                if (currP.X > startP.X)
                {
                    if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.HistogramRegion)
                    {
                        mwvm.HistogramDefinedInImage(startP, currP, currP.X - startP.X, currP.Y - startP.Y, analyze, false);
                    } else if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogramRegion)
                    {
                        mwvm.HistogramColumnRowRegionDefinedInImage(startP, currP, currP.X - startP.X, currP.Y - startP.Y, analyze);
                    }
                    else
                    {
                        mwvm.ProfileColumnRowRegionDefinedInImage(startP, currP, currP.X - startP.X, currP.Y - startP.Y, analyze);
                    }
                }
                else
                {
                    if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.HistogramRegion)
                    {
                        mwvm.HistogramDefinedInImage(currP, startP, startP.X - currP.X, startP.Y - currP.Y, analyze, false);
                    } else if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.ColumnRowHistogramRegion)
                    {
                        mwvm.HistogramColumnRowRegionDefinedInImage(currP, startP, startP.X - currP.X, startP.Y - currP.Y, analyze);
                    }
                    else
                    {
                        mwvm.ProfileColumnRowRegionDefinedInImage(currP, startP, startP.X - currP.X, startP.Y - currP.Y, analyze);
                    }
                }
            }
        }

        /// <summary>
        /// Resends the stored line endpoints, as a histogram in SingleHistogram mode and as a
        /// profile otherwise.
        /// </summary>
        public void SetHistogramSingle()
        {
            Point cStart = new Point(SingleHistogramAbsoluteValueX1, SingleHistogramAbsoluteValueY1);
            Point cStop = new Point(SingleHistogramAbsoluteValueX2, SingleHistogramAbsoluteValueY2);
            if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.SingleHistogram)
            {
                mwvm.HistogramSingleDefinedInImage(cStart, cStop);
            } else
            {
                mwvm.ProfileSingleDefinedInImage(cStart, cStop);
            }
        }

        /// <summary>
        /// Converts the press point (startHistogram) and p, both image-local, into frame pixels and
        /// reports the line; skipped without a frame or when p lies outside 0 .. border size.
        /// Floored endpoints are stored so ShowSingleHistogram can redraw the line after the view
        /// changes.
        /// </summary>
        private void SetHistogramSingle(Point p)
        {
            Point histStart = new Point();
            Point histStop = new Point();
            if (p.X >= 0 && p.Y >= 0 && p.X <= border.ActualWidth && p.Y <= border.ActualHeight)
            {
                if (currentFrame != null)
                {
                    histStart.X = (double)currentFrame.FrameAreaWH.UL.X + (startHistogram.X * ImageWidth / image.ActualWidth);
                    histStart.Y = (double)currentFrame.FrameAreaWH.UL.Y + (startHistogram.Y * ImageHeight / image.ActualHeight);
                    histStop.X = (double)currentFrame.FrameAreaWH.UL.X + (p.X * ImageWidth / image.ActualWidth);
                    histStop.Y = (double)currentFrame.FrameAreaWH.UL.Y + (p.Y * ImageHeight / image.ActualHeight);
                    SingleHistogramAbsoluteValueX1 = Convert.ToInt32(Math.Floor(histStart.X));
                    SingleHistogramAbsoluteValueY1 = Convert.ToInt32(Math.Floor(histStart.Y));
                    SingleHistogramAbsoluteValueX2 = Convert.ToInt32(Math.Floor(histStop.X));
                    SingleHistogramAbsoluteValueY2 = Convert.ToInt32(Math.Floor(histStop.Y));
                    if (mwvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.SingleHistogram)
                    {
                        mwvm.HistogramSingleDefinedInImage(histStart, histStop);
                    } else
                    {
                        mwvm.ProfileSingleDefinedInImage(histStart, histStop);
                    }
                }
            }
        }

        /// <summary>
        /// Gives each image its own MatrixTransform built from the same matrix, then forces a
        /// layout pass on it.
        /// </summary>
        private void SetMatrixTransformImageList(Matrix m)
        {
            foreach (var i in imageList)
            {
                i.RenderTransform = new MatrixTransform(m);
                i.UpdateLayout();
            }
        }

        /// <summary>
        /// Applies the map matrix and outline thickness to every registered map rectangle.
        /// </summary>
        private void SetMatrixTransformRectangleList(Matrix m, double strokeThickness)
        {
            foreach (var r in mapRectangleList)
            {
                r.RenderTransform = new MatrixTransform(m);
                r.StrokeThickness = strokeThickness;
            }
        }

        /// <summary>
        /// Fits the map rectangle to the span between two points: its scale is the span times the
        /// map-to-image size ratio, its offset the negated image offset scaled into map units, and
        /// its outline thickens with the scale, 2 + scale / 4 below 30 and 2 + scale above. The
        /// span is taken as br - tl or tl - br according to which x is larger.
        /// </summary>
        private void SetMapRectangle(Point tl, Point br)
        {
            Matrix mapM = new Matrix(1.0, 0, 0, 1.0, 0, 0);
            Matrix m = image.RenderTransform.Value;
            if (mapImage != null)
            {
                double xTracker = 0;
                double yTracker = 0;
                if (br.X > tl.X)
                {
                    xTracker = br.X - tl.X;
                    yTracker = br.Y - tl.Y;
                }
                else
                {
                    xTracker = tl.X - br.X;
                    yTracker = tl.Y - br.Y;
                }
                double scaleX = (mapBorder.ActualWidth / image.ActualWidth) * xTracker;
                double scaleY = (mapBorder.ActualHeight / image.ActualHeight) * yTracker;
                double propimgm = image.ActualWidth >= image.ActualHeight ? mapBorder.ActualWidth / (image.ActualWidth * m.M11) : mapBorder.ActualHeight / (image.ActualHeight * m.M11);
                double propimg = border.ActualWidth / (image.ActualWidth * m.M11);
                mapM = new Matrix(scaleX, 0, 0, scaleY, m.OffsetX * propimgm * -1, m.OffsetY * propimgm * -1);
                if (mapM.M11 < 30)
                {
                    mapRectangle.StrokeThickness = 2 + (mapM.M11 / 4);
                }
                else
                {
                    mapRectangle.StrokeThickness = 2 + mapM.M11;
                }
                SetMatrixTransformRectangleList(mapM, mapRectangle.StrokeThickness);
            }
        }

        /// <summary>
        /// Minimap matrix for an image matrix: the scale is the fraction of the zoomed image the
        /// border shows along its shorter side, capped at 1, and the offset is the negated image
        /// offset in map units, never below 0. Example: border 800x600, image 600 high at zoom 2,
        /// map 150 high: scale 0.5, proportion 0.125, and OffsetY -300 gives 37.5. Without a map
        /// the identity matrix is returned.
        /// </summary>
        private Matrix SetRectangle(Matrix m)
        {
            Matrix mapM = new Matrix(1.0, 0, 0, 1.0, 0, 0);
            if (mapImage != null)
            {
                double proportion = border.ActualWidth >= border.ActualHeight ? mapBorder.ActualHeight / (image.ActualHeight * m.M11) : mapBorder.ActualWidth / (image.ActualWidth * m.M11);
                double scale = Math.Min(1, border.ActualWidth >= border.ActualHeight ? border.ActualHeight / (image.ActualHeight * m.M11) : border.ActualWidth / (image.ActualWidth * m.M11));
                mapM = new Matrix(scale, 0, 0, scale, Math.Max(0, m.OffsetX * proportion * -1), Math.Max(0, m.OffsetY * proportion * -1));
            }
            return mapM;
        }

        /// <summary>
        /// Redraws the crosshair after the view changes. The stored frame pixel is scaled to
        /// image-local coordinates and passed through TranslatePoint, which applies the image's
        /// render and layout transforms, to get its border position. The line extents come from
        /// where the image origin lands and which way the image extends from it for the current
        /// orientation and flips, clamped to the border. Example: column 1024 of a 2048 frame on a
        /// 512-wide display maps to local x 256.
        /// </summary>
        private void ShowColumnRowHistogram()
        {
            double histX = (double)ColumnHistogramAbsoluteXValue / (double)ImageWidth * image.ActualWidth;
            double histY = (double)RowHistogramAbsoluteYValue / (double)ImageHeight * image.ActualHeight;
            Point currHisto = image.TranslatePoint(new Point(histX, histY), (UIElement)image.Parent);
            Point currP = image.TranslatePoint(new Point(0, 0), (UIElement)image.Parent);
            if (currentTop == ImageTopOrientation.north)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    RowHistogramLeftValue = Math.Max(0, currP.X - image.ActualWidth * image.RenderTransform.Value.M11);
                    RowHistogramRightValue = Math.Min(currP.X, border.ActualWidth);
                }
                else
                {
                    RowHistogramLeftValue = Math.Max(0, currP.X);
                    RowHistogramRightValue = Math.Min(RowHistogramLeftValue + image.ActualWidth * image.RenderTransform.Value.M11, border.ActualWidth);
                }
                ColumnHistogramXValue = Math.Min(Math.Max(0, currHisto.X), border.ActualWidth);
                ColumnHistogramTopValue = Math.Max(0, currP.Y);
                ColumnHistogramBottomValue = Math.Min(ColumnHistogramTopValue + image.ActualHeight * image.RenderTransform.Value.M11, border.ActualHeight);
                RowHistogramYValue = Math.Min(Math.Max(0, currHisto.Y), border.ActualHeight);
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    RowHistogramLeftValue = Math.Max(0, currP.X);
                    RowHistogramRightValue = Math.Min(RowHistogramLeftValue + image.ActualWidth * image.RenderTransform.Value.M11, border.ActualWidth);
                }
                else
                {
                    RowHistogramLeftValue = Math.Max(0, currP.X - image.ActualWidth * image.RenderTransform.Value.M11);
                    RowHistogramRightValue = Math.Min(currP.X, border.ActualWidth);
                }
                ColumnHistogramXValue = Math.Min(Math.Max(0, currHisto.X), border.ActualWidth);
                ColumnHistogramTopValue = Math.Max(0, currP.Y - image.ActualHeight * image.RenderTransform.Value.M11);
                ColumnHistogramBottomValue = Math.Min(currP.Y, border.ActualHeight);
                RowHistogramYValue = Math.Min(Math.Max(0, currHisto.Y), border.ActualHeight);

            }
            else if (currentTop == ImageTopOrientation.east)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    ColumnHistogramTopValue = Math.Max(0, currP.Y - image.ActualWidth * image.RenderTransform.Value.M11);
                    ColumnHistogramBottomValue = Math.Min(currP.Y, border.ActualHeight);
                }
                else
                {
                    ColumnHistogramTopValue = Math.Max(0, currP.Y);
                    ColumnHistogramBottomValue = Math.Min(currP.Y + image.ActualWidth * image.RenderTransform.Value.M11, border.ActualHeight);
                }
                ColumnHistogramXValue = Math.Min(Math.Max(0, currHisto.X), border.ActualWidth);
                RowHistogramLeftValue = Math.Max(0, currP.X - image.ActualHeight * image.RenderTransform.Value.M11);
                RowHistogramRightValue = Math.Min(currP.X, border.ActualWidth);
                RowHistogramYValue = Math.Min(Math.Max(0, currHisto.Y), border.ActualHeight);
            }
            else if (currentTop == ImageTopOrientation.west)
            {
                if (currentScaleX * currentScaleY < 0)
                {
                    ColumnHistogramTopValue = Math.Max(0, currP.Y);
                    ColumnHistogramBottomValue = Math.Min(currP.Y + image.ActualHeight * image.RenderTransform.Value.M11, border.ActualHeight);
                }
                else
                {
                    ColumnHistogramTopValue = Math.Max(0, currP.Y - image.ActualWidth * image.RenderTransform.Value.M11);
                    ColumnHistogramBottomValue = Math.Min(currP.Y, border.ActualHeight);
                }
                ColumnHistogramXValue = Math.Min(Math.Max(0, currHisto.X), border.ActualHeight);
                RowHistogramLeftValue = Math.Max(0, currP.X);
                RowHistogramRightValue = Math.Min(currP.X + image.ActualHeight * image.RenderTransform.Value.M11, border.ActualWidth);
                RowHistogramYValue = Math.Min(Math.Max(0, currHisto.Y), border.ActualHeight);
            }
        }

        /// <summary>
        /// Redraws both line endpoints the same way as ShowColumnRowHistogram, clamping each to the
        /// displayed image inside the border; mapM here holds the image's render matrix.
        /// </summary>
        private void ShowSingleHistogram()
        {
            double histX1 = (double)SingleHistogramAbsoluteValueX1 / (double)ImageWidth * image.ActualWidth;
            double histY1 = (double)SingleHistogramAbsoluteValueY1 / (double)ImageHeight * image.ActualHeight;
            double histX2 = (double)SingleHistogramAbsoluteValueX2 / (double)ImageWidth * image.ActualWidth;
            double histY2 = (double)SingleHistogramAbsoluteValueY2 / (double)ImageHeight * image.ActualHeight;
            Point currHistoP1 = image.TranslatePoint(new Point(histX1, histY1), (UIElement)image.Parent);
            Point currHistoP2 = image.TranslatePoint(new Point(histX2, histY2), (UIElement)image.Parent);
            Matrix mapM = image.RenderTransform.Value;
            Point currP = image.TranslatePoint(new Point(0, 0), (UIElement)image.Parent);
            if (currentTop == ImageTopOrientation.north)
            {
                SingleHistogramLineValueY1 = Math.Min(Math.Max(currHistoP1.Y, Math.Max(0, currP.Y)), Math.Min(currP.Y + image.ActualHeight * mapM.M11, border.ActualHeight));
                SingleHistogramLineValueY2 = Math.Min(Math.Max(currHistoP2.Y, Math.Max(0, currP.Y)), Math.Min(currP.Y + image.ActualHeight * mapM.M11, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueX1 = Math.Min(Math.Max(currHistoP1.X, Math.Max(0, currP.X - image.ActualWidth * mapM.M11)), Math.Min(currP.X, border.ActualWidth));
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(currHistoP2.X, Math.Max(0, currP.X - image.ActualWidth * mapM.M11)), Math.Min(currP.X, border.ActualWidth));

                }
                else
                {
                    SingleHistogramLineValueX1 = Math.Min(Math.Max(currHistoP1.X, Math.Max(0, currP.X)), Math.Min(currP.X + image.ActualWidth * mapM.M11, border.ActualWidth));
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(currHistoP2.X, Math.Max(0, currP.X)), Math.Min(currP.X + image.ActualWidth * mapM.M11, border.ActualWidth));

                }
            }
            else if (currentTop == ImageTopOrientation.south)
            {
                SingleHistogramLineValueY1 = Math.Min(Math.Max(currHistoP1.Y, Math.Max(0, currP.Y - image.ActualHeight * mapM.M11)), Math.Min(currP.Y, border.ActualHeight));
                SingleHistogramLineValueY2 = Math.Min(Math.Max(currHistoP2.Y, Math.Max(0, currP.Y - image.ActualHeight * mapM.M11)), Math.Min(currP.Y, border.ActualHeight));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueX1 = Math.Min(Math.Max(currHistoP1.X, Math.Max(0, currP.X)), Math.Min(currP.X + image.ActualWidth * mapM.M11, border.ActualWidth));
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(currHistoP2.X, Math.Max(0, currP.X)), Math.Min(currP.X + image.ActualWidth * mapM.M11, border.ActualWidth));
                }
                else
                {
                    SingleHistogramLineValueX1 = Math.Min(Math.Max(currHistoP1.X, Math.Max(0, currP.X - image.ActualWidth * mapM.M11)), Math.Min(currP.X, border.ActualWidth));
                    SingleHistogramLineValueX2 = Math.Min(Math.Max(currHistoP2.X, Math.Max(0, currP.X - image.ActualWidth * mapM.M11)), Math.Min(currP.X, border.ActualWidth));
                }

            }
            else if (currentTop == ImageTopOrientation.east)
            {
                SingleHistogramLineValueX1 = Math.Min(Math.Max(currHistoP1.X, Math.Max(0, currP.X - image.ActualWidth * mapM.M11)), Math.Min(currP.X, border.ActualWidth));
                SingleHistogramLineValueX2 = Math.Min(Math.Max(currHistoP2.X, Math.Max(0, currP.X - image.ActualWidth * mapM.M11)), Math.Min(currP.X, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueY1 = Math.Min(Math.Max(currHistoP1.Y, Math.Max(0, currP.Y - image.ActualHeight * mapM.M11)), Math.Min(currP.Y, border.ActualHeight));
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(currHistoP2.Y, Math.Max(0, currP.Y - image.ActualHeight * mapM.M11)), Math.Min(currP.Y, border.ActualHeight));
                }
                else
                {
                    SingleHistogramLineValueY1 = Math.Min(Math.Max(currHistoP1.Y, Math.Max(0, currP.Y)), Math.Min(currP.Y + image.ActualHeight * mapM.M11, border.ActualHeight));
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(currHistoP2.Y, Math.Max(0, currP.Y)), Math.Min(currP.Y + image.ActualHeight * mapM.M11, border.ActualHeight));
                }
            }
            else if (currentTop == ImageTopOrientation.west)
            {
                SingleHistogramLineValueX1 = Math.Min(Math.Max(currHistoP1.X, Math.Max(0, currP.X)), Math.Min(currP.X + image.ActualWidth * mapM.M11, border.ActualWidth));
                SingleHistogramLineValueX2 = Math.Min(Math.Max(currHistoP2.X, Math.Max(0, currP.X)), Math.Min(currP.X + image.ActualWidth * mapM.M11, border.ActualWidth));
                if (currentScaleX * currentScaleY < 0)
                {
                    SingleHistogramLineValueY1 = Math.Min(Math.Max(currHistoP1.Y, Math.Max(0, currP.Y)), Math.Min(currP.Y + image.ActualHeight * mapM.M11, border.ActualHeight));
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(currHistoP2.Y, Math.Max(0, currP.Y)), Math.Min(currP.Y + image.ActualHeight * mapM.M11, border.ActualHeight));
                }
                else
                {
                    SingleHistogramLineValueY1 = Math.Min(Math.Max(currHistoP1.Y, Math.Max(0, currP.Y - image.ActualHeight * mapM.M11)), Math.Min(currP.Y, border.ActualHeight));
                    SingleHistogramLineValueY2 = Math.Min(Math.Max(currHistoP2.Y, Math.Max(0, currP.Y - image.ActualHeight * mapM.M11)), Math.Min(currP.Y, border.ActualHeight));
                }
            }


        }

        /// <summary>
        /// Shows every selection rectangle and reports the region it outlines with analyze true;
        /// without a frame nothing happens.
        /// </summary>
        public void ShowHistogramRectangle()
        {
            if (currentFrame == null)
            {
                return;
            }
            foreach (var rect in histoRectangleList)
            {
                rect.Visibility = Visibility.Visible;
            }

            SetHistogramRectangle(true);
        }

        /// <summary>
        /// Turns a scale into a zoom step count: M11 is divided by 1.1 until it is at most 1, and
        /// the divisions are counted plus one. Example: identity gives 1, and one zoom-in step
        /// (1.1) gives 2.
        /// </summary>
        private int UnwindMatrix(Matrix m)
        {
            int factor = 1;
            double m11 = m.M11;
            while (m11 > 1)
            {
                factor++;
                m11 /= 1.1;
            }
            return factor;
        }
    }
}
