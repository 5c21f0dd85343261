/*
 * Backs the main window's bindings. Mouse positions and drag rectangles from the image are turned
 * into integer pixel coordinates, published as status text and a region property, and announced
 * through one event per kind of selection so that listeners can run a histogram or profile
 * analysis. Region selections are also handed to the control panel view model through
 * SetHistogramCorners. Two of the three region methods also write the region to the shared camera
 * manager's display camera. Panel visibility comes from the control panel's WindowsRBValue, and a
 * change of that value is passed to a caller-supplied refresh delegate by panel name.
 * SetControlPanelDataContext must run before ImageAnalysisValue is read or any region method
 * reaches its SetHistogramCorners call, since those use the control panel without a null check.
 */
using System.ComponentModel;
using System.Windows;
using System;

using ZalneNia;
using CalteBex.Mvvm;
using static DrataNo.FliPro;

namespace GalroLor.ViewModel
{
    public class MainWindowViewModel : ObservableProperties
    {
        #region Private Members

        /// <summary>
        /// Shared camera manager taken once from its Instance property. HistogramDefinedInImage and
        /// ProfileColumnRowRegionDefinedInImage write the selected region to its DisplayCamera, and
        /// IsFocusFrameActive reads its ActiveCamera.
        /// </summary>
        private DrataNo.FliProCameraManager fliProCameraManager 
            = DrataNo.FliProCameraManager.Instance;

        /// <summary>
        /// Control panel view model, null until SetControlPanelDataContext runs. The two window
        /// display properties tolerate null, but ImageAnalysisValue and the region methods use it
        /// directly.
        /// </summary>
        private ControlPanelViewModel cpvm;
        private Visibility _AnalysisDoubleVisibility = Visibility.Collapsed;
        private Visibility _AnalysisSingleVisibility = Visibility.Collapsed;
        private int _HistogramAreaHeight = HISTOGRAM_AREA_HEIGHT;
        /// <summary>
        /// Last region set by a region method, in image pixels. Its height is the row span after
        /// the even-row adjustment, and its width is the caller's width, floored.
        /// </summary>
        private System.Windows.Int32Rect _HistogramRegion;
        private string _HistogramText = string.Empty;
        private string _ImagePixelText = string.Empty;
        private string _ImageSizeText = string.Empty;
        private double _WindowWidth;

        #endregion

        #region Delegate Variables

        /// <summary>
        /// Callback the view supplies to refresh a panel. It receives a panel name, which in this
        /// class is only "WindowWithOnePanel" or "WindowWithThreePanel".
        /// </summary>
        public delegate void RefreshWindowPanel(string name);
        /// <summary>
        /// Null until SetRefreshWindowPanel runs; WindowPanelChangeHandler skips the callback while
        /// it is null.
        /// </summary>
        private RefreshWindowPanel refreshWindowPanelProc = null;

        #endregion

        #region Public Properties

        /// <summary>
        /// Default height of the histogram area and the starting value of HistogramAreaHeight.
        /// </summary>
        public const int HISTOGRAM_AREA_HEIGHT = 180;

        public Visibility AnalysisDoubleVisibility
        {
            get { return _AnalysisDoubleVisibility; }
            set
            {
                SetValue<Visibility>(ref _AnalysisDoubleVisibility, value,
                                        "AnalysisDoubleVisibility");
            }
        }

        public Visibility AnalysisSingleVisibility
        {
            get { return _AnalysisSingleVisibility; }
            set
            {
                SetValue<Visibility>(ref _AnalysisSingleVisibility, value,
                                        "AnalysisSingleVisibility");
            }
        }


        /// <summary>
        /// Gets or sets the HistogramAreaHeight
        /// </summary>
        public int HistogramAreaHeight
        {
            get { return _HistogramAreaHeight; }
            set
            {
                SetValue<int>(ref _HistogramAreaHeight, value,
                                        "HistogramAreaHeight");
            }
        }

        /// <summary>
        /// Gets or sets the HistogramRegion
        /// </summary>
        public System.Windows.Int32Rect HistogramRegion
        {
            get { return _HistogramRegion; }
            set
            {
                SetValue<Int32Rect>(ref _HistogramRegion, value, "HistogramRegion");
            }
        }

        public string HistogramText
        {
            get { return _HistogramText; }
            set
            {
                SetValue<string>(ref _HistogramText, value, "HistogramText");
            }
        }

        /// <summary>
        /// Read straight from the control panel, so reading it before SetControlPanelDataContext
        /// throws a NullReferenceException. This view model raises no change notification for it.
        /// </summary>
        public ZalneNia.ControlPanelViewModel.ImageAnalysisEnum 
                            ImageAnalysisValue
        {
            get { return cpvm.ImageAnalysisValue; }
        }

        public string ImagePixelText
        {
            get { return _ImagePixelText; }
            set
            {
                SetValue<string>(ref _ImagePixelText, value, "ImagePixelText");
            }
        }

        public string ImageSizeText
        {
            get { return _ImageSizeText; }
            set
            {
                SetValue<string>(ref _ImageSizeText, value, "ImageSizeText");
            }
        }


        /// <summary>
        /// Visible only when a control panel is set and its WindowsRBValue is 1. It is computed on
        /// each read and this class raises no PropertyChanged for it, so updates reach the view
        /// only through WindowPanelChangeHandler calling the refresh delegate.
        /// </summary>
        public Visibility WindowOneDisplayProp
        {
            get
            {
                return ((cpvm != null) && (cpvm.WindowsRBValue == 1))
                            ? System.Windows.Visibility.Visible
                            : System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Visible when no control panel is set yet or WindowsRBValue is 2, so the three-panel
        /// layout is the one shown before SetControlPanelDataContext runs. Any other value, such as
        /// 0 or 3, collapses both window properties.
        /// </summary>
        public Visibility WindowThreeDisplayProp
        {
            get
            {
                return ((cpvm == null) || (cpvm.WindowsRBValue == 2))
                            ? System.Windows.Visibility.Visible
                            : System.Windows.Visibility.Collapsed;
            }
        }

        public double WindowWidth
        {
            get { return _WindowWidth; }
            set
            {
                SetValue<double>(ref _WindowWidth, value,
                                        "WindowWidth");
            }
        }

        #endregion

        #region Action handlers

        #region DefineHistogram - Single activity

        /// <summary>
        /// Defines the single click activity in an image
        /// </summary>
        /// <param name="rowCol">The row column.</param>
        public void HistogramColumnRowDefinedInImage(Point rowCol)
        {
            // Math.Floor before Convert.ToInt32 maps any point inside a pixel to that pixel's
            // index, including negative points: -0.5 becomes -1. Convert.ToInt32 throws
            // OverflowException outside the Int32 range.
            int x = Convert.ToInt32(Math.Floor(rowCol.X));
            int y = Convert.ToInt32(Math.Floor(rowCol.Y));

            // A single click is reported as a one-pixel region. For example, (12.7, 3.2) gives
            // "Histogram: [12, 3], [12, 3] dx:1, dy:1".
            HistogramText = String.Format("Histogram: [{0}, {1}], [{2}, {3}] " +
                                "dx:{4}, dy:{5}", x, y, x, y, 1, 1);
                            
            // The event carries no coordinates. HistogramText is the only state updated here;
            // neither HistogramRegion nor the control panel is touched.
            OnHistogramColumnRowDefinedAction(new EventArgs());
        }

        public event EventHandler<EventArgs> HistogramColumnRowDefinedAction;
        /// <summary>
        /// The delegate is copied to a local first, so an unsubscription on another thread between
        /// the null check and the call cannot cause a NullReferenceException. Every other raiser
        /// below uses the same pattern.
        /// </summary>
        protected virtual void OnHistogramColumnRowDefinedAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = HistogramColumnRowDefinedAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region HistogramRegionDefinedInImage

        /// <summary>
        /// Defines the Region of interest for histogram. X and Y are rounded
        /// down, width and height are rounded down from their absolute values.
        /// </summary>
        /// <param name="topLeftCorner">The top left corner.</param>
        /// <param name="bottomRightCorner">The bottom right corner</param>
        /// <param name="height">The height</param>
        /// <param name="width">The width</param>
        /// <param name="analyze">Is analyze required</param>
        public void HistogramColumnRowRegionDefinedInImage(Point topLeftCorner,
                        Point bottomRightCorner, double width, double height,
                        bool analyze)
        {
            int topleftX = Convert.ToInt32(Math.Floor(topLeftCorner.X));
            int topleftY = Convert.ToInt32(Math.Floor(topLeftCorner.Y));

            int botRightX = Convert.ToInt32(Math.Floor(bottomRightCorner.X));
            int botRightY = Convert.ToInt32(Math.Floor(bottomRightCorner.Y));

            // Width comes from the caller's width, not from the corner X values, and botRightX is
            // never adjusted. The caller's height is overwritten below.
            int widthINT = Convert.ToInt32(Math.Floor(Math.Abs(width)));
            int heightINT = Convert.ToInt32(Math.Floor(Math.Abs(height)));


            // For a nonnegative odd row, the top edge moves up one row to an even row. In C# a
            // negative odd row leaves a remainder of -1, so such a row is kept as it is.
            topleftY = ((topleftY % 2) > 0) ? topleftY - 1 : topleftY;

            // Makes the row span odd: an even difference is cut by one, or raised to one when both
            // rows coincide. Rows 5 to 9 become 4 to 9 (span 5), rows 4 to 8 become 4 to 7 (span
            // 3), and rows 4 to 4 become 4 to 5 (span 1).
            botRightY = ((botRightY - topleftY) % 2 == 0)
                            ? (botRightY == topleftY)
                                ? botRightY + 1
                                : botRightY - 1
                            : botRightY;

            // Recomputed from the adjusted rows, so after the step above it is always odd and
            // never zero.
            heightINT = Math.Abs(botRightY - topleftY);

            // Because heightINT cannot be zero here, this guard turns on the width. A zero-width
            // drag still updates the region and text but leaves the control panel's corners as
            // they were.
            if ((widthINT > 0) && (heightINT > 0))
            {
                cpvm.SetHistogramCorners(topleftX, topleftY, 
                                            botRightX, botRightY);
            }

            HistogramRegion = new System.Windows.Int32Rect(topleftX, topleftY,
                                    widthINT, heightINT);
            // Corners (3.4, 5.9) and (10.2, 9.1) with width 6.8 give "Histogram: [3, 4], [10, 9]
            // dx:6, dy:5".
            HistogramText = String.Format("Histogram: [{0}, {1}], [{2}, {3}] " +
                                "dx:{4}, dy:{5}",
                                topleftX, topleftY, botRightX, botRightY,
                                widthINT, heightINT);
            // When analyze is false, the region is only recorded and displayed, and no event is
            // raised.
            if (analyze)
            {
                OnHistogramColumnRowRegionDefinedAction(new EventArgs());
            }
        }

        public event EventHandler<EventArgs>
                                HistogramColumnRowRegionDefinedAction;
        protected virtual void OnHistogramColumnRowRegionDefinedAction(
                                                        EventArgs e)
        {
            EventHandler<EventArgs> handler =
                                    HistogramColumnRowRegionDefinedAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region DefineHistogram - general - this works for both rectangles
        /// <summary>
        /// Defines the Region of interest for histogram. X and Y are rounded
        /// down, width and height are rounded down from their absolute values.
        /// The region is also passed to the display camera.
        /// </summary>
        /// <param name="topLeftCorner">The top left corner.</param>
        /// <param name="bottomRightCorner">The bottom right corner</param>
        /// <param name="height">The height</param>
        /// <param name="width">The width</param>
        /// <param name="analyze">Is analyze required</param>
        /// <param name="isClear">Is it cleared.</param>
        public void HistogramDefinedInImage(Point topLeftCorner,
                        Point bottomRightCorner, double width, double height,
                        bool analyze, bool isClear = false)
        {
            int topleftX = Convert.ToInt32(Math.Floor(topLeftCorner.X));
            int topleftY = Convert.ToInt32(Math.Floor(topLeftCorner.Y));

            int botRightX = Convert.ToInt32(Math.Floor(bottomRightCorner.X));
            int botRightY = Convert.ToInt32(Math.Floor(bottomRightCorner.Y));

            int widthINT = Convert.ToInt32(Math.Floor(Math.Abs(width)));
            int heightINT = Convert.ToInt32(Math.Floor(Math.Abs(height)));


            // Same flooring and row-parity steps as HistogramColumnRowRegionDefinedInImage, so the
            // region again starts on an even row and spans an odd number of rows.
            topleftY = ((topleftY % 2) > 0) ? topleftY - 1 : topleftY;

            botRightY = ((botRightY - topleftY) % 2 == 0)
                            ? (botRightY == topleftY)
                                ? botRightY + 1
                                : botRightY - 1
                            : botRightY;

            heightINT = Math.Abs(botRightY - topleftY);

            // A clear request still publishes the region and writes it to the display camera, but
            // it never updates the control panel's corners.
            if (!isClear && (widthINT > 0) && (heightINT > 0))
            {
                cpvm.SetHistogramCorners(topleftX, topleftY, 
                                            botRightX, botRightY);
            }

            HistogramRegion = new Int32Rect(topleftX, topleftY, widthINT,
                                            heightINT);

            // The display camera gets the same top-left point and size as HistogramRegion. This
            // happens on every call, including clears and zero widths.
            fliProCameraManager.DisplayCamera.RegionAreaWH =
                            new FliRectangleWH(new FliPoint(topleftX, topleftY),
                            new FliSize(widthINT, heightINT));

            HistogramText = string.Format("Histogram: [{0}, {1}], [{2}, {3}] " +
                                    "dx:{4}, dy:{5}",
                                    topleftX, topleftY, botRightX, botRightY,
                                    widthINT, heightINT);
            if (analyze)
            {
                // The event's isClear is true when the caller cleared or the region has no width
                // or height.
                OnHistogramDefinedAction(
                    new HistogramSettingsEventArgs((isClear) || (widthINT==0) ||
                                                    (heightINT == 0)));
            }
        }

        public event EventHandler<HistogramSettingsEventArgs> 
                                            HistogramDefinedAction;
        protected virtual void OnHistogramDefinedAction
                                            (HistogramSettingsEventArgs e)
        {
            EventHandler<HistogramSettingsEventArgs> handler = 
                                            HistogramDefinedAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Event data for HistogramDefinedAction; the parameterless constructor leaves isClear
        /// false.
        /// </summary>
        public class HistogramSettingsEventArgs : EventArgs
        {
            public HistogramSettingsEventArgs()
            { }

            public HistogramSettingsEventArgs(bool isClear)
            {
                this.isClear = isClear;
            }

            public bool isClear { get; set; }
        }

        #endregion

        #region HistogramSingleDefinedInImage

        /// <summary>
        /// Defines the Region of interest for histogram single value. 
        /// </summary>
        /// <param name="p1">The top left corner.</param>
        /// <param name="p2">The bottom right corner</param>
        public void HistogramSingleDefinedInImage(Point p1, Point p2)
        {
            // Both points are floored on their own. Unlike the region methods, no row adjustment
            // is made, and dx and dy are always printed as 1 whatever the points are.
            int topleftX = Convert.ToInt32(Math.Floor(p1.X));
            int topleftY = Convert.ToInt32(Math.Floor(p1.Y));

            int botRightX = Convert.ToInt32(Math.Floor(p2.X));
            int botRightY = Convert.ToInt32(Math.Floor(p2.Y));


            HistogramText = String.Format("Histogram: [{0}, {1}], [{2}, {3}] " +
                                "dx:{4}, dy:{5}",
                                topleftX, topleftY, botRightX, botRightY,
                                1, 1);
                            
            // As with a single click, only HistogramText changes before the event; neither the
            // control panel nor HistogramRegion is touched.
            OnHistogramSingleDefinedAction(new EventArgs());
        }

        public event EventHandler<EventArgs> HistogramSingleDefinedAction;
        protected virtual void OnHistogramSingleDefinedAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = HistogramSingleDefinedAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region IsFocusFrameActive

        /// <summary>
        /// Determines if this instance is focus frame active.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is focus frame active; 
        ///   otherwise, <c>false</c>.</returns>
        public bool IsFocusFrameActive()
        {
            // True when the active camera, not the display camera, has a single-frame count type.
            return fliProCameraManager.ActiveCamera.FrameCountType == 
                   FliFrameCount.SINGLE;
        }

        #endregion

        #region MouseMovedInImage

        /// <summary>
        /// Mouse moved in image.
        /// X and Y are rounded
        /// down, 
        /// </summary>
        /// <param name="p">The p.</param>
        /// <param name="pImage">The same point in sensor coordinates.</param>
        /// <param name="imageColor">Color of the image.</param>
        public void MouseMovedInImage(Point p, Point pImage, string imageColor)
        {
            // p and pImage are floored separately and both shown, p in parentheses and pImage in
            // brackets. For example, p (10.6, 4.2), pImage (20.9, 8.1) and imageColor "255" give
            // "(10, 4) [20, 8] Pixel=(255)".
            int x = Convert.ToInt32(Math.Floor(p.X));
            int y = Convert.ToInt32(Math.Floor(p.Y));

            ImagePixelText = String.Format("({0}, {1}) [{2}, {3}] Pixel=({4})",
                                x, y, Convert.ToInt32(Math.Floor(pImage.X)), Convert.ToInt32(Math.Floor(pImage.Y)), imageColor);
        }


        #endregion

        #region DefineProfile - Single activity

        /// <summary>
        /// Defines the single click activity in an image
        /// </summary>
        /// <param name="rowCol">The row column.</param>
        public void ProfileColumnRowDefinedInImage(Point rowCol)
        {
            int x = Convert.ToInt32(Math.Floor(rowCol.X));
            int y = Convert.ToInt32(Math.Floor(rowCol.Y));

            // Profile selections write the same HistogramText property as histogram selections, so
            // the status text shows whichever selection was made last.
            HistogramText = String.Format("Histogram: [{0}, {1}], [{2}, {3}] " +
                                "dx:{4}, dy:{5}", x, y, x, y, 1, 1);

            OnProfileColumnRowDefinedAction(new EventArgs());
        }

        public event EventHandler<EventArgs> ProfileColumnRowDefinedAction;
        protected virtual void OnProfileColumnRowDefinedAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = ProfileColumnRowDefinedAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region ProfileRegionDefinedInImage

        /// <summary>
        /// Defines the Region of interest for Profile. X and Y are rounded
        /// down, width and height are rounded down from their absolute values.
        /// The region is also passed to the display camera.
        /// </summary>
        /// <param name="topLeftCorner">The top left corner.</param>
        /// <param name="bottomRightCorner">The bottom right corner</param>
        /// <param name="height">The height</param>
        /// <param name="width">The width</param>
        /// <param name="analyze">Is analyze required</param>
        public void ProfileColumnRowRegionDefinedInImage(Point topLeftCorner,
                        Point bottomRightCorner, double width, double height,
                        bool analyze)
        {
            int topleftX = Convert.ToInt32(Math.Floor(topLeftCorner.X));
            int topleftY = Convert.ToInt32(Math.Floor(topLeftCorner.Y));

            int botRightX = Convert.ToInt32(Math.Floor(bottomRightCorner.X));
            int botRightY = Convert.ToInt32(Math.Floor(bottomRightCorner.Y));

            int widthINT = Convert.ToInt32(Math.Floor(Math.Abs(width)));
            int heightINT = Convert.ToInt32(Math.Floor(Math.Abs(height)));


            // Same row-parity adjustment as the histogram region methods, so a profile region also
            // starts on an even row and spans an odd number of rows.
            topleftY = ((topleftY % 2) > 0) ? topleftY - 1 : topleftY;

            botRightY = ((botRightY - topleftY) % 2 == 0)
                            ? (botRightY == topleftY)
                                ? botRightY + 1
                                : botRightY - 1
                            : botRightY;

            heightINT = Math.Abs(botRightY - topleftY);

            if ((widthINT > 0) && (heightINT > 0))
            {
                // Profile corners go to the same SetHistogramCorners call that histogram corners
                // use.
                cpvm.SetHistogramCorners(topleftX, topleftY,
                                            botRightX, botRightY);
            }

            HistogramRegion = new System.Windows.Int32Rect(topleftX, topleftY,
                                    widthINT, heightINT);

            // As in HistogramDefinedInImage, the display camera gets the region on every call,
            // even a zero-width one.
            fliProCameraManager.DisplayCamera.RegionAreaWH =
                            new FliRectangleWH(new FliPoint(topleftX, topleftY),
                            new FliSize(widthINT, heightINT));

            HistogramText = String.Format("Histogram: [{0}, {1}], [{2}, {3}] " +
                                "dx:{4}, dy:{5}",
                                topleftX, topleftY, botRightX, botRightY,
                                widthINT, heightINT);
            if (analyze)
            {
                OnProfileColumnRowRegionDefinedAction(new EventArgs());
            }
        }

        public event EventHandler<EventArgs>
                                ProfileColumnRowRegionDefinedAction;
        protected virtual void OnProfileColumnRowRegionDefinedAction(
                                                        EventArgs e)
        {
            EventHandler<EventArgs> handler =
                                    ProfileColumnRowRegionDefinedAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region ProfileSingleDefinedInImage

        /// <summary>
        /// Defines the Region of interest for profile single value. 
        /// </summary>
        /// <param name="p1">The top left corner.</param>
        /// <param name="p2">The bottom right corner</param>
        public void ProfileSingleDefinedInImage(Point p1, Point p2)
        {
            // Same formatting as HistogramSingleDefinedInImage; only the raised event differs.
            int topleftX = Convert.ToInt32(Math.Floor(p1.X));
            int topleftY = Convert.ToInt32(Math.Floor(p1.Y));

            int botRightX = Convert.ToInt32(Math.Floor(p2.X));
            int botRightY = Convert.ToInt32(Math.Floor(p2.Y));


            HistogramText = String.Format("Histogram: [{0}, {1}], [{2}, {3}] " +
                                "dx:{4}, dy:{5}",
                                topleftX, topleftY, botRightX, botRightY,
                                1, 1);

            OnProfileSingleDefinedAction(new EventArgs());
        }

        public event EventHandler<EventArgs> ProfileSingleDefinedAction;
        protected virtual void OnProfileSingleDefinedAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = ProfileSingleDefinedAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }


        #endregion

        /// <summary>
        /// Subscribed to the control panel's PropertyChanged and reacts only to WindowsRBValue. It
        /// asks the view to refresh both layouts, because WindowOneDisplayProp and
        /// WindowThreeDisplayProp both depend on that value and raise no notification themselves.
        /// </summary>
        private void WindowPanelChangeHandler(
                        object sender, PropertyChangedEventArgs e)
        {
            if ((e.PropertyName == "WindowsRBValue")
                        && (refreshWindowPanelProc != null))
            {
                refreshWindowPanelProc("WindowWithOnePanel");
                refreshWindowPanelProc("WindowWithThreePanel");
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Leaves the control panel and the refresh callback unset; SetControlPanelDataContext and
        /// SetRefreshWindowPanel have to be called afterwards.
        /// </summary>
        public MainWindowViewModel()
        { }

        #endregion

        #region public methods

        /// <summary>
        /// Sets the CPVM
        /// </summary>
        /// <param name="cp">The control panel.</param>
        public void SetControlPanelDataContext(ControlPanelViewModel cp)
        {
            // A null argument throws on the subscription below. Each call adds one more handler
            // and leaves any panel set earlier still subscribed, so setting the same panel twice
            // makes WindowPanelChangeHandler run twice per change.
            cpvm = cp;
            cpvm.PropertyChanged += new PropertyChangedEventHandler(
                                                WindowPanelChangeHandler);
        }

        /// <summary>
        /// Sets the RefreshWindowPanel
        /// </summary>
        /// <param name="proc">The proc.</param>
        public void SetRefreshWindowPanel(RefreshWindowPanel proc)
        {
            // Can be set before or after the control panel; a null proc turns the panel refresh
            // off.
            refreshWindowPanelProc = proc;
        }

        #endregion
    }
}
