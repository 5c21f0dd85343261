/*
 * Lays out a main image panel beside stacked grid rows of histogram and profile panels, and sends
 * analysis requests from the main image's view model to the histogram view models.
 * SetImagePanelViewModel, SetHistogramPanelViewModel and SetAnalysisHistogramPanelViewModel must
 * run before the analysis, swap and layout methods, because those read mainVM, topVM, bottomVM,
 * hpvm, hpvmSingle and hpvmDouble with no null checks. SetImageAnalysisValue resizes rows,
 * splitters and panels for the chosen mode, then waits on a worker thread and re-clamps the panel
 * heights on the UI thread. Row height changes and panel size changes feed the same height clamp.
 * Swapping exchanges image settings between the main view model and a side one, then reloads every
 * histogram view model's frame and region.
 */
using CyroTec;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace FenvoZo.View
{
    public partial class WindowOnePanel : CalteBex.Mvvm.ObservableUserControl
    {
        /// <summary>
        /// After SetImagePanelViewModel this holds the low image's view model, but the swap
        /// handlers exchange its settings with mainVM, so it can later describe another image.
        /// </summary>
        private ViewModel.ImagePanelViewModel topVM
        {
            get; set;
        }
        /// <summary>
        /// After SetImagePanelViewModel this holds the high image's view model;
        /// SwitchBottomAndMainImageButton_Click exchanges its settings with mainVM.
        /// </summary>
        private ViewModel.ImagePanelViewModel bottomVM
        {
            get; set;
        }
        /// <summary>
        /// View model bound to ImagePanel_1. Every analysis method reads its coordinates, image
        /// size and zoom from here.
        /// </summary>
        private ViewModel.ImagePanelViewModel mainVM
        {
            get; set;
        }
        /// <summary>
        /// Set by SetHistogramPanelViewModel and bound to all three histogram panels; the swap
        /// handlers update its image type and region too.
        /// </summary>
        private HistogramPanelViewModel hpvm
        {
            get; set;
        }
        /// <summary>
        /// Receives the column, column-average and single-line results in the methods below.
        /// </summary>
        private HistogramPanelViewModel hpvmDouble
        {
            get; set;
        }
        /// <summary>
        /// Receives the row and row-average results in the methods below.
        /// </summary>
        private HistogramPanelViewModel hpvmSingle
        {
            get; set;
        }
        private DrataNo.FliProCameraManager fliProCameraManager = DrataNo.FliProCameraManager.Instance;

        /// <summary>
        /// This is the constructor for the user control.
        /// </summary>
        public WindowOnePanel()
        {
            // InitializeComponent must run first, because gridHistograms and its RowDefinitions
            // exist only after the XAML is loaded.
            InitializeComponent();
            DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(RowDefinition.HeightProperty, typeof(ItemsControl));
            // Watches the Height of rows 0, 2 and 4 so that any change to one of them re-clamps
            // all three histogram panels through HeightChanged.
            dpd.AddValueChanged(gridHistograms.RowDefinitions[0], HeightChanged);
            dpd.AddValueChanged(gridHistograms.RowDefinitions[2], HeightChanged);
            dpd.AddValueChanged(gridHistograms.RowDefinitions[4], HeightChanged);
        }

        // sets the view model for the Row and column histogram or profile graphs
        /// <summary>
        /// Sets the view model for the Row and column histogram panels.
        /// </summary>
        /// <param name="vmSingle">Column histogram panel's view model.</param>
        /// <param name="vmDouble">Row histogram panel's view model.</param>
        public void SetAnalysisHistogramPanelViewModel(HistogramPanelViewModel vmSingle, HistogramPanelViewModel vmDouble)
        {
            // Rebinds only the single and double panels; if SetHistogramPanelViewModel runs after
            // this, it replaces these two DataContexts with its own view model.
            hpvmDouble = vmDouble;
            hpvmSingle = vmSingle;
            pnlDoubleHistogram.SetDataContext(vmDouble);
            pnlSingleHistogram.SetDataContext(vmSingle);
        }

        /// <summary>
        /// Builds two bands 2 pixels thick from the main image's chosen row and column: with column
        /// X = 100 and image height 480, rectVertical is (100, 0, 2, 480); the row band spans the
        /// full width the same way.
        /// </summary>
        public void SetHistogramColumnRow()
        {
            // set the size of the rectangles
            Int32Rect rectVertical = new Int32Rect(mainVM.ColumnHistogramAbsoluteXValue, 0, 2, mainVM.GetImageHeight());
            Int32Rect rectHorizontal = new Int32Rect(0, mainVM.RowHistogramAbsoluteYValue, mainVM.GetImageWidth(), 2);

            // set the titles
            hpvmSingle.IsActive = true;
            hpvmDouble.IsActive = true;
            hpvmSingle.TitleText = "Row Histogram (" + mainVM.RowHistogramAbsoluteYValue.ToString() + ")";
            hpvmDouble.TitleText = "Column Histogram (" + mainVM.ColumnHistogramAbsoluteXValue.ToString() + ")";

            // set the analysis region
            hpvmSingle.SetHistogramRegion(rectHorizontal);
            hpvmDouble.SetHistogramRegion(rectVertical);
        }

        /// <summary>
        /// Titles give inclusive ranges: Y = 10 and Height = 20 give "10 - 29". Row averages go to
        /// hpvmSingle and column averages to hpvmDouble over the same rectangle.
        /// </summary>
        public void SetHistogramColumnRowRegion(Int32Rect areaRect)
        {
            hpvmSingle.IsActive = true;
            hpvmDouble.IsActive = true;
            hpvmSingle.TitleText = "Region Row Average Histogram (" + areaRect.Y.ToString() + " - " + (areaRect.Y + areaRect.Height - 1).ToString() + ")";
            hpvmDouble.TitleText = "Region Column Average Histogram (" + areaRect.X.ToString() + " - " + (areaRect.X + areaRect.Width - 1).ToString() + ")";
            hpvmSingle.SetHistogramRegionRowAverage(areaRect);
            hpvmDouble.SetHistogramRegionColAverage(areaRect);
        }

        // sets the view model for the single and dounble histogram panels and the controls in them
        /// <summary>
        /// Sets the view model for the single and dounble histogram panels and the controls in them.
        /// </summary>
        /// <param name="vm">View model of the histogram panel. Contains all the bindable mvvm contols for the histogram panels.</param>
        public void SetHistogramPanelViewModel(HistogramPanelViewModel vm)
        {
            // Binds one view model to all three panels, replacing any DataContext set earlier by
            // SetAnalysisHistogramPanelViewModel on the single and double panels.
            hpvm = vm;
            pnlSingleHistogram.SetDataContext(vm);
            pnlDoubleHistogram.SetDataContext(vm);
            pnlBottomHistogram.SetDataContext(vm);
        }

        /// <summary>
        /// Reads the two segment end points (X1, Y1) and (X2, Y2) from mainVM and sends the result
        /// only to hpvmDouble; the row panel is not touched.
        /// </summary>
        public void SetHistogramSingle()
        {
            hpvmDouble.TitleText = "Single Line Profile" + " (" + "[" + mainVM.SingleHistogramAbsoluteValueX1.ToString() + ", " + mainVM.SingleHistogramAbsoluteValueY1.ToString() + "], [" + mainVM.SingleHistogramAbsoluteValueX2.ToString() + ", " + mainVM.SingleHistogramAbsoluteValueY2.ToString() + "])";
            hpvmDouble.SetHistogramSingleLine(mainVM.SingleHistogramAbsoluteValueX1, mainVM.SingleHistogramAbsoluteValueY1, mainVM.SingleHistogramAbsoluteValueX2, mainVM.SingleHistogramAbsoluteValueY2);
        }

        public void SetImageAnalysisValue(ControlPanelViewModel.ImageAnalysisEnum ImageAnalysisValue)
        {
            // Each case sets the panels, splitters, row heights and overlay visibility for its
            // mode. Three visible rows at 0.33 star share the space equally; single-line modes
            // drop the top row and split the rest 0.5 and 0.5. A value matching no case changes
            // nothing here, but still starts the resize thread below.
            switch (ImageAnalysisValue)
            {
                // Hides both upper panels and their splitters. BottomRowDefinition keeps whatever
                // height the previous mode gave it.
                case ControlPanelViewModel.ImageAnalysisEnum.NoAnalysis:
                    pnlSingleHistogram.Visibility = System.Windows.Visibility.Collapsed;
                    // MinHeight is reset to 0 together with Height 0, because in WPF MinHeight
                    // wins over Height, and a leftover 180 would keep the hidden rows open.
                    MiddleRowDefinition.MinHeight = 0;
                    TopRowDefinition.MinHeight = 0;
                    TopRowDefinition.Height = new GridLength(0);
                    splitTopSplitter.Visibility = System.Windows.Visibility.Collapsed;
                    pnlDoubleHistogram.Visibility = System.Windows.Visibility.Collapsed;
                    MiddleRowDefinition.Height = new GridLength(0);
                    splitMiddleSplitter.Visibility = System.Windows.Visibility.Collapsed;
                    mainVM.LineHistogramVisibility = System.Windows.Visibility.Collapsed;
                    mainVM.SingleLineHistogramVisibility = System.Windows.Visibility.Collapsed;
                    break;
                // Row/column profile mode: shows the line overlays, has mainVM place its
                // row/column lines, then clears the region rectangle on all three image view
                // models.
                case ControlPanelViewModel.ImageAnalysisEnum.RowColumnProfile:
                    hpvmSingle.TitleText = "Row Profile";
                    pnlSingleHistogram.Visibility = System.Windows.Visibility.Visible;
                    TopRowDefinition.MinHeight = 180d;
                    TopRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    splitTopSplitter.Visibility = System.Windows.Visibility.Visible;

                    hpvmDouble.TitleText = "Column Profile";
                    pnlDoubleHistogram.Visibility = System.Windows.Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180d;
                    MiddleRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = System.Windows.Visibility.Visible;

                    BottomRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    mainVM.LineHistogramVisibility = System.Windows.Visibility.Visible;
                    mainVM.SingleLineHistogramVisibility = System.Windows.Visibility.Collapsed;

                    mainVM.SetHistogramColumnRow();
                    topVM.ClearHistogramRectangle();
                    bottomVM.ClearHistogramRectangle();
                    mainVM.ClearHistogramRectangle();
                    break;
                // Region modes keep the rectangle: ShowHistogramRectangle is called instead of the
                // clears, and both line overlays are hidden.
                case ControlPanelViewModel.ImageAnalysisEnum.RowColumnProfileRegion:
                    hpvmSingle.TitleText = "Region Row Average Profile";
                    pnlSingleHistogram.Visibility = System.Windows.Visibility.Visible;
                    TopRowDefinition.MinHeight = 180d;
                    TopRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    splitTopSplitter.Visibility = System.Windows.Visibility.Visible;

                    hpvmDouble.TitleText = "Region Column Average Profile";
                    pnlDoubleHistogram.Visibility = System.Windows.Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180d;
                    MiddleRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = System.Windows.Visibility.Visible;

                    BottomRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    mainVM.LineHistogramVisibility = System.Windows.Visibility.Collapsed;
                    mainVM.SingleLineHistogramVisibility = System.Windows.Visibility.Collapsed;

                    mainVM.ShowHistogramRectangle();
                    break;
                // Single-line modes hide the row panel and show only the double panel, with the
                // single-line overlay on the main image.
                case ControlPanelViewModel.ImageAnalysisEnum.SingleLineProfile:
                    pnlSingleHistogram.Visibility = System.Windows.Visibility.Collapsed;
                    TopRowDefinition.MinHeight = 0;
                    TopRowDefinition.Height = new GridLength(0);
                    splitTopSplitter.Visibility = System.Windows.Visibility.Collapsed;

                    hpvmDouble.TitleText = "Single Line Profile";
                    pnlDoubleHistogram.Visibility = System.Windows.Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180d;
                    MiddleRowDefinition.Height = new GridLength(0.5d, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = System.Windows.Visibility.Visible;

                    BottomRowDefinition.Height = new GridLength(0.5d, GridUnitType.Star);
                    mainVM.LineHistogramVisibility = System.Windows.Visibility.Collapsed;
                    mainVM.SingleLineHistogramVisibility = System.Windows.Visibility.Visible;

                    mainVM.SetHistogramSingle();
                    topVM.ClearHistogramRectangle();
                    bottomVM.ClearHistogramRectangle();
                    mainVM.ClearHistogramRectangle();
                    break;
                // Same layout and calls as RowColumnProfile, with histogram titles instead of
                // profile titles.
                case ControlPanelViewModel.ImageAnalysisEnum.RowColumnHistogram:
                    hpvmSingle.TitleText = "Row Histogram";
                    pnlSingleHistogram.Visibility = System.Windows.Visibility.Visible;
                    TopRowDefinition.MinHeight = 180d;
                    TopRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    splitTopSplitter.Visibility = System.Windows.Visibility.Visible;

                    hpvmDouble.TitleText = "Column Histogram";
                    pnlDoubleHistogram.Visibility = System.Windows.Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180d;
                    MiddleRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = System.Windows.Visibility.Visible;

                    BottomRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    mainVM.LineHistogramVisibility = System.Windows.Visibility.Visible;
                    mainVM.SingleLineHistogramVisibility = System.Windows.Visibility.Collapsed;

                    mainVM.SetHistogramColumnRow();
                    topVM.ClearHistogramRectangle();
                    bottomVM.ClearHistogramRectangle();
                    mainVM.ClearHistogramRectangle();
                    break;
                // Same layout and calls as RowColumnProfileRegion, with histogram titles.
                case ControlPanelViewModel.ImageAnalysisEnum.RowColumnHistogramRegion:
                    hpvmSingle.TitleText = "Region Row Average Histogram";
                    pnlSingleHistogram.Visibility = System.Windows.Visibility.Visible;
                    TopRowDefinition.MinHeight = 180d;
                    TopRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    splitTopSplitter.Visibility = System.Windows.Visibility.Visible;

                    hpvmDouble.TitleText = "Region Column Average Histogram";
                    pnlDoubleHistogram.Visibility = System.Windows.Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180d;
                    MiddleRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = System.Windows.Visibility.Visible;

                    BottomRowDefinition.Height = new GridLength(0.33d, GridUnitType.Star);
                    mainVM.LineHistogramVisibility = System.Windows.Visibility.Collapsed;
                    mainVM.SingleLineHistogramVisibility = System.Windows.Visibility.Collapsed;

                    mainVM.ShowHistogramRectangle();
                    break;
                // Same layout and calls as SingleLineProfile, with a histogram title.
                case ControlPanelViewModel.ImageAnalysisEnum.SingleLineHistogram:
                    pnlSingleHistogram.Visibility = System.Windows.Visibility.Collapsed;
                    TopRowDefinition.MinHeight = 0;
                    TopRowDefinition.Height = new GridLength(0);
                    splitTopSplitter.Visibility = System.Windows.Visibility.Collapsed;

                    hpvmDouble.TitleText = "Single Line Histogram";
                    pnlDoubleHistogram.Visibility = System.Windows.Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180d;
                    MiddleRowDefinition.Height = new GridLength(0.5d, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = System.Windows.Visibility.Visible;

                    BottomRowDefinition.Height = new GridLength(0.5d, GridUnitType.Star);
                    mainVM.LineHistogramVisibility = System.Windows.Visibility.Collapsed;
                    mainVM.SingleLineHistogramVisibility = System.Windows.Visibility.Visible;

                    mainVM.SetHistogramSingle();
                    topVM.ClearHistogramRectangle();
                    bottomVM.ClearHistogramRectangle();
                    mainVM.ClearHistogramRectangle();
                    break;
            }
            // Row ActualHeight values are updated only after a layout pass, so the height clamp
            // runs later, from AdjustDisplaySizes on a new thread each call.
            Thread thready = new Thread(AdjustDisplaySizes);
            thready.Start();
        }

        // sets the view model and the controls in it
        /// <summary>
        /// Sets the view model for the top , middle and bottom image panel and all the controls in them.
        /// </summary>
        /// <param name="vmLow">View model of the first image panel. Low image.</param>
        /// <param name="vmHigh">View model of the middle image panel. High image.</param>
        /// <param name="vmMerged">View model of the bottom image panel. Merged image.</param>
        public void SetImagePanelViewModel(ViewModel.ImagePanelViewModel vmLow, ViewModel.ImagePanelViewModel vmHigh, ViewModel.ImagePanelViewModel vmMerged)
        {
            // vmLow becomes the top, vmHigh the bottom and vmMerged the main view model.
            topVM = vmLow;
            bottomVM = vmHigh;
            mainVM = vmMerged;

            // Only the merged view model is attached to ImagePanel_1. It is given the image,
            // border, map image, map border, map rectangle and histogram rectangle elements it
            // will work with.
            ImagePanel_1.SetImagePanelViewModel(vmMerged);
            vmMerged.RegisterImage(ImagePanel_1.image, ImagePanel_1.border, mapPanel.mapImage, mapPanel.mapBorder, mapPanel.mapRect, ImagePanel_1.histoRect);
        }

        /// <summary>
        /// The histogram view models take the new type first. If mainVM already shows it, nothing
        /// is swapped; if topVM has it, top and main are swapped; any other case swaps bottom and
        /// main without checking bottomVM's type. Passing null to the handlers works because they
        /// ignore sender and e.
        /// </summary>
        public void SetMainImage(DrataNo.FliFrame.FliImageType newImageType )
        {
            hpvmSingle.ImageType = newImageType;
            hpvmDouble.ImageType = newImageType;

            if (mainVM.ImageType != newImageType)
            {
                if (topVM.ImageType == newImageType)
                    SwitchTopAndMainImageButton_Click(null, null);
                else
                    SwitchBottomAndMainImageButton_Click(null, null);
            }
        }

        /// <summary>
        /// Like SetHistogramColumnRow, but the bands are 1 pixel thick, and the image width or
        /// height is passed as the profile length.
        /// </summary>
        public void SetProfileColumnRow()
        {
            // set the size of the rectangles
            Int32Rect rectVertical = new Int32Rect(mainVM.ColumnHistogramAbsoluteXValue, 0, 1, mainVM.GetImageHeight());
            Int32Rect rectHorizontal = new Int32Rect(0, mainVM.RowHistogramAbsoluteYValue, mainVM.GetImageWidth(), 1);

            // set the titles
            hpvmSingle.IsActive = true;
            hpvmDouble.IsActive = true;
            hpvmSingle.TitleText = "Row Profile (" + mainVM.RowHistogramAbsoluteYValue.ToString() + ")";
            hpvmDouble.TitleText = "Column Profile (" + mainVM.ColumnHistogramAbsoluteXValue.ToString() + ")";

            // set the analysis region
            hpvmSingle.SetProfileRegion(rectHorizontal, mainVM.GetImageWidth());
            hpvmDouble.SetProfileRegion(rectVertical, mainVM.GetImageHeight());
        }

        /// <summary>
        /// With ScaleData true the regions get mainVM's zoom factor, otherwise a factor of 1;
        /// titles show inclusive ranges as in SetHistogramColumnRowRegion.
        /// </summary>
        public void SetProfileColumnRowRegion(Int32Rect areaRect, bool ScaleData)
        {
            hpvmSingle.IsActive = true;
            hpvmDouble.IsActive = true;
            hpvmSingle.TitleText = "Region Row Average Profile (" + areaRect.Y.ToString() + " - " + (areaRect.Y + areaRect.Height - 1).ToString() + ")";
            hpvmDouble.TitleText = "Region Column Average Profile (" + areaRect.X.ToString() + " - " + (areaRect.X + areaRect.Width - 1).ToString() + ")";
            hpvmSingle.SetProfileRegionRowAverage(areaRect, mainVM.GetImageWidth(), ScaleData ? mainVM.GetZoomFactor() : 1 );
            hpvmDouble.SetProfileRegionColAverage(areaRect, mainVM.GetImageHeight(), ScaleData ? mainVM.GetZoomFactor() : 1);
        }

        /// <summary>
        /// Same end points and title as SetHistogramSingle, but SetProfileSingleLine is called on
        /// hpvmDouble instead.
        /// </summary>
        public void SetProfileSingle()
        {
            hpvmDouble.TitleText = "Single Line Profile" + " (" + "[" + mainVM.SingleHistogramAbsoluteValueX1.ToString() + ", " + mainVM.SingleHistogramAbsoluteValueY1.ToString() + "], [" + mainVM.SingleHistogramAbsoluteValueX2.ToString() + ", " + mainVM.SingleHistogramAbsoluteValueY2.ToString() + "])";
            hpvmDouble.SetProfileSingleLine(mainVM.SingleHistogramAbsoluteValueX1, mainVM.SingleHistogramAbsoluteValueY1, mainVM.SingleHistogramAbsoluteValueX2, mainVM.SingleHistogramAbsoluteValueY2);
        }

        /// <summary>
        /// All three panels are re-clamped, not only the one whose row changed, because resizing
        /// one star row changes the space left for the others.
        /// </summary>
        private void HeightChanged(object sender, EventArgs e)
        {
            pnlHistogram_SizeChanged(pnlSingleHistogram, null);
            pnlHistogram_SizeChanged(pnlDoubleHistogram, null);
            pnlHistogram_SizeChanged(pnlBottomHistogram, null);
        }

        /// <summary>
        /// Sets the Constraints for the height of the histogram.
        /// Used as a onchanged event. Should set the height to the maximum of 180 pixels or at most 3/5 the width of the Panel. Depeding on the available space.
        /// </summary>
        /// <param name="sender">The histogram panel. This is used to modify its size.</param>
        /// <param name="e">Contains the new size. We do not need this.</param>
        private void pnlHistogram_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // sender must be a HistogramPanel whose Parent is a Grid, or the casts throw; e is
            // never read, so callers pass null.
            HistogramPanel histogramPanel = (HistogramPanel)sender;
            int currentRow = Grid.GetRow(histogramPanel);
            // Clamp: height = max(180, min(row height, 0.6 × grid width)). Row 300, width 400
            // gives min(300, 240) = 240; row 100 gives 180. A collapsed row of height 0 is
            // skipped, so hidden panels keep their last height.
            Grid gridParent = (Grid)histogramPanel.Parent;
            // get the height of the grids row that the histogram is in to set its size.
            var rowHeight = gridParent.RowDefinitions[currentRow].ActualHeight;
            // set the height if it is the actual value.
            if (rowHeight > 0)
                histogramPanel.Height = Math.Max(180d, Math.Min(rowHeight, gridParent.ActualWidth * 0.6));
        }

        // switches image settings for the top and main image
        private void SwitchTopAndMainImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Both settings are read before either is written, so neither is lost during the
            // exchange. Main then gets the old top settings and raises its change before the
            // histograms reload.
            ViewModel.ImagePanelViewModel.ImageSettings low = topVM.GetImageSettings(), merge = mainVM.GetImageSettings();
            mainVM.SetImageSettings(low);
            topVM.SetImageSettings(merge);
            mainVM.SendMainImageChange();

            // Each of the three histogram view models takes the new main image type, reloads its
            // frame and recomputes its region, in that order, so the region is built on the new
            // frame.
            hpvm.ImageType = mainVM.ImageType;
            hpvm.SetImageFrame();
            hpvm.SetHistogramRegion();

            hpvmSingle.ImageType = mainVM.ImageType;
            hpvmSingle.SetImageFrame();
            hpvmSingle.SetHistogramRegion();
            hpvmDouble.ImageType = mainVM.ImageType;
            hpvmDouble.SetImageFrame();
            hpvmDouble.SetHistogramRegion();
        }

        // switches image settings for the bottom and main image
        private void SwitchBottomAndMainImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Same exchange as the top swap, using bottomVM: both settings are read before either
            // is written.
            ViewModel.ImagePanelViewModel.ImageSettings high = bottomVM.GetImageSettings(), merge = mainVM.GetImageSettings();
            mainVM.SetImageSettings(high);
            bottomVM.SetImageSettings(merge);
            mainVM.SendMainImageChange();

            // Same reload order as the top swap: type, then frame, then region, for hpvm,
            // hpvmSingle and hpvmDouble.
            hpvm.ImageType = mainVM.ImageType;
            hpvm.SetImageFrame();
            hpvm.SetHistogramRegion();

            hpvmSingle.ImageType = mainVM.ImageType;
            hpvmSingle.SetImageFrame();
            hpvmSingle.SetHistogramRegion();
            hpvmDouble.ImageType = mainVM.ImageType;
            hpvmDouble.SetImageFrame();
            hpvmDouble.SetHistogramRegion();
        }

        private void AdjustDisplaySizes()
        {
            // Runs on the worker thread; the 200 ms pause gives the layout time to apply the new
            // row heights before they are read.
            Thread.Sleep(200);
            // The panels belong to the UI thread, so the clamp is marshalled there; Invoke blocks
            // the worker until the clamp finishes.
            Dispatcher.Invoke(() =>
            {
                pnlHistogram_SizeChanged(pnlSingleHistogram, null);
                pnlHistogram_SizeChanged(pnlDoubleHistogram, null);
                pnlHistogram_SizeChanged(pnlBottomHistogram, null);
            });
        }
        /// <summary>
        /// Keeps the column grid at least 180 pixels tall and gives the double panel the same
        /// height: a new height of 150 becomes 180, and 250 stays 250.
        /// </summary>
        private void gridDoubleHistogram_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Grid g = (Grid)sender;
            g.Height = Math.Max(180, e.NewSize.Height);
            pnlDoubleHistogram.Height = g.Height;
        }

        /// <summary>
        /// Same rule for the row grid and the single panel: at least 180 pixels, with the panel
        /// matching the grid.
        /// </summary>
        private void gridSingleHistogram_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Grid g = (Grid)sender;
            g.Height = Math.Max(180, e.NewSize.Height);
            pnlSingleHistogram.Height = g.Height;
        }
    }
}
