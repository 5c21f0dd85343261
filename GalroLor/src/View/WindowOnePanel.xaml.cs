/*
 * Code-behind for a WPF user control that shows one main image panel, a map panel and a grid of up
 * to three histogram or profile panels, and lays these out according to the selected
 * image-analysis mode. Callers first inject view models through SetImagePanelViewModel,
 * SetHistogramPanelViewModel and SetAnalysisHistogramPanelViewModel, because the other public
 * methods dereference those fields and they are null until set. The image view model supplies
 * coordinates, and the camera manager singleton supplies the current frame, its dummy-pixel counts
 * and the image data. SetImageAnalysisValue rearranges grid rows and then starts a short-lived
 * thread that waits and resizes the panels through the Dispatcher. Switching the main image
 * exchanges image settings between view models and refreshes every histogram view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalroLor.View
{
    using DrataNo;
    using CalteBex.Mvvm;
    using GalroLor.ViewModel;
    using ZalneNia;

    /// <summary>
    /// WindowOnePanel.xaml の相互作用ロジック
    /// </summary>
    public partial class WindowOnePanel : ObservableUserControl
    {
        /// <summary>
        /// View model of the top image panel; its image settings are exchanged with mainVM by
        /// SwitchTopAndMainImageButton_Click.
        /// </summary>
        private ImagePanelViewModel topVM
        {
            get; set;
        }
        /// <summary>
        /// View model of the bottom image panel; its image settings are exchanged with mainVM by
        /// SwitchBottomAndMainImageButton_Click.
        /// </summary>
        private ImagePanelViewModel bottomVM
        {
            get; set;
        }
        /// <summary>
        /// View model bound to ImagePanel_1; its row, column and single-line coordinates and image
        /// size drive every histogram and profile region built here.
        /// </summary>
        private ImagePanelViewModel mainVM
        {
            get; set;
        }
        /// <summary>
        /// Histogram view model passed to SetHistogramPanelViewModel, whose value indicator is the
        /// bottom panel's; it is refreshed on every image swap.
        /// </summary>
        private HistogramPanelViewModel hpvm
        {
            get; set;
        }
        /// <summary>
        /// View model of pnlDoubleHistogram, which carries column, region-column or single-line
        /// data depending on the mode.
        /// </summary>
        private HistogramPanelViewModel hpvmDouble
        {
            get; set;
        }
        /// <summary>
        /// View model of pnlSingleHistogram, which carries row or region-row data; it is unused in
        /// the single-line modes, where its panel is collapsed.
        /// </summary>
        private HistogramPanelViewModel hpvmSingle
        {
            get; set;
        }
        /// <summary>
        /// Shared camera manager, used as the source of the displayed camera's current frame,
        /// dummy-pixel counts and image data.
        /// </summary>
        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WindowOnePanel()
        {
            // InitializeComponent must run before anything else here, since it creates
            // gridHistograms and the other named elements.
            InitializeComponent();

            //  行の高さが変わったら、グラフの大きさを調節
            System.ComponentModel.DependencyPropertyDescriptor descriptor =
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                RowDefinition.HeightProperty, typeof(System.Windows.Controls.ItemsControl));
            // RowDefinition raises no event of its own when its Height changes, so a value-changed
            // callback is hooked through the property descriptor; only rows 0, 2 and 4 are
            // watched, so GridSplitter drags that resize them call HeightChanged.
            descriptor.AddValueChanged(gridHistograms.RowDefinitions[0], HeightChanged);
            descriptor.AddValueChanged(gridHistograms.RowDefinitions[2], HeightChanged);
            descriptor.AddValueChanged(gridHistograms.RowDefinitions[4], HeightChanged);
        }

        /// <summary>
        /// 解析用ヒストグラムの HistogramPanelViewModel を設定します。
        /// </summary>
        /// <param name="vmSingle"></param>
        /// <param name="vmDouble"></param>
        public void SetAnalysisHistogramPanelViewModel(HistogramPanelViewModel vmSingle, HistogramPanelViewModel vmDouble)
        {
            // The fields are stored so the Set* methods can reach these view models later; both
            // this method and SetHistogramPanelViewModel set the data context of the single and
            // double panels, so whichever is called last decides what those panels show.
            hpvmDouble = vmDouble;
            hpvmSingle = vmSingle;
            pnlDoubleHistogram.SetDataContext(vmDouble);
            pnlSingleHistogram.SetDataContext(vmSingle);
            hpvmDouble.SetEllipse(pnlDoubleHistogram.ValueIndicator);
            hpvmSingle.SetEllipse(pnlSingleHistogram.ValueIndicator);
        }
        public void SetHistogramColumnRow()
        {
            // Two-pixel-wide strip covering the full image height; for example, X=100 on a
            // 480-pixel-high image gives (100, 0, 2, 480), and the row strip is the full width by
            // two pixels starting at the row Y.
            Int32Rect area = new Int32Rect(mainVM.ColumnHistogramAbsoluteXValue, 0, 2, mainVM.GetImageHeight());
            Int32Rect row = new Int32Rect(0, mainVM.RowHistogramAbsoluteYValue, mainVM.GetImageWidth(), 2);

            hpvmSingle.IsActive = true;
            hpvmDouble.IsActive = true;
            // The frame is fetched only for its PreDummyRows metadata, which is passed along with
            // the camera's PreDummyPixelNum so the regions can be located within the
            // image-and-dummy data.
            var frame = fliProCameraManager.DisplayCamera.GetCurrentFrame(true);

            hpvmSingle.TitleText = "Row Histogram (" + mainVM.RowHistogramAbsoluteYValue.ToString() + ")";
            hpvmDouble.TitleText = "Column Histogram (" + mainVM.ColumnHistogramAbsoluteXValue.ToString() + ")";
            // The row strip goes to the single panel and the column strip to the double panel.
            hpvmSingle.SetHistogramRegion(row, fliProCameraManager.DisplayCamera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
            hpvmDouble.SetHistogramRegion(area, fliProCameraManager.DisplayCamera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
        }
        public void SetHistogramColumnRowRegion(Int32Rect areaRect)
        {
            hpvmSingle.IsActive = true;
            hpvmDouble.IsActive = true;

            // Titles show inclusive ranges: Y=10 with Height=5 reads "10 - 14", hence the minus
            // one.
            hpvmSingle.TitleText = "Region Row Average Histogram (" + areaRect.Y.ToString() + " - " + (areaRect.Y + areaRect.Height - 1).ToString() + ")";
            hpvmDouble.TitleText = "Region Column Average Histogram (" + areaRect.X.ToString() + " - " + (areaRect.X + areaRect.Width - 1).ToString() + ")";
            hpvmSingle.SetHistogramRegionRowAverage(areaRect);
            hpvmDouble.SetHistogramRegionColAverage(areaRect);
        }

        /// <summary>
        /// Gives one view model to all three panels, but only the bottom panel's value indicator is
        /// attached to it.
        /// </summary>
        public void SetHistogramPanelViewModel(HistogramPanelViewModel vm)
        {
            hpvm = vm;
            pnlSingleHistogram.SetDataContext(vm);
            pnlDoubleHistogram.SetDataContext(vm);
            pnlBottomHistogram.SetDataContext(vm);
            vm.SetEllipse(pnlBottomHistogram.ValueIndicator);
        }

        /// <summary>
        /// Plots the line between (X1,Y1) and (X2,Y2) taken from mainVM, on the double panel only.
        /// </summary>
        public void SetHistogramSingle()
        {
            var frame = fliProCameraManager.DisplayCamera.GetCurrentFrame(true);
            hpvmDouble.TitleText = "Single Line Profile (" + "[" + mainVM.SingleHistogramAbsoluteValueX1.ToString() + ", " + mainVM.SingleHistogramAbsoluteValueY1.ToString() + "], [" + mainVM.SingleHistogramAbsoluteValueX2.ToString() + ", " + mainVM.SingleHistogramAbsoluteValueY2.ToString() + "])";
            hpvmDouble.SetHistogramSingleLine(mainVM.SingleHistogramAbsoluteValueX1, mainVM.SingleHistogramAbsoluteValueY1, mainVM.SingleHistogramAbsoluteValueX2, mainVM.SingleHistogramAbsoluteValueY2, fliProCameraManager.DisplayCamera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
        }

        /// <summary>
        /// Each case sets titles, panel and splitter visibility and row heights, then tells mainVM
        /// which overlay to show and starts or clears the matching analysis on mainVM.
        /// </summary>
        public void SetImageAnalysisValue(ControlPanelViewModel.ImageAnalysisEnum ImageAnalysisValue)
        {
            switch (ImageAnalysisValue)
            {
                // None hides both analysis panels and zeroes their rows; MinHeight is cleared
                // first so the zero Height is not held at 180, and the bottom row is left as it
                // was.
                case ControlPanelViewModel.ImageAnalysisEnum.None:
                    pnlSingleHistogram.Visibility = Visibility.Collapsed;
                    MiddleRowDefinition.MinHeight = 0;
                    TopRowDefinition.MinHeight = 0;
                    TopRowDefinition.Height = new System.Windows.GridLength(0);
                    splitTopSplitter.Visibility = Visibility.Collapsed;

                    pnlDoubleHistogram.Visibility = Visibility.Collapsed;
                    MiddleRowDefinition.Height = new System.Windows.GridLength(0);
                    splitMiddleSplitter.Visibility = Visibility.Collapsed;

                    mainVM.LineHistogramVisibility = Visibility.Collapsed;
                    mainVM.SingleLineHistogramVisibility = Visibility.Collapsed;
                    break;
                case ControlPanelViewModel.ImageAnalysisEnum.ColumnAndRowProfile:
                    hpvmSingle.TitleText = "Row Profile";
                    pnlSingleHistogram.Visibility = Visibility.Visible;
                    // A MinHeight of 180 matches the 180-pixel floor in pnlHistogram_SizeChanged;
                    // three 0.33-star rows split the space into equal thirds.
                    TopRowDefinition.MinHeight = 180;
                    TopRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);
                    splitTopSplitter.Visibility = Visibility.Visible;

                    hpvmDouble.TitleText = "Column Profile";
                    pnlDoubleHistogram.Visibility = Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180;
                    MiddleRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = Visibility.Visible;
                    BottomRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);

                    mainVM.LineHistogramVisibility = Visibility.Visible;
                    mainVM.SingleLineHistogramVisibility = Visibility.Collapsed;

                    // Column/row modes show the line overlay and clear any region rectangle on all
                    // three image view models.
                    mainVM.SetHistogramColumnRow();

                    topVM.ClearHistogramRectangle(false);
                    bottomVM.ClearHistogramRectangle(false);
                    mainVM.ClearHistogramRectangle(false);

                    break;
                case ControlPanelViewModel.ImageAnalysisEnum.RegionProfile:
                    hpvmSingle.TitleText = "Region Row Average Profile";
                    pnlSingleHistogram.Visibility = Visibility.Visible;
                    TopRowDefinition.MinHeight = 180;
                    TopRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);
                    splitTopSplitter.Visibility = Visibility.Visible;

                    hpvmDouble.TitleText = "Region Column Average Profile";
                    pnlDoubleHistogram.Visibility = Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180;
                    MiddleRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = Visibility.Visible;
                    BottomRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);

                    mainVM.LineHistogramVisibility = Visibility.Collapsed;
                    mainVM.SingleLineHistogramVisibility = Visibility.Collapsed;

                    // Region modes show the rectangle instead of clearing it; the top and bottom
                    // view models are left untouched here.
                    mainVM.ShowHistogramRectangle();
                    break;
                case ControlPanelViewModel.ImageAnalysisEnum.SingleLineProfile:
                    pnlSingleHistogram.Visibility = Visibility.Collapsed;
                    TopRowDefinition.MinHeight = 0;
                    TopRowDefinition.Height = new System.Windows.GridLength(0);
                    splitTopSplitter.Visibility = Visibility.Collapsed;

                    hpvmDouble.TitleText = "Single Line Profile";
                    pnlDoubleHistogram.Visibility = Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180;
                    // With the top row at zero, two 0.5-star rows give the middle and bottom
                    // panels half the space each.
                    MiddleRowDefinition.Height = new System.Windows.GridLength(0.5, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = Visibility.Visible;
                    BottomRowDefinition.Height = new System.Windows.GridLength(0.5, GridUnitType.Star);

                    mainVM.LineHistogramVisibility = Visibility.Collapsed;
                    mainVM.SingleLineHistogramVisibility = Visibility.Visible;

                    mainVM.SetHistogramSingle();

                    topVM.ClearHistogramRectangle(false);
                    bottomVM.ClearHistogramRectangle(false);
                    mainVM.ClearHistogramRectangle(false);
                    break;

                case ControlPanelViewModel.ImageAnalysisEnum.ColumnAndRowHistogram:
                    hpvmSingle.TitleText = "Row Histogram";
                    pnlSingleHistogram.Visibility = Visibility.Visible;
                    TopRowDefinition.MinHeight = 180;
                    TopRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);
                    splitTopSplitter.Visibility = Visibility.Visible;

                    hpvmDouble.TitleText = "Column Histogram";
                    pnlDoubleHistogram.Visibility = Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180;
                    MiddleRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = Visibility.Visible;
                    BottomRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);

                    mainVM.LineHistogramVisibility = Visibility.Visible;
                    mainVM.SingleLineHistogramVisibility = Visibility.Collapsed;

                    mainVM.SetHistogramColumnRow();

                    topVM.ClearHistogramRectangle(false);
                    bottomVM.ClearHistogramRectangle(false);
                    mainVM.ClearHistogramRectangle(false);
                    break;
                case ControlPanelViewModel.ImageAnalysisEnum.RegionHistogram:
                    hpvmSingle.TitleText = "Region Row Average Histogram";
                    pnlSingleHistogram.Visibility = Visibility.Visible;
                    TopRowDefinition.MinHeight = 180;
                    TopRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);
                    splitTopSplitter.Visibility = Visibility.Visible;

                    hpvmDouble.TitleText = "Region Column Average Histogram";
                    pnlDoubleHistogram.Visibility = Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180;
                    MiddleRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = Visibility.Visible;
                    BottomRowDefinition.Height = new System.Windows.GridLength(0.33, GridUnitType.Star);

                    mainVM.LineHistogramVisibility = Visibility.Collapsed;
                    mainVM.SingleLineHistogramVisibility = Visibility.Collapsed;

                    mainVM.ShowHistogramRectangle();
                    break;
                case ControlPanelViewModel.ImageAnalysisEnum.SingleLineHistogram:
                    pnlSingleHistogram.Visibility = Visibility.Collapsed;
                    TopRowDefinition.MinHeight = 0;
                    TopRowDefinition.Height = new System.Windows.GridLength(0);
                    splitTopSplitter.Visibility = Visibility.Collapsed;

                    hpvmDouble.TitleText = "Single Line Histogram";
                    pnlDoubleHistogram.Visibility = Visibility.Visible;
                    MiddleRowDefinition.MinHeight = 180;
                    MiddleRowDefinition.Height = new System.Windows.GridLength(0.5, GridUnitType.Star);
                    splitMiddleSplitter.Visibility = Visibility.Visible;
                    BottomRowDefinition.Height = new System.Windows.GridLength(0.5, GridUnitType.Star);

                    mainVM.LineHistogramVisibility = Visibility.Collapsed;
                    mainVM.SingleLineHistogramVisibility = Visibility.Visible;

                    mainVM.SetHistogramSingle();

                    topVM.ClearHistogramRectangle(false);
                    bottomVM.ClearHistogramRectangle(false);
                    mainVM.ClearHistogramRectangle(false);
                    break;
                // Unknown values change no layout, but the resize thread below still starts.
                default:
                    break;
            }

            //onImageAreaChangeがpanelに連動してないため、準備処理を行う
            System.Threading.Thread thread = new System.Threading.Thread(AdjustDisplaySizes);
            // A new thread is created on each call; AdjustDisplaySizes waits on it so the new row
            // heights have been laid out before the panels are measured.
            thread.Start();
        }

        /// <summary>
        /// ImagePanelViewModel を設定します。
        /// </summary>
        /// <param name="vmLow">上側の ImagePanelViewModel</param>
        /// <param name="vmHigh">下側の ImagePanelViewModel</param>
        /// <param name="vmMerged">メインの ImagePanelViewModel</param>
        public void SetImagePanelViewModel(ImagePanelViewModel vmLow, ImagePanelViewModel vmHigh, ImagePanelViewModel vmMerged)
        {
            // The low view model becomes the top panel, the high one the bottom panel and the
            // merged one the main panel, and only the merged one is bound to ImagePanel_1.
            topVM = vmLow;
            bottomVM = vmHigh;
            mainVM = vmMerged;
            ImagePanel_1.SetImagePanelViewModel(vmMerged);

            // When the D3D11 image path is off, the WPF image, border, map and histogram-rectangle
            // elements are handed to the merged view model to draw into.
            if (!fliProCameraManager.USE_D3D11_IMAGE)
            {
                vmMerged.RegisterImage(ImagePanel_1.image, ImagePanel_1.border, mapPanel.mapImage, mapPanel.mapBorder, mapPanel.mapRect,
                                     ImagePanel_1.histoRect);
            }
        }

        /// <summary>
        /// Imageを切り替える。
        /// </summary>
        /// <param name="newImageType"></param>
        public void SetMainImage(DrataNo.FliFrame.FliImageType newImageType)
        {
            // Both analysis view models take the new type even when no swap follows.
            hpvmSingle.ImageType = newImageType;
            hpvmDouble.ImageType = newImageType;
            // When the main panel already shows the type, nothing is swapped; otherwise a top
            // match swaps with the top panel, and any other type takes the bottom swap.
            if (mainVM.ImageType != newImageType)
            {
                if (topVM.ImageType == newImageType)
                {
                    // The handlers are called directly with null arguments, which they do not
                    // read.
                    SwitchTopAndMainImageButton_Click(null, null);
                }
                else
                {
                    SwitchBottomAndMainImageButton_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Profile column and row values.
        /// </summary>
        public void SetProfileColumnRow()
        {
            // Profiles use one-pixel strips rather than the two-pixel strips of
            // SetHistogramColumnRow, and they pass the image width or height as the profile length
            // instead of frame data.
            Int32Rect area = new Int32Rect(mainVM.ColumnHistogramAbsoluteXValue, 0, 1, mainVM.GetImageHeight());
            Int32Rect row = new Int32Rect(0, mainVM.RowHistogramAbsoluteYValue, mainVM.GetImageWidth(), 1);

            hpvmSingle.IsActive = true;
            hpvmDouble.IsActive = true;

            hpvmSingle.TitleText = "Row Profile (" + mainVM.RowHistogramAbsoluteYValue.ToString() + ")";
            hpvmDouble.TitleText = "Column Profile (" + mainVM.ColumnHistogramAbsoluteXValue.ToString() + ")";
            hpvmSingle.SetProfileRegion(row, mainVM.GetImageWidth());
            hpvmDouble.SetProfileRegion(area, mainVM.GetImageHeight());
        }

        public void SetProfileColumnRowRegion(Int32Rect areaRect, bool ScaleData)
        {
            hpvmSingle.IsActive = true;
            hpvmDouble.IsActive = true;

            hpvmSingle.TitleText = "Region Row Average Profile (" + areaRect.Y.ToString() + " - " + (areaRect.Y + areaRect.Height - 1).ToString() + ")";
            hpvmDouble.TitleText = "Region Column Average Profile (" + areaRect.X.ToString() + " - " + (areaRect.X + areaRect.Width - 1).ToString() + ")";
            // With ScaleData false the zoom factor passed is 1; with it true, mainVM's current
            // zoom factor is passed.
            hpvmSingle.SetProfileRegionRowAverage(areaRect, mainVM.GetImageWidth(), (ScaleData) ? mainVM.GetZoomFactor() : 1); // zoom factor scaling
            hpvmDouble.SetProfileRegionColAverage(areaRect, mainVM.GetImageHeight(), (ScaleData) ? mainVM.GetZoomFactor() : 1); // zoom factor scaling
        }

        /// <summary>
        /// 単一ラインのProfileを設定します。
        /// </summary>
        public void SetProfileSingle()
        {
            // Unlike SetHistogramSingle, no camera frame is fetched, since SetProfileSingleLine
            // takes only the two end points.
            hpvmDouble.TitleText = "Single Line Profile (" + "[" + mainVM.SingleHistogramAbsoluteValueX1.ToString() + ", " + mainVM.SingleHistogramAbsoluteValueY1.ToString() + "], [" + mainVM.SingleHistogramAbsoluteValueX2.ToString() + ", " + mainVM.SingleHistogramAbsoluteValueY2.ToString() + "])";
            hpvmDouble.SetProfileSingleLine(mainVM.SingleHistogramAbsoluteValueX1, mainVM.SingleHistogramAbsoluteValueY1, mainVM.SingleHistogramAbsoluteValueX2, mainVM.SingleHistogramAbsoluteValueY2);
        }

        #region "グラフサイズ調節"

        //グリッドスプリッタなどが変更された際に、グラフの大きさを調節
        void HeightChanged(object sender, EventArgs e)
        {
            // Resizes all three panels whenever a watched row height changes; the null event
            // arguments are never read.
            pnlHistogram_SizeChanged(pnlSingleHistogram, null);
            pnlHistogram_SizeChanged(pnlDoubleHistogram, null);
            pnlHistogram_SizeChanged(pnlBottomHistogram, null);

        }
        /// <summary>
        /// ヒストグラム部分のサイズ変更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pnlHistogram_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The sender must be a HistogramPanel whose parent is a Grid, or the casts throw; its
            // grid row decides which RowDefinition is measured.
            var h = (HistogramPanel)sender;
            int row = System.Windows.Controls.Grid.GetRow(h);

            //  グリッド取得
            var grid = (Grid)h.Parent;

            //  行のActualHeight オーバーフロー防止
            double dHeight = grid.RowDefinitions[row].ActualHeight;
            // ActualHeight is 0 before layout has run, in which case the height is left unchanged.
            if (dHeight > 0)
            {
                // The height is the row height, capped at 60% of the grid width and floored at
                // 180: a 400-pixel row in a 500-pixel-wide grid gives min(400, 300) = 300, and a
                // 150-pixel row gives 180.
                h.Height = Math.Max(180, Math.Min(dHeight, grid.ActualWidth * 0.60));
            }
        }
        #endregion

        /// <summary>
        /// ImagePanel 画像切替
        /// </summary>
        private void SwitchTopAndMainImageButton_Click(object sender, RoutedEventArgs e)
        {
            // The variable names are reversed relative to the panels: highImageSettings holds the
            // top panel's settings and lowImageSettings the main panel's, and they are then
            // exchanged.
            GalroLor.ViewModel.ImagePanelViewModel.ImageSettings highImageSettings = topVM.GetImageSettings();
            GalroLor.ViewModel.ImagePanelViewModel.ImageSettings lowImageSettings = mainVM.GetImageSettings();

            // The frame is read before the swap and is used only for its PreDummyRows.
            var frame = fliProCameraManager.DisplayCamera.GetCurrentFrame(true);
            mainVM.SetImageSettings(highImageSettings);
            topVM.SetImageSettings(lowImageSettings);
            // Main-image change notification is sent only after both view models hold their
            // exchanged settings.
            mainVM.SendMainImageChange();

            //ヒストグラムのfliImageを更新
            hpvm.ImageType = mainVM.ImageType;
            // Each histogram view model takes mainVM's new image type, then SetImageFrame, then a
            // region refresh with the same frame data, in this order for all three.
            hpvm.SetImageFrame();
            hpvm.SetHistogramRegion(fliProCameraManager.DisplayCamera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

            hpvmSingle.ImageType = mainVM.ImageType;
            hpvmSingle.SetImageFrame();
            hpvmSingle.SetHistogramRegion(fliProCameraManager.DisplayCamera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

            hpvmDouble.ImageType = mainVM.ImageType;
            hpvmDouble.SetImageFrame();
            hpvmDouble.SetHistogramRegion(fliProCameraManager.DisplayCamera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
        }

        private void SwitchBottomAndMainImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Mirror of the top swap using the bottom panel, again with the names reversed
            // relative to the panels.
            GalroLor.ViewModel.ImagePanelViewModel.ImageSettings lowImageSettings = bottomVM.GetImageSettings();
            GalroLor.ViewModel.ImagePanelViewModel.ImageSettings highImageSettings = mainVM.GetImageSettings();

            var frame = fliProCameraManager.DisplayCamera.GetCurrentFrame(true);
            mainVM.SetImageSettings(lowImageSettings);
            bottomVM.SetImageSettings(highImageSettings);
            mainVM.SendMainImageChange();

            //ヒストグラムのfliImageを更新
            hpvm.ImageType = mainVM.ImageType;
            hpvm.SetImageFrame();
            hpvm.SetHistogramRegion(fliProCameraManager.DisplayCamera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

            hpvmSingle.ImageType = mainVM.ImageType;
            hpvmSingle.SetImageFrame();
            hpvmSingle.SetHistogramRegion(fliProCameraManager.DisplayCamera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

            hpvmDouble.ImageType = mainVM.ImageType;
            hpvmDouble.SetImageFrame();
            hpvmDouble.SetHistogramRegion(fliProCameraManager.DisplayCamera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
        }

        /// <summary>
        /// サイズ変更時のグラフ再描画処理を行う。
        /// </summary>
        private void AdjustDisplaySizes()
        {
            // Names the worker thread so it can be identified; the 200 ms sleep runs off the UI
            // thread, so the window keeps responding while layout settles.
            FliProCameraManager.NameThread("AdjustDisplaySizes");
            System.Threading.Thread.Sleep(200);
            // The panels belong to the UI thread, so the resize is marshalled through
            // Dispatcher.Invoke, which blocks this worker until it finishes.
            base.Dispatcher.Invoke((Action)(() => {
                pnlHistogram_SizeChanged(pnlSingleHistogram, null);
                pnlHistogram_SizeChanged(pnlDoubleHistogram, null);
                pnlHistogram_SizeChanged(pnlBottomHistogram, null);
            }));
        }

        /// <summary>
        /// グリッドのサイズ変更時、ヒストグラムの高さを調節します。
        /// </summary>
        private void gridDoubleHistogram_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Enforces the same 180-pixel floor on the grid, then makes the panel match it; a new
            // height of 120 becomes 180.
            var grid = (Grid)sender;
            grid.Height = System.Math.Max(180, e.NewSize.Height);
            pnlDoubleHistogram.Height = grid.Height;
        }

        private void gridSingleHistogram_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Same floor and matching for the single-histogram grid and its panel.
            var grid = (Grid)sender;
            grid.Height = System.Math.Max(180, e.NewSize.Height);
            pnlSingleHistogram.Height = grid.Height;
        }
    }
}
