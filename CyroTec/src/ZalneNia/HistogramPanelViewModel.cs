using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using CalteBex.Mvvm;
using DrataNo;
using static DrataNo.BaseTypes;

namespace ZalneNia
{
    public class HistogramPanelViewModel : ObservableProperties
    {
        //(strings) symbols in the text we show
        private const string MEAN_SYMBOL = "Mean=";
        private const string MODE_SYMBOL = "Mode=";
        private const string STANDARD_DEVIATION_SYMBOL = "Std=";
        private const string MEDIAN_SYMBOL = "Med=";
        private const string MINIMUM_SYMBOL = "Min=";
        private const string MAXIMUM_SYMBOL = "Max=";
        private const string PIXEL_SYMBOL = "Pixel=";
        private const string X_COUNT_SYMBOL = "n=";
        private const string X_VALUE_SYMBOL = "x=";

        //(strings) titles of each histogram
        private const string IMAGE_HISTOGRAM_TITLE = "Image Histogram";
        private const string RATIO_HISTOGRAM_TITLE = "Ratio Histogram";

        #region ObservableProperty definitions
        private PointCollection _HistogramPoints;
        /// <summary>Gets or sets the displayed histogram curve points.
        /// <para>This value will notify when changed.</para></summary>
        public PointCollection HistogramPoints
        {
            get { return _HistogramPoints; }
            set { SetValue(ref _HistogramPoints, value, "HistogramPoints"); }
        }
        private PointCollection _ImagePoints;
        /// <summary>Gets or sets the "image histogram" curve points.
        /// <para>This value will notify when changed.</para></summary>
        public PointCollection ImagePoints
        {
            get { return _ImagePoints; }
            set { SetValue(ref _ImagePoints, value, "ImagePoints"); }
        }
        /// <summary>
        /// Gets or sets the pixels at the maximum index of the ratio array.
        /// <para>This value will notify when changed.</para>
        /// </summary>
        private PixelInfo _RatioMaximum;
        public PixelInfo RatioMaximum
        {
            get { return _RatioMaximum; }
            set { SetValue(ref _RatioMaximum, value, "RatioMaximum"); }
        }
        /// <summary>
        /// Gets or sets the pixels at the minimum index of the ratio array.
        /// <para>This value will notify when changed.</para>
        /// </summary>
        private PixelInfo _RatioMinimum;
        public PixelInfo RatioMinimum
        {
            get { return _RatioMinimum; }
            set { SetValue(ref _RatioMinimum, value, "RatioMinimum"); }
        }
        private PointCollection _RatioPoints;
        /// <summary>Gets or sets the "ratio histogram" curve points.
        /// <para>This value will notify when changed.</para></summary>
        public PointCollection RatioPoints
        {
            get { return _RatioPoints; }
            set { SetValue(ref _RatioPoints, value, "RatioPoints"); }
        }

        //Statistics histogram
        private ImageStatistics imageStatistics { get; set; }
        #endregion ObservableProperty definitions

        #region Shared Fields
        FliFrame currentFrame = null;
        /// <summary>
        /// An empty rectangle here means the whole frame.
        /// </summary>
        Int32Rect currentRegion = new Int32Rect(0, 0, 0, 0);
        // set to true when an change is explicit, such as pressing Optimize or Save buttons.
        bool updateCutoffs = false;
        // The panel's marker for the hovered value, handed over through SetEllipse.
        System.Windows.Shapes.Ellipse valueIndicator = null;
        #endregion Shared Fields

        #region ObservableProperties
        /// <summary>
        /// Defaults to the merged image until a caller selects another plane.
        /// </summary>
        private FliFrame.FliImageType _ImageType = FliFrame.FliImageType.Merged;
        public FliFrame.FliImageType ImageType
        {
            get { return _ImageType; }
            set
            {
                // Only acts on an actual change. It keeps the frame's ActiveImageStatistics
                // pointing at the statistics of the plane now selected, which the text properties
                // read from.
                if (SetValue(ref _ImageType, value, "ImageType"))
                {
                    if (currentFrame != null)
                    {
                        switch (ImageType)
                        {
                            case FliFrame.FliImageType.HighGain:
                            case FliFrame.FliImageType.HighGainDummy:
                                currentFrame.ActiveImageStatistics = currentFrame.HighGainImageStatistics;
                                break;
                            case FliFrame.FliImageType.LowGain:
                            case FliFrame.FliImageType.LowGainDummy:
                                currentFrame.ActiveImageStatistics = currentFrame.LowGainImageStatistics;
                                break;
                            case FliFrame.FliImageType.MergedDummy:
                            case FliFrame.FliImageType.Merged:
                                currentFrame.ActiveImageStatistics = currentFrame.MergedImageStatistics;
                                break;
                        }
                    }
                }
            }
        }
        private bool _IsActive = false;
        /// <summary>Gets or sets a value indicating whether this histogram has
        /// a valid region set.
        /// <para>This value will notify when changed.</para></summary>
        public bool IsActive
        {
            get { return _IsActive; }
            set { SetValue(ref _IsActive, value, "IsActive"); }
        }
        private double _LowerValue = 25;
        /// <summary>Gets or sets the lower initial cutoff.
        /// <para>This value will notify when changed.</para></summary>
        public double LowerValue
        {
            get { return _LowerValue; }
            set { SetValue(ref _LowerValue, value, "LowerValue"); }
        }
        private double _MaximumValue = 100;
        /// <summary>Gets or sets the maximum possible histogram value, maximum
        /// point at the plot.
        /// <para>This value will notify when changed.</para></summary>
        public double MaximumValue
        {
            get { return _MaximumValue; }
            set { SetValue(ref _MaximumValue, value, "MaximumValue"); }
        }
        private double _MinimumValue = 0;
        /// <summary>Gets or sets the minimum possible histogram value, minimum
        /// point of the plot.
        /// <para>This value will notify when changed.</para></summary>
        public double MinimumValue
        {
            get { return _MinimumValue; }
            set { SetValue(ref _MinimumValue, value, "MinimumValue"); }
        }
        private double _PixelValue_0 = 0;
        /// <summary>Gets or sets the 0% pixel value for the displayed image.
        /// <para>This value will notify when changed.</para></summary>
        public double PixelValue_0
        {
            get { return _PixelValue_0; }
            set { SetValue(ref _PixelValue_0, value, "PixelValue_0"); }
        }
        private double _PixelValue_25 = 0;
        /// <summary>Gets or sets the 25% pixel value for the displayed image.
        /// <para>This value will notify when changed.</para></summary>
        public double PixelValue_25
        {
            get { return _PixelValue_25; }
            set { SetValue(ref _PixelValue_25, value, "PixelValue_25"); }
        }
        private double _PixelValue_50 = 0;
        /// <summary>Gets or sets the 50% pixel value for the displayed image.
        /// <para>This value will notify when changed.</para></summary>
        public double PixelValue_50
        {
            get { return _PixelValue_50; }
            set { SetValue(ref _PixelValue_50, value, "PixelValue_50"); }
        }
        private double _PixelValue_75 = 0;
        /// <summary>Gets or sets the 75% pixel value for the displayed image.
        /// <para>This value will notify when changed.</para></summary>
        public double PixelValue_75
        {
            get { return _PixelValue_75; }
            set { SetValue(ref _PixelValue_75, value, "PixelValue_75"); }
        }
        private double _PixelValue_100 = 0;
        /// <summary>Gets or sets the 100% pixel value for the displayed image.
        /// <para>This value will notify when changed.</para></summary>
        public double PixelValue_100
        {
            get { return _PixelValue_100; }
            set { SetValue(ref _PixelValue_100, value, "PixelValue_100"); }
        }
        private int _RatioGreatestIndex = 0;
        /// <summary>Gets or sets the greatest index of the ratio array.
        /// <para>This value will notify when changed.</para></summary>
        public int RatioGreatestIndex
        {
            get { return _RatioGreatestIndex; }
            set { SetValue(ref _RatioGreatestIndex, value, "RatioGreatestIndex"); }
        }
        private int _RatioLeastIndex = 0;
        /// <summary>Gets or sets the least index of the ratio array.
        /// <para>This value will notify when changed.</para></summary>
        public int RatioLeastIndex
        {
            get { return _RatioLeastIndex; }
            set { SetValue(ref _RatioLeastIndex, value, "RatioLeastIndex"); }
        }
        private int _RatioMaxCount = 0;
        /// <summary>Gets or sets the maximum ratio array value.
        /// <para>This value will notify when changed.</para></summary>
        public int RatioMaxCount
        {
            get { return _RatioMaxCount; }
            set { SetValue(ref _RatioMaxCount, value, "RatioMaxCount"); }
        }
        private string _RatioStandardDeviationText = "";
        /// <summary>Gets or sets the standard deviation text for the ratio array.
        /// <para>This value will notify when changed.</para></summary>
        public string RatioStandardDeviationText
        {
            get { return _RatioStandardDeviationText; }
            set { SetValue(ref _RatioStandardDeviationText, value, "RatioStandardDeviationText"); }
        }
        private string _RatioMeanText = "";
        /// <summary>Gets or sets the mean text for the ratio array.
        /// <para>This value will notify when changed.</para></summary>
        public string RatioMeanText
        {
            get { return _RatioMeanText; }
            set { SetValue(ref _RatioMeanText, value, "RatioMeanText"); }
        }
        private string _RatioModeText = "";
        /// <summary>Gets or sets the mode text for the ratio array.
        /// <para>This value will notify when changed.</para></summary>
        public string RatioModeText
        {
            get { return _RatioModeText; }
            set { SetValue(ref _RatioModeText, value, "RatioModeText"); }
        }
        private string _RatioMedianText = "";
        /// <summary>Gets or sets the median text for the ratio array.
        /// <para>This value will notify when changed.</para></summary>
        public string RatioMedianText
        {
            get { return _RatioMedianText; }
            set { SetValue(ref _RatioMedianText, value, "RatioMedianText"); }
        }
        private string _RatioMaximumText = "";
        /// <summary>Gets or sets the maximum text for the ratio array.
        /// <para>This value will notify when changed.</para></summary>
        public string RatioMaximumText
        {
            get { return _RatioMaximumText; }
            set { SetValue(ref _RatioMaximumText, value, "RatioMaximumText"); }
        }
        private string _RatioMinimumText = "";
        /// <summary>Gets or sets the minimum text for the ratio array.
        /// <para>This value will notify when changed.</para></summary>
        public string RatioMinimumText
        {
            get { return _RatioMinimumText; }
            set { SetValue(ref _RatioMinimumText, value, "RatioMinimumText"); }
        }
        private string _TitleText = IMAGE_HISTOGRAM_TITLE;
        /// <summary>Gets or sets the title of the histogram.
        /// <para>This value will notify when changed.</para></summary>
        public string TitleText
        {
            get { return _TitleText; }
            set { SetValue(ref _TitleText, value, "TitleText"); }
        }
        private Visibility _TitleVisibility = Visibility.Visible;
        /// <summary>Gets or sets a value indicating whether the title is visible.
        /// <para>This value will notify when changed.</para></summary>
        public Visibility TitleVisibility
        {
            get { return _TitleVisibility; }
            set { SetValue(ref _TitleVisibility, value, "TitleVisibility"); }
        }
        private double _UpperValue = 75;
        /// <summary>Gets or sets the upper initial cutoff.
        /// <para>This value will notify when changed.</para></summary>
        public double UpperValue
        {
            get { return _UpperValue; }
            set { SetValue(ref _UpperValue, value, "UpperValue"); }
        }
        private double _XCount = 0;
        /// <summary>Gets or sets the count at the hovered X value.
        /// <para>This value will notify when changed.</para></summary>
        public double XCount
        {
            get { return _XCount; }
            set { SetValue(ref _XCount, value, "XCount"); }
        }
        private int _XValue = 0;
        /// <summary>Gets or sets the current X value, that the mouse hovers over.
        /// <para>This value will notify when changed.</para></summary>
        public int XValue
        {
            get { return _XValue; }
            set { SetValue(ref _XValue, value, "XValue"); }
        }
        #endregion ObservableProperties

        #region Public Methods
        /// <summary>
        /// Constructor for HistogramPanelViewModel.
        /// </summary>
        public HistogramPanelViewModel()
        {
            // instantiate the class
            imageStatistics = new ImageStatistics();
        }

        /// <summary>
        /// Adjust the cutoffs of the active frame.
        /// </summary>
        public void AdjustCutoffs()
        {
            // updateCutoffs marks an explicit request, such as Optimize or Save. It lets this
            // panel's values overwrite the cutoffs even when absolute thresholds are checked, and
            // it is cleared straight afterwards so that ordinary refreshes respect the absolute
            // setting.
            updateCutoffs = true;
            AdjustCutoffs(true);
            updateCutoffs = false;
        }

        /// <summary>
        /// Adjust the cutoffs of the active frame.
        /// </summary>
        /// <param name="RefreshDisplay"> Refresh the displayed image if true.</param>
        public void AdjustCutoffs(bool RefreshDisplay)
        {
            // Holds the absolute-threshold flag so that it can be restored after the transform is
            // rebuilt.
            bool absolute;

            // check again that the frame is valid
            if (currentFrame != null)
            {
                // adjust the cutoffs.
                switch (ImageType)
                {
                    case FliFrame.FliImageType.LowGain:
                    case FliFrame.FliImageType.LowGainDummy:
                        if (currentFrame.LowGainImageStatistics != null)
                        {
                            // Cutoffs are pushed to the frame only on an explicit request, or when
                            // absolute thresholds are not in use. Otherwise the absolute
                            // thresholds stay in charge.
                            if ((updateCutoffs) || (!currentFrame.LowGainImageStatistics.UseAbsoluteThresholdsChecked))
                            {
                                if (currentFrame.FrameMetaData.UseShiftedAveraging)
                                {
                                    // Under shifted averaging the display values are scaled back
                                    // up by 16, and the cast to ushort truncates: 25.7 * 16 =
                                    // 411.2 becomes 411. The values must stay within 0..65535 / 16
                                    // to fit in a ushort.
                                    currentFrame.LowGainImageStatistics.UCutoff = (ushort)(UpperValue * 16);
                                    currentFrame.LowGainImageStatistics.LCutoff = (ushort)(LowerValue * 16);
                                }
                                else
                                {
                                    currentFrame.LowGainImageStatistics.UCutoff = (ushort)UpperValue;
                                    currentFrame.LowGainImageStatistics.LCutoff = (ushort)LowerValue;
                                }
                            }
                            if (RefreshDisplay)
                            {
                                // On an explicit request the absolute flag is switched off only
                                // while the transform array is rebuilt, so the new relative
                                // cutoffs take effect. The user's setting is then put back.
                                absolute = currentFrame.LowGainImageStatistics.UseAbsoluteThresholdsChecked;
                                if (updateCutoffs) currentFrame.LowGainImageStatistics.UseAbsoluteThresholdsChecked = false;
                                // The dummy-pixel variants are rebuilt through their base
                                // image type: LowGain, HighGain and Merged.
                                currentFrame.RecalculateTransformArray(FliFrame.FliImageType.LowGain);
                                currentFrame.LowGainImageStatistics.UseAbsoluteThresholdsChecked = absolute;
                            }
                        }
                        break;
                    case FliFrame.FliImageType.HighGain:
                    case FliFrame.FliImageType.HighGainDummy:
                        if (currentFrame.HighGainImageStatistics != null)
                        {
                            if ((updateCutoffs) || (!currentFrame.HighGainImageStatistics.UseAbsoluteThresholdsChecked))
                            {
                                if (currentFrame.FrameMetaData.UseShiftedAveraging)
                                {
                                    currentFrame.HighGainImageStatistics.UCutoff = (ushort)(UpperValue * 16);
                                    currentFrame.HighGainImageStatistics.LCutoff = (ushort)(LowerValue * 16);
                                }
                                else
                                {
                                    currentFrame.HighGainImageStatistics.UCutoff = (ushort)UpperValue;
                                    currentFrame.HighGainImageStatistics.LCutoff = (ushort)LowerValue;
                                }
                            }
                            if (RefreshDisplay)
                            {
                                absolute = currentFrame.HighGainImageStatistics.UseAbsoluteThresholdsChecked;
                                if (updateCutoffs) currentFrame.HighGainImageStatistics.UseAbsoluteThresholdsChecked = false;
                                currentFrame.RecalculateTransformArray(FliFrame.FliImageType.HighGain);
                                currentFrame.HighGainImageStatistics.UseAbsoluteThresholdsChecked = absolute;
                            }
                        }
                        break;
                    case FliFrame.FliImageType.MergedDummy:
                    case FliFrame.FliImageType.Merged:
                        if (currentFrame.MergedImageStatistics != null)
                        {
                            if ((updateCutoffs) || (!currentFrame.MergedImageStatistics.UseAbsoluteThresholdsChecked))
                            {
                                if (currentFrame.FrameMetaData.UseShiftedAveraging)
                                {
                                    currentFrame.MergedImageStatistics.UCutoff = (ushort)(UpperValue * 16);
                                    currentFrame.MergedImageStatistics.LCutoff = (ushort)(LowerValue * 16);
                                }
                                else
                                {
                                    currentFrame.MergedImageStatistics.UCutoff = (ushort)UpperValue;
                                    currentFrame.MergedImageStatistics.LCutoff = (ushort)LowerValue;
                                }
                            }
                            if (RefreshDisplay)
                            {
                                absolute = currentFrame.MergedImageStatistics.UseAbsoluteThresholdsChecked;
                                if (updateCutoffs) currentFrame.MergedImageStatistics.UseAbsoluteThresholdsChecked = false;
                                currentFrame.RecalculateTransformArray(FliFrame.FliImageType.Merged);
                                currentFrame.MergedImageStatistics.UseAbsoluteThresholdsChecked = absolute;
                            }
                        }
                        break;
                }

                // Raised only after the frame's transform has been rebuilt, so that listeners
                // redraw with the new cutoffs.
                if (RefreshDisplay) OnRefreshImageAction(new EventArgs());
            }   // end if on frame
        }   // end of AdjustCutoffs

        /// <summary>Copies the region of the histogram contained in the
        /// received histogram to this histogram.
        /// </summary>
        /// <param name="hpvm">The received histogram view model (HistogramPanelViewModel).
        /// </param>
        public void CopyHistogramRegion(HistogramPanelViewModel hpvm)
        {
            // The region and frame reference are shared with the source panel, not duplicated.
            // Both panels then act on the same FliFrame.
            currentRegion = hpvm.currentRegion;
            currentFrame = hpvm.currentFrame;
            HistogramPoints = hpvm.HistogramPoints;
            MaximumValue = hpvm.MaximumValue;
            MinimumValue = hpvm.MinimumValue;
            UpperValue = hpvm.UpperValue;
            LowerValue = hpvm.LowerValue;
            PixelValue_0 = hpvm.PixelValue_0;
            PixelValue_25 = hpvm.PixelValue_25;
            PixelValue_50 = hpvm.PixelValue_50;
            PixelValue_75 = hpvm.PixelValue_75;
            PixelValue_100 = hpvm.PixelValue_100;

            // display the textblock values for this histogram.
            ForceStatisticsDisplay();

            // adjust the cutoffs, but don't refresh the display.
            AdjustCutoffs(false);
        }   // end of CopyHistogramRegion

        /// <summary>Handles a mouse over event to new x values.
        /// </summary>
        /// <param name="sender">The panel sending the event.</param>
        /// <param name="e">The event.</param>
        public void OnMouseMove(Object sender, MouseEventArgs e)
        {
            DockPanel panel = (DockPanel)sender;
            System.Windows.Point pos = e.MouseDevice.GetPosition(panel);

            if (HistogramPoints != null)
            {
                // calculate a pixel value from the histogram value
                double dx = pos.X / panel.ActualWidth * (double)HistogramPoints.Count;

                // The clamp to Count - 2 keeps the hover off the final closing baseline point.
                // Math.Max(0, ...) keeps the index non-negative for collections with fewer than
                // two points.
                GetNearestValue((int)Math.Min(Math.Ceiling(dx), Math.Max(0, HistogramPoints.Count - 2)));

                // The value indicator is centred on the curve point of the value just read. The
                // curve is stretched over the canvas that holds both, so the point is scaled from
                // the curve's bounds to the canvas size.
                if ((valueIndicator != null) && (valueIndicator.Parent is FrameworkElement canvas) && (HistogramPoints.Count > 0))
                {
                    System.Windows.Point point = HistogramPoints.LastOrDefault(p => p.X == XValue);
                    double minX = HistogramPoints.Min(p => p.X), maxX = HistogramPoints.Max(p => p.X);
                    double minY = HistogramPoints.Min(p => p.Y), maxY = HistogramPoints.Max(p => p.Y);
                    Canvas.SetLeft(valueIndicator, (maxX > minX ? (point.X - minX) / (maxX - minX) * canvas.ActualWidth : 0) - valueIndicator.ActualWidth / 2);
                    Canvas.SetTop(valueIndicator, (maxY > minY ? (point.Y - minY) / (maxY - minY) * canvas.ActualHeight : 0) - valueIndicator.ActualHeight / 2);
                }

                // XValueText and XCountText are computed properties, so their change must be
                // raised by hand after GetNearestValue updates XValue and XCount.
                OnPropertyChanged("XValueText");
                OnPropertyChanged("XCountText");
            }
        }   // end of OnMouseMove

        /// <summary>This method adjusts the index "pixel" around local maxima
        /// in the histogram to eliminate steep slopes in the histogram curve.
        /// </summary>
        private void GetNearestValue(int pixel)
        {
            // If the scan runs off an end without finding a non-baseline point, that side counts
            // as not found. If neither side finds one, XValue stays at the hovered index.
            bool foundleft = false, foundright = false;
            int leftpixel = 0, rightpixel = 0;
            uint dimValue = 0;

            XValue = pixel;

            if ((currentFrame != null) && (HistogramPoints.Count > pixel))
            {
                // The image and ratio curves use different baselines for the count fallback: the
                // image's dimmest value or the ratio's least index.
                if (TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                {
                    if (imageStatistics != null)
                    {
                        dimValue = imageStatistics.Dimmest.Value;
                    }
                }
                else   // it's a ratio histogram
                {
                    dimValue = (uint)RatioLeastIndex;
                }

                XValue = pixel;
                if ((HistogramPoints[pixel].Y == 0) || (HistogramPoints[pixel].Y == HistogramPoints[0].Y))
                {
                    int scape1 = pixel;
                    // The loop condition is evaluated before each index is read, which keeps
                    // scape1 from reading below 0.
                    while ((scape1 >= 0) && (HistogramPoints[0].Y - HistogramPoints[scape1].Y == 0))
                    {
                        scape1--;
                    }
                    foundleft = scape1 >= 0;
                    leftpixel = scape1;

                    int scape2 = pixel;
                    while ((scape2 < HistogramPoints.Count) && (HistogramPoints[0].Y - HistogramPoints[scape2].Y == 0))
                    {
                        scape2++;
                    }
                    foundright = scape2 < HistogramPoints.Count;
                    rightpixel = scape2;

                    if (foundleft && foundright)
                    {
                        if ((pixel - leftpixel) < (rightpixel - pixel)) XValue = leftpixel;
                        else XValue = rightpixel;
                    }
                    else if (foundleft) XValue = leftpixel;
                    else if (foundright) XValue = rightpixel;

                    pixel = XValue;
                }   // end if y==0 or y==y[0]

                // Index 0 is the opening baseline point, not data, so it is moved to index 1
                // whenever one exists.
                if ((pixel == 0) && (HistogramPoints.Count > 1))
                {
                    pixel++;
                }

                // now determine the count at the X value
                if ((imageStatistics != null) && (imageStatistics.HistogramData != null) && (pixel < imageStatistics.HistogramData.Length))
                {
                    XCount = TitleText.Equals(IMAGE_HISTOGRAM_TITLE) ? (int)(Math.Floor(imageStatistics.HistogramData[pixel])) : imageStatistics.HistogramData[pixel];
                }
                else if (pixel == 0)
                {
                    XCount = (int)(HistogramPoints[0].Y);
                }
                else
                {
                    // Fallback that reconstructs the count from the plotted Y (baseline - Y) and
                    // offsets it by dimValue.
                    XCount = (int)Math.Floor(HistogramPoints[0].Y - (HistogramPoints[pixel].Y - dimValue));
                }

                // round the X value
                XValue = (int)HistogramPoints[pixel].X;
            }
        }   // end of GetNearestValue

        /// <summary>Asks for a file name and writes the displayed curve to it as CSV: the title
        /// on the first line, then one "x,y" line per value, y being the height of the curve
        /// above its baseline as drawn (the count of a histogram, log-scaled when the log scale
        /// is on).
        /// </summary>
        public void SaveDataToCSVFile()
        {
            if ((HistogramPoints == null) || (HistogramPoints.Count == 0))
            {
                MessageBox.Show("There is no histogram data to save.");
                return;
            }
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "CSV Files (*.csv)|*.csv|All Files |*";
            dlg.FileName = TitleText;
            if (dlg.ShowDialog() == true)
            {
                double baseline = HistogramPoints[0].Y;
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(dlg.FileName))
                {
                    writer.WriteLine(TitleText);
                    // The opening baseline point shares its x with the next point, which holds the
                    // height, and the closing baseline point after the last value is left out.
                    for (int i = 0; i < HistogramPoints.Count - 1; i++)
                    {
                        if (HistogramPoints[i].X != HistogramPoints[i + 1].X)
                        {
                            writer.WriteLine(HistogramPoints[i].X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                                (baseline - HistogramPoints[i].Y).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
        }

        /// <summary>Takes the panel's value indicator, which OnMouseMove then places on the
        /// hovered point of the curve.
        /// </summary>
        public void SetEllipse(System.Windows.Shapes.Ellipse ellipse)
        {
            valueIndicator = ellipse;
        }

        /// <summary>Moves the spot given by "currentRegion" onto the currently
        /// displayed frame and calculates the histogram of the pixels under the spot.
        /// </summary>
        public void SetHistogramRegion()
        {
            // Reuses the last stored region; a region with no area means the whole frame.
            SetHistogramRegion(currentRegion);
        }   // end of SetHistogramRegion

        /// <summary>Same as SetHistogramRegion(), with the dummy-pixel layout given by the
        /// caller.
        /// </summary>
        public void SetHistogramRegion(int PreDummyPixelNum, int PreDummyRows, bool showDummys)
        {
            SetHistogramRegion(currentRegion, PreDummyPixelNum, PreDummyRows, showDummys);
        }

        /// <summary>Same as the four-argument form, with the dummy-pixel layout the viewer uses:
        /// the display camera's pre-dummy pixels, the shown frame's pre-dummy rows and the
        /// manager's image-and-dummy-data setting.
        /// </summary>
        public void SetHistogramRegion(Int32Rect Region)
        {
            FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
            SetHistogramRegion(Region, fliProCameraManager.DisplayCamera.PreDummyPixelNum,
                currentFrame?.FrameMetaData?.PreDummyRows ?? 0, fliProCameraManager.ImageAndDummyData);
        }

        /// <summary>Moves the spot given by "Region" onto the currently
        /// displayed frame and calculates the histogram of the pixels under the 
        /// spot.
        /// </summary>
        /// <param name="Region">The area under which the histogram is to be
        /// calculated.</param>
        /// <param name="PreDummyPixelNum">The dummy pixels at the start of each row.</param>
        /// <param name="PreDummyRows">The dummy rows at the start of the frame.</param>
        /// <param name="showDummys">True when the image is shown with its dummy data.</param>
        public void SetHistogramRegion(Int32Rect Region, int PreDummyPixelNum, int PreDummyRows, bool showDummys)
        {
            FliProFrameMetadata fmd = null;
            ImageStatistics imgstat = null;
            ushort UCutoff = 0, LCutoff = 0;

            // Save the region for later use.
            currentRegion = Region;

            // check again that the frame is valid
            if ((currentFrame != null) && (IsActive))
            {
                fmd = currentFrame.FrameMetaData;
                // A region with area analyses only that rectangle. A region with no area falls
                // through to whole-frame statistics for the selected plane.
                if (Region.HasArea)
                {
                    // this region is known to be valid
                    PlaneInfo pi = new PlaneInfo();
                    pi.Resolution = new IntSize();
                    pi.Resolution.Height = currentFrame.FrameAreaWH.H;
                    // The plane width depends on ImageType, while the height always comes from the
                    // frame area.
                    pi.Resolution.Width = currentFrame.GetPixelArrayWidth(ImageType);
                    pi.Data = currentFrame.GetPixelArray(ImageType);
                    pi.ArrayOffset = new IntPoint();
                    pi.ArrayOffset.X = 0;
                    pi.ArrayOffset.Y = 0;
                    // if there are no stats, create an array
                    if (currentFrame.ActiveImageStatistics == null)
                    {
                        imgstat = new ImageStatistics();
                        imgstat.Info = pi;
                        imgstat.DiscardPixels = 0;
                        imgstat.DataDiscard = false;
                        imgstat.LDCutoff = 0;
                        imgstat.UDCutoff = 0;
                    }
                    else
                    {
                        imgstat = currentFrame.ActiveImageStatistics;
                    }
                    imgstat.Info = pi;
                }
                else
                {
                    // The curve is cleared before the whole-frame analysis so that a failed
                    // Analyze leaves an empty image curve rather than one from the previous
                    // region.
                    ImagePoints = new PointCollection();

                    switch (ImageType)
                    {
                        case FliFrame.FliImageType.HighGain:
                        case FliFrame.FliImageType.HighGainDummy:
                            imgstat = currentFrame.HighGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.LowGain:
                        case FliFrame.FliImageType.LowGainDummy:
                            imgstat = currentFrame.LowGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.MergedDummy:
                        case FliFrame.FliImageType.Merged:
                            imgstat = currentFrame.MergedImageStatistics;
                            break;
                    }   // end of select

                    // the default region is the whole image
                    Region = new Int32Rect(0, 0, currentFrame.GetPixelArrayWidth(ImageType), currentFrame.GetPixelArrayHeight(ImageType));

                    // set Info in the statistics objects, if needed.
                    if ((imgstat != null) && (imgstat.Info == null))
                    {
                        PlaneInfo pi = new PlaneInfo();
                        pi.Resolution = new IntSize();
                        pi.Resolution.Height = currentFrame.FrameAreaWH.H;
                        pi.Resolution.Width = currentFrame.GetPixelArrayWidth(ImageType);
                        pi.Data = currentFrame.GetPixelArray(ImageType);
                        pi.ArrayOffset = new IntPoint();
                        pi.ArrayOffset.X = 0;
                        pi.ArrayOffset.Y = 0;
                        imgstat.Info = pi;
                        switch (ImageType)
                        {
                            case FliFrame.FliImageType.HighGain:
                            case FliFrame.FliImageType.HighGainDummy:
                                currentFrame.HighGainImageStatistics.Info = pi;
                                break;
                            case FliFrame.FliImageType.LowGain:
                            case FliFrame.FliImageType.LowGainDummy:
                                currentFrame.LowGainImageStatistics.Info = pi;
                                break;
                            case FliFrame.FliImageType.MergedDummy:
                            case FliFrame.FliImageType.Merged:
                                currentFrame.MergedImageStatistics.Info = pi;
                                break;
                        }
                    }   // end if Info == null

                    // set the maximum and minimum values of the cutoff histogram
                    if ((fmd != null) && (imgstat != null))
                    {
                        // With absolute thresholds checked, the cutoffs shown come from the
                        // absolute thresholds instead of the computed UCutoff and LCutoff.
                        if (imgstat.UseAbsoluteThresholdsChecked)
                        {
                            UCutoff = (UInt16)imgstat.AbsoluteBrightestThreshold;
                            LCutoff = (UInt16)imgstat.AbsoluteDimmestThreshold;
                        }
                        else
                        {
                            UCutoff = imgstat.UCutoff;
                            LCutoff = imgstat.LCutoff;
                        }
                        // The raw extremes are divided by 16 under shifted averaging and then cast
                        // to int, so the axis limits are whole display units.
                        MaximumValue = currentFrame.FrameMetaData.UseShiftedAveraging ? (int)Math.Round((double)imgstat.Brightest.Value / 16, 1) : (int)imgstat.Brightest.Value;
                        MinimumValue = currentFrame.FrameMetaData.UseShiftedAveraging ? (int)Math.Round((double)imgstat.Dimmest.Value / 16, 1) : (int)imgstat.Dimmest.Value;
                        UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)UCutoff / 16, 1) : UCutoff;
                        LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)LCutoff / 16, 1) : LCutoff;

                        // adjust the region if discard pixels is checked.
                        if ((imgstat.DataDiscard)
                            && (Region.Width > imgstat.DiscardPixels * 2)
                            && (Region.Height > imgstat.DiscardPixels * 2))
                        {
                            Region = new Int32Rect(
                                imgstat.DiscardPixels,
                                imgstat.DiscardPixels,
                                Region.Width - (imgstat.DiscardPixels * 2),
                                Region.Height - (imgstat.DiscardPixels * 2));
                        }
                    }   // endif metadata and statistics not null
                }   // end else not hasarea

                // this call is safe because the class is guaranteed to exist
                if ((fmd != null) && (imgstat != null) && (imgstat.Analyze(Region, PreDummyPixelNum, PreDummyRows, showDummys)))
                {
                    // Cutoffs are read again after Analyze so that the displayed values come from
                    // the statistics just computed rather than the pre-analysis copy.
                    if (imgstat.UseAbsoluteThresholdsChecked)
                    {
                        UCutoff = (UInt16)imgstat.AbsoluteBrightestThreshold;
                        LCutoff = (UInt16)imgstat.AbsoluteDimmestThreshold;
                    }
                    else
                    {
                        UCutoff = imgstat.UCutoff;
                        LCutoff = imgstat.LCutoff;
                    }

                    // update frame cutoff statistics
                    currentFrame.ActiveImageStatistics = imgstat;

                    // determine values to display in textblocks.
                    MaximumValue = currentFrame.FrameMetaData.UseShiftedAveraging ? (int)Math.Round((double)imgstat.Brightest.Value / 16, 1) : (int)imgstat.Brightest.Value;
                    MinimumValue = currentFrame.FrameMetaData.UseShiftedAveraging ? (int)Math.Round((double)imgstat.Dimmest.Value / 16, 1) : (int)imgstat.Dimmest.Value;
                    UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)UCutoff / 16, 1) : UCutoff;
                    LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)LCutoff / 16, 1) : LCutoff;

                    double log10Factor = 0.0001;
                    double scaleFactor = 1;
                    double curValue;
                    bool firstPoint;

                    // Bins whose count is at or below 1/10000 of the mode count are treated as
                    // empty when trimming the plot range. A mode count of 50000 gives a threshold
                    // of 5, and any mode count under 10000 truncates to 0, so only truly empty
                    // bins are trimmed.
                    int threshold = (int)(imgstat.HistogramData[(int)imgstat.Mode] * log10Factor);
                    double maxValue = imgstat.HistogramData[(int)imgstat.Mode];
                    firstPoint = true;

                    if ((myHistogramSettings.IsUseLogScaleChecked) && (maxValue > 1))
                    {
                        scaleFactor = maxValue / Math.Log10(maxValue);
                    }

                    // plot the data over 5 pixels on either side of the first and last 
                    // non-zero count pixel
                    int fixdim1 = 0;
                    // Scans up from bin 0 for the first bin above the threshold. Indexing up to
                    // 65535 requires HistogramData to hold at least 65536 bins, one per 16-bit
                    // value.
                    while ((fixdim1 <= 65535) && ((int)imgstat.HistogramData[fixdim1] <= threshold))
                    {
                        fixdim1++;
                    }
                    int fixdim = fixdim1;
                    fixdim1 = 65535;
                    // Scans down from the top bin for the last bin above the threshold. Together
                    // with the upward scan, this gives the occupied span [fixdim, fixbright].
                    while ((fixdim1 >= 0) && ((int)imgstat.HistogramData[fixdim1] <= threshold))
                    {
                        fixdim1--;
                    }
                    int fixbright = fixdim1;
                    // If the trimmed span is 5 bins or less, the plot falls back to the full
                    // Dimmest..Brightest range so that a nearly flat image still gets a usable
                    // axis.
                    if ((fixdim + 5) >= fixbright)
                    {
                        fixdim = (int)imgstat.Dimmest.Value;
                        fixbright = (int)imgstat.Brightest.Value;
                    }
                    // The axis is padded by 5 raw bins on each side of the plotted span. With
                    // shifted averaging the raw values are 16x the displayed units, so (fixbright
                    // + 5) / 16 is rounded to one decimal: fixbright 1595 gives 100.0.
                    MaximumValue = currentFrame.FrameMetaData.UseShiftedAveraging ? Math.Round(((double)fixbright + 5) / 16, 1) : fixbright + 5;
                    // The lower padding is clamped at 0 so that a span starting near bin 0 never
                    // shows a negative axis minimum.
                    MinimumValue = Math.Max(0, currentFrame.FrameMetaData.UseShiftedAveraging ? Math.Round(((double)fixdim - 5) / 16, 1) : fixdim - 5);
                    RatioMaximum = imgstat.Brightest;
                    RatioMinimum = imgstat.Dimmest;
                    RatioMaximumText = RatioMaximum.Value.ToString("0");
                    RatioMinimumText = RatioMinimum.Value.ToString("0");

                    PointCollection curves = new PointCollection();
                    curValue = 0;
                    int i;
                    for (i = fixdim; i <= fixbright; i++)
                    {
                        curValue = imgstat.HistogramData[i];
                        if ((myHistogramSettings.IsUseLogScaleChecked) && (curValue > 0))
                        {
                            curValue = (scaleFactor) * Math.Log10(curValue);
                        }
                        // The first non-zero bin is preceded by a point on the baseline (Y =
                        // maxValue). This, together with the closing point after the loop, turns
                        // the curve into a closed shape that can be filled.
                        if ((firstPoint) && (curValue > 0))
                        {
                            curves.Add(new System.Windows.Point(i, maxValue));
                            firstPoint = false;
                        }
                        // Y is inverted (maxValue - count) because screen Y grows downward, so
                        // taller bins are drawn higher. A zero count sits on the baseline.
                        curves.Add(new System.Windows.Point(i, maxValue - curValue));
                    }	// end for pixels
                    // The closing point at i = fixbright + 1 returns the curve to the baseline.
                    // OnMouseMove clamps to Count - 2 so that this point is never hovered.
                    curves.Add(new System.Windows.Point(i, maxValue));
                    ImagePoints = curves;
                    // A histogram keeps no per-point values, so a profile's statistics are dropped
                    // and GetNearestValue reads the count from this curve.
                    imageStatistics = null;

                    // change the displayed histogram
                    SetHistogramPoints(ImagePoints, TitleText);

                    // set the max and min
                    uint max = imgstat.Brightest.Value > imgstat.Dimmest.Value ? imgstat.Brightest.Value : imgstat.Dimmest.Value;
                    uint min = max == imgstat.Brightest.Value ? imgstat.Dimmest.Value : imgstat.Brightest.Value;

                    // set the percentages
                    SetPixelPercents(fmd, fixdim, fixbright);
                    // The cutoff values are assigned last so that they win over any value set
                    // earlier in this method.
                    UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)UCutoff / 16, 1) : UCutoff;
                    LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)LCutoff / 16, 1) : LCutoff;
                }   // endif analyze
                // display the textblock values for this histogram.
                ForceStatisticsDisplay();

                // set the cutoffs for the frame.
                AdjustCutoffs(true);
            }   // end if histogram is active
        }   // end of SetHistogramRegion

        /// <summary>
        /// Analyses the region as column averages but plots the result as a value histogram under
        /// the image title. It does not check IsActive.
        /// </summary>
        public void SetHistogramRegionColAverage(Int32Rect Region)
        {
            FliProFrameMetadata fmd = null;
            ImageStatistics imgstat = null;

            // Save the region for later use.
            currentRegion = Region;

            // check again that the frame is valid
            if (currentFrame != null)
            {
                fmd = currentFrame.FrameMetaData;
                if (Region.HasArea)
                {
                    // this region is known to be valid
                    PlaneInfo pi = new PlaneInfo();
                    pi.Resolution = new IntSize();
                    pi.Resolution.Height = currentFrame.FrameAreaWH.H;
                    pi.Resolution.Width = currentFrame.GetPixelArrayWidth(ImageType);
                    pi.Data = currentFrame.GetPixelArray(ImageType);
                    pi.ArrayOffset = new IntPoint();
                    pi.ArrayOffset.X = 0;
                    pi.ArrayOffset.Y = 0;

                    // Always uses a new statistics object for a region with area, so the frame's
                    // stored cutoffs and discard settings are not used.
                    imgstat = new ImageStatistics();
                    imgstat.Info = pi;
                    imgstat.DiscardPixels = 0;
                    imgstat.DataDiscard = false;
                    imgstat.LDCutoff = 0;
                    imgstat.UDCutoff = 0;
                }
                else
                {
                    ImagePoints = new PointCollection();

                    switch (ImageType)
                    {
                        case FliFrame.FliImageType.HighGain:
                        case FliFrame.FliImageType.HighGainDummy:
                            imgstat = currentFrame.HighGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.LowGain:
                        case FliFrame.FliImageType.LowGainDummy:
                            imgstat = currentFrame.LowGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.MergedDummy:
                        case FliFrame.FliImageType.Merged:
                            imgstat = currentFrame.MergedImageStatistics;
                            break;
                    }   // end of select

                    // the default region is the whole image
                    Region = new Int32Rect(0, 0, currentFrame.GetPixelArrayWidth(ImageType), currentFrame.GetPixelArrayHeight(ImageType));

                    // set the maximum and minimum values of the cutoff histogram
                    if ((currentFrame != null) && (imgstat != null))
                    {
                        // The axis and cutoffs here are in raw units with no /16 scaling, unlike
                        // SetHistogramRegion.
                        MaximumValue = (int)imgstat.Brightest.Value;
                        MinimumValue = (int)imgstat.Dimmest.Value;
                        UpperValue = imgstat.UCutoff;
                        LowerValue = imgstat.LCutoff;
                    }   // endif FliFrame not null
                }   // end else not hasarea

                // this call is safe because the class is guaranteed to exist
                if ((fmd != null) && (imgstat != null) && (imgstat.AnalyzeAverageCol(Region)))
                {

                    // update frame cutoff statistics
                    currentFrame.ActiveImageStatistics = imgstat;

                    double log10Factor = 0.0001;
                    double scaleFactor = 1;
                    double curValue;
                    bool firstPoint;

                    int threshold = (int)(imgstat.HistogramData[(int)imgstat.Mode] * log10Factor);
                    double maxValue = imgstat.HistogramData[(int)imgstat.Mode];
                    firstPoint = true;

                    if ((myHistogramSettings.IsUseLogScaleChecked) && (maxValue > 1))
                    {
                        scaleFactor = maxValue / Math.Log10(maxValue);
                    }

                    // plot the data over 5 pixels on either side of the first and last 
                    // non-zero count pixel
                    int fixdim1 = 0;
                    while ((fixdim1 <= 65535) && ((int)imgstat.HistogramData[fixdim1] <= threshold))
                    {
                        fixdim1++;
                    }
                    int fixdim = fixdim1;
                    fixdim1 = 65535;
                    while ((fixdim1 >= 0) && ((int)imgstat.HistogramData[fixdim1] <= threshold))
                    {
                        fixdim1--;
                    }
                    int fixbright = fixdim1;
                    bool auto = false;
                    if ((fixdim + 5) >= fixbright)
                    {
                        fixdim = (int)imgstat.Dimmest.Value;
                        fixbright = (int)imgstat.Brightest.Value;
                        auto = true;
                    }
                    // No ±5 padding is applied here, unlike the full-region histogram, so the axis
                    // runs exactly over the plotted span.
                    MaximumValue = fixbright;
                    MinimumValue = Math.Max(0, fixdim);
                    RatioMaximum = imgstat.Brightest;
                    RatioMinimum = imgstat.Dimmest;
                    RatioMaximumText = RatioMaximum.Value.ToString("0");
                    RatioMinimumText = RatioMinimum.Value.ToString("0");

                    PointCollection curves = new PointCollection();
                    curValue = 0;
                    int i;
                    for (i = fixdim; i <= fixbright; i++)
                    {
                        curValue = imgstat.HistogramData[i];
                        if ((myHistogramSettings.IsUseLogScaleChecked) && (curValue > 0))
                        {
                            curValue = (scaleFactor) * Math.Log10(curValue);
                        }
                        if ((firstPoint) && (curValue > 0))
                        {
                            curves.Add(new System.Windows.Point(i, maxValue));
                            firstPoint = false;
                        }
                        curves.Add(new System.Windows.Point(i, maxValue - curValue));
                    }	// end for pixels
                    curves.Add(new System.Windows.Point(i, maxValue));
                    ImagePoints = curves;
                    imageStatistics = null;

                    // change the displayed histogram
                    SetHistogramPoints(ImagePoints, IMAGE_HISTOGRAM_TITLE);

                    // set the max and min
                    uint max = imgstat.Brightest.Value > imgstat.Dimmest.Value ? imgstat.Brightest.Value : imgstat.Dimmest.Value;
                    uint min = max == imgstat.Brightest.Value ? imgstat.Dimmest.Value : imgstat.Brightest.Value;

                    // set the percentages
                    SetPixelPercents(fmd, fixdim, fixbright);
                    // When the span fell back to Dimmest..Brightest, the cutoffs follow that span.
                    // Otherwise they come from the statistics object.
                    if (auto)
                    {
                        UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)fixbright / 16, 1) : fixbright;
                        LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)fixdim / 16, 1) : fixdim;
                    }
                    else
                    {
                        UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)imgstat.UCutoff / 16, 1) : imgstat.UCutoff;
                        LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)imgstat.LCutoff / 16, 1) : imgstat.LCutoff;
                    }

                }   // endif analyze

                // display the textblock values for this histogram.
                ForceStatisticsDisplay();

                // set the cutoffs for the frame.
                AdjustCutoffs(false);
            }   // end if frame is valid
        }   // end of SetHistogramRegionColAverage

        /// <summary>
        /// Row counterpart of SetHistogramRegionColAverage. The same rules apply: it needs no
        /// IsActive, uses raw axis units before the analysis, and has no axis padding.
        /// </summary>
        public void SetHistogramRegionRowAverage(Int32Rect Region)
        {
            FliProFrameMetadata fmd = null;
            ImageStatistics imgstat = null;

            // Save the region for later use.
            currentRegion = Region;

            // check again that the frame is valid
            if (currentFrame != null)
            {
                fmd = currentFrame.FrameMetaData;
                if (Region.HasArea)
                {
                    // this region is known to be valid
                    PlaneInfo pi = new PlaneInfo();
                    pi.Resolution = new IntSize();
                    pi.Resolution.Height = currentFrame.FrameAreaWH.H;
                    pi.Resolution.Width = currentFrame.GetPixelArrayWidth(ImageType);
                    pi.Data = currentFrame.GetPixelArray(ImageType);
                    pi.ArrayOffset = new IntPoint();
                    pi.ArrayOffset.X = 0;
                    pi.ArrayOffset.Y = 0;

                    imgstat = new ImageStatistics();
                    imgstat.Info = pi;
                    imgstat.DiscardPixels = 0;
                    imgstat.DataDiscard = false;
                    imgstat.LDCutoff = 0;
                    imgstat.UDCutoff = 0;
                }
                else
                {
                    ImagePoints = new PointCollection();

                    switch (ImageType)
                    {
                        case FliFrame.FliImageType.HighGain:
                        case FliFrame.FliImageType.HighGainDummy:
                            imgstat = currentFrame.HighGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.LowGain:
                        case FliFrame.FliImageType.LowGainDummy:
                            imgstat = currentFrame.LowGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.MergedDummy:
                        case FliFrame.FliImageType.Merged:
                            imgstat = currentFrame.MergedImageStatistics;
                            break;
                    }   // end of select

                    // the default region is the whole image
                    Region = new Int32Rect(0, 0, currentFrame.GetPixelArrayWidth(ImageType), currentFrame.GetPixelArrayHeight(ImageType));

                    // set the maximum and minimum values of the cutoff histogram
                    if ((currentFrame != null) && (imgstat != null))
                    {
                        MaximumValue = (int)imgstat.Brightest.Value;
                        MinimumValue = (int)imgstat.Dimmest.Value;
                        UpperValue = imgstat.UCutoff;
                        LowerValue = imgstat.LCutoff;
                    }   // endif FliFrame not null
                }   // end else not hasarea

                // this call is safe because the class is guaranteed to exist
                if ((fmd != null) && (imgstat != null) && (imgstat.AnalyzeAverageRow(Region)))
                {

                    // update frame cutoff statistics
                    currentFrame.ActiveImageStatistics = imgstat;

                    double log10Factor = 0.0001;
                    double scaleFactor = 1;
                    double curValue;
                    bool firstPoint;

                    int threshold = (int)(imgstat.HistogramData[(int)imgstat.Mode] * log10Factor);
                    double maxValue = imgstat.HistogramData[(int)imgstat.Mode];
                    firstPoint = true;

                    if ((myHistogramSettings.IsUseLogScaleChecked) && (maxValue > 1))
                    {
                        scaleFactor = maxValue / Math.Log10(maxValue);
                    }

                    // plot the data over 5 pixels on either side of the first and last 
                    // non-zero count pixel
                    int fixdim1 = 0;
                    while ((fixdim1 <= 65535) && ((int)imgstat.HistogramData[fixdim1] <= threshold))
                    {
                        fixdim1++;
                    }
                    int fixdim = fixdim1;
                    fixdim1 = 65535;
                    while ((fixdim1 >= 0) && ((int)imgstat.HistogramData[fixdim1] <= threshold))
                    {
                        fixdim1--;
                    }
                    int fixbright = fixdim1;
                    bool auto = false;
                    if ((fixdim + 5) >= fixbright)
                    {
                        fixdim = (int)imgstat.Dimmest.Value;
                        fixbright = (int)imgstat.Brightest.Value;
                        auto = true;
                    }
                    MaximumValue = fixbright;
                    MinimumValue = Math.Max(0, fixdim);
                    RatioMaximum = imgstat.Brightest;
                    RatioMinimum = imgstat.Dimmest;
                    RatioMaximumText = RatioMaximum.Value.ToString("0");
                    RatioMinimumText = RatioMinimum.Value.ToString("0");

                    PointCollection curves = new PointCollection();
                    curValue = 0;
                    int i;
                    for (i = fixdim; i <= fixbright; i++)
                    {
                        curValue = imgstat.HistogramData[i];
                        if ((myHistogramSettings.IsUseLogScaleChecked) && (curValue > 0))
                        {
                            curValue = (scaleFactor) * Math.Log10(curValue);
                        }
                        if ((firstPoint) && (curValue > 0))
                        {
                            curves.Add(new System.Windows.Point(i, maxValue));
                            firstPoint = false;
                        }
                        curves.Add(new System.Windows.Point(i, maxValue - curValue));
                    }	// end for pixels
                    curves.Add(new System.Windows.Point(i, maxValue));
                    ImagePoints = curves;
                    imageStatistics = null;

                    // change the displayed histogram
                    SetHistogramPoints(ImagePoints, IMAGE_HISTOGRAM_TITLE);

                    // set the max and min
                    uint max = imgstat.Brightest.Value > imgstat.Dimmest.Value ? imgstat.Brightest.Value : imgstat.Dimmest.Value;
                    uint min = max == imgstat.Brightest.Value ? imgstat.Dimmest.Value : imgstat.Brightest.Value;

                    // set the percentages
                    SetPixelPercents(fmd, fixdim, fixbright);
                    if (auto)
                    {
                        UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)fixbright / 16, 1) : fixbright;
                        LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)fixdim / 16, 1) : fixdim;
                    }
                    else
                    {
                        UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)imgstat.UCutoff / 16, 1) : imgstat.UCutoff;
                        LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)imgstat.LCutoff / 16, 1) : imgstat.LCutoff;
                    }
                }   // endif analyze

                // display the textblock values for this histogram.
                ForceStatisticsDisplay();

                // set the cutoffs for the frame.
                AdjustCutoffs(false);
            }   // end if frame is valid
        }   // end of SetHistogramRegionRowAverage

        /// <summary>
        /// Replots the whole-frame histogram from the statistics the selected plane already holds,
        /// without analysing again. currentRegion is read but then replaced by the full frame.
        /// </summary>
        public void SetHistogramRegionWithoutAnalyze()
        {

            FliProFrameMetadata fmd = null;
            ImageStatistics imgstat = null;
            Int32Rect Region = currentRegion;
            ushort UCutoff = 0, LCutoff = 0;

            // check again that the frame is valid
            if ((currentFrame != null))
            {
                fmd = currentFrame.FrameMetaData;
                ImagePoints = new PointCollection();

                switch (ImageType)
                {
                    case FliFrame.FliImageType.HighGain:
                    case FliFrame.FliImageType.HighGainDummy:
                        imgstat = currentFrame.HighGainImageStatistics;
                        break;
                    case FliFrame.FliImageType.LowGain:
                    case FliFrame.FliImageType.LowGainDummy:
                        imgstat = currentFrame.LowGainImageStatistics;
                        break;
                    case FliFrame.FliImageType.MergedDummy:
                    case FliFrame.FliImageType.Merged:
                        imgstat = currentFrame.MergedImageStatistics;
                        break;
                }   // end of select

                // the default region is the whole image
                Region = new Int32Rect(0, 0, currentFrame.GetPixelArrayWidth(ImageType), currentFrame.GetPixelArrayHeight(ImageType));

                // set the maximum and minimum values of the cutoff histogram
                if ((fmd != null) && (imgstat != null))
                {
                    if (imgstat.UseAbsoluteThresholdsChecked)
                    {
                        UCutoff = (UInt16)imgstat.AbsoluteBrightestThreshold;
                        LCutoff = (UInt16)imgstat.AbsoluteDimmestThreshold;
                    }
                    else
                    {
                        UCutoff = imgstat.UCutoff;
                        LCutoff = imgstat.LCutoff;
                    }

                    // update frame cutoff statistics
                    currentFrame.ActiveImageStatistics = imgstat;

                    // determine values to display in textblocks.
                    MaximumValue = fmd.UseShiftedAveraging ? (int)Math.Round((double)imgstat.Brightest.Value / 16, 1) : (int)imgstat.Brightest.Value;
                    MinimumValue = fmd.UseShiftedAveraging ? (int)Math.Round((double)imgstat.Dimmest.Value / 16, 1) : (int)imgstat.Dimmest.Value;
                    UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)UCutoff / 16, 1) : UCutoff;
                    LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)LCutoff / 16, 1) : LCutoff;

                    double log10Factor = 0.0001;
                    double scaleFactor = 1;
                    double curValue;
                    bool firstPoint;

                    int threshold = (int)(imgstat.HistogramData[(int)imgstat.Mode] * log10Factor);
                    double maxValue = imgstat.HistogramData[(int)imgstat.Mode];
                    firstPoint = true;

                    if ((myHistogramSettings.IsUseLogScaleChecked) && (maxValue > 1))
                    {
                        scaleFactor = maxValue / Math.Log10(maxValue);
                    }

                    // plot the data over 5 pixels on either side of the first and last 
                    // non-zero count pixel
                    int fixdim1 = 0;
                    while ((fixdim1 <= 65535) && ((int)imgstat.HistogramData[fixdim1] <= threshold))
                    {
                        fixdim1++;
                    }
                    int fixdim = fixdim1;
                    fixdim1 = 65535;
                    while ((fixdim1 >= 0) && ((int)imgstat.HistogramData[fixdim1] <= threshold))
                    {
                        fixdim1--;
                    }
                    int fixbright = fixdim1;
                    if ((fixdim + 5) >= fixbright)
                    {
                        fixdim = (int)imgstat.Dimmest.Value;
                        fixbright = (int)imgstat.Brightest.Value;
                    }
                    MaximumValue = fmd.UseShiftedAveraging ? Math.Round(((double)fixbright + 5) / 16, 1) : fixbright + 5;
                    MinimumValue = Math.Max(0, fmd.UseShiftedAveraging ? Math.Round(((double)fixdim - 5) / 16, 1) : fixdim - 5);

                    PointCollection curves = new PointCollection();
                    curValue = 0;
                    int i;
                    for (i = fixdim; i <= fixbright; i++)
                    {
                        curValue = imgstat.HistogramData[i];
                        if ((myHistogramSettings.IsUseLogScaleChecked) && (curValue > 0))
                        {
                            curValue = (scaleFactor) * Math.Log10(curValue);
                        }
                        if ((firstPoint) && (curValue > 0))
                        {
                            curves.Add(new System.Windows.Point(i, maxValue));
                            firstPoint = false;
                        }
                        curves.Add(new System.Windows.Point(i, maxValue - curValue));
                    }	// end for pixels
                    curves.Add(new System.Windows.Point(i, maxValue));
                    ImagePoints = curves;
                    imageStatistics = null;

                    // change the displayed histogram
                    SetHistogramPoints(ImagePoints, IMAGE_HISTOGRAM_TITLE);

                    // set the max and min
                    uint max = imgstat.Brightest.Value > imgstat.Dimmest.Value ? imgstat.Brightest.Value : imgstat.Dimmest.Value;
                    uint min = max == imgstat.Brightest.Value ? imgstat.Dimmest.Value : imgstat.Brightest.Value;

                    // set the percentages
                    SetPixelPercents(fmd, fixdim, fixbright);
                    UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)UCutoff / 16, 1) : UCutoff;
                    LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)LCutoff / 16, 1) : LCutoff;
                }   // endif metadata and statistics not null

                // display the textblock values for this histogram.
                ForceStatisticsDisplay();

                // set the cutoffs for the frame.
                AdjustCutoffs(false);
            }   // end if frame is valid
        }   // end of SetHistogramRegionWithoutAnalyze

        /// <summary>
        /// The settings are kept for later curve building, which reads IsUseLogScaleChecked without
        /// a null check. This must therefore run before any histogram is plotted. Only the frame's
        /// active statistics receive the values.
        /// </summary>
        public void SetHistogramSettings(FliProCamera.HistogramSettings histogramSettings)
        {
            myHistogramSettings = histogramSettings;

            if (currentFrame != null && currentFrame.ActiveImageStatistics != null)
            {
                currentFrame.ActiveImageStatistics.AbsoluteBrightestThreshold = histogramSettings.AbsoluteBrightestThreshold;
                currentFrame.ActiveImageStatistics.AbsoluteDimmestThreshold = histogramSettings.AbsoluteDimmestThreshold;
                currentFrame.ActiveImageStatistics.UDCutoff = histogramSettings.BrightestThreshold;
                currentFrame.ActiveImageStatistics.ContrastCurvePower = histogramSettings.ContrastCurvePower;
                currentFrame.ActiveImageStatistics.LDCutoff = histogramSettings.DimmestThreshold;
                // The edge discard count is narrowed to Int16, so values above 32767 do not fit.
                currentFrame.ActiveImageStatistics.DiscardPixels = (Int16)(histogramSettings.EdgeDiscardPixels);
                currentFrame.ActiveImageStatistics.DataDiscard = histogramSettings.IsDiscardPixelsChecked ? true : false;
                currentFrame.ActiveImageStatistics.UseLogScale = histogramSettings.IsUseLogScaleChecked ? true : false;
                currentFrame.ActiveImageStatistics.UseAbsoluteThresholdsChecked = histogramSettings.IsUseAbsoluteThresholdsChecked ? true : false;
                currentFrame.ActiveImageStatistics.SubtractOffset = histogramSettings.SubtractOffset;
            }
        }

        public void SetHistogramSingleLine(int x1, int y1, int x2, int y2, int PreDummyPixelNum, int PreDummyRows, bool showDummys)
        {
            FliProFrameMetadata fmd = null;
            ImageStatistics imgstat = null;
            Int32Rect Region;

            // check again that the frame is valid
            if (currentFrame != null)
            {
                fmd = currentFrame.FrameMetaData;

                // A vertical line is widened to a 2-pixel column and passed to the region
                // histogram. The endpoints are ordered so that the height is positive, and +1
                // makes both ends inclusive: y 10..14 gives height 5.
                if (x1 == x2)
                {
                    if (y1 > y2)
                    {
                        Region = new Int32Rect(x2, y2, 2, y1 - y2 + 1);
                    }
                    else
                    {
                        Region = new Int32Rect(x1, y1, 2, y2 - y1 + 1);
                    }
                    SetHistogramRegion(Region, PreDummyPixelNum, PreDummyRows, showDummys);
                }
                else if (y1 == y2)
                {
                    if (x1 > x2)
                    {
                        Region = new Int32Rect(x2, y2, x1 - x2 + 1, 2);
                    }
                    else
                    {
                        Region = new Int32Rect(x1, y1, x2 - x1 + 1, 2);
                    }
                    SetHistogramRegion(Region, PreDummyPixelNum, PreDummyRows, showDummys);
                }
                else
                {
                    // A diagonal line is rasterised into the pixel positions it crosses, and only
                    // those pixels are analysed.
                    List<System.Windows.Point> singlePoints = GetPoints(new System.Windows.Point(x1, y1), new System.Windows.Point(x2, y2));

                    PlaneInfo pi = new PlaneInfo();
                    pi.Resolution = new IntSize();
                    pi.Resolution.Height = currentFrame.FrameAreaWH.H;
                    pi.Resolution.Width = currentFrame.GetPixelArrayWidth(ImageType);
                    pi.Data = currentFrame.GetPixelArray(ImageType);
                    pi.ArrayOffset = new IntPoint();
                    pi.ArrayOffset.X = 0;
                    pi.ArrayOffset.Y = 0;

                    imgstat = new ImageStatistics();
                    imgstat.Info = pi;
                    imgstat.DiscardPixels = 0;
                    imgstat.DataDiscard = false;
                    imgstat.LDCutoff = 0;
                    imgstat.UDCutoff = 0;

                    // update frame cutoff statistics
                    currentFrame.ActiveImageStatistics = imgstat;

                    // this call is safe because the class is guaranteed to exist
                    if ((fmd != null) && (imgstat != null) && (imgstat.AnalyzeSingleLine(singlePoints)))
                    {
                        double scaleFactor = 1;
                        double curValue;
                        bool firstPoint;

                        double maxValue = imgstat.HistogramData[(int)imgstat.Mode];
                        firstPoint = true;

                        if ((myHistogramSettings.IsUseLogScaleChecked) && (maxValue > 1))
                        {
                            scaleFactor = maxValue / Math.Log10(maxValue);
                        }


                        // plot the data between the first and last
                        // non-zero count pixel
                        int fixdim1 = 0;
                        // The threshold here is 0, so only empty bins are trimmed from the line
                        // histogram.
                        while ((fixdim1 <= 65535) && ((int)imgstat.HistogramData[fixdim1] <= 0))
                        {
                            fixdim1++;
                        }
                        int fixdim = fixdim1;
                        fixdim1 = 65535;
                        while ((fixdim1 >= 0) && ((int)imgstat.HistogramData[fixdim1] <= 0))
                        {
                            fixdim1--;
                        }
                        int fixbright = fixdim1;
                        bool auto = false;
                        if ((fixdim + 5) >= fixbright)
                        {
                            fixdim = (int)imgstat.Dimmest.Value;
                            fixbright = (int)imgstat.Brightest.Value;
                            auto = true;
                        }
                        MaximumValue = fixbright;
                        MinimumValue = Math.Max(0, fixdim);
                        RatioMaximum = imgstat.Brightest;
                        RatioMinimum = imgstat.Dimmest;
                        RatioMaximumText = RatioMaximum.Value.ToString("0");
                        RatioMinimumText = RatioMinimum.Value.ToString("0");

                        PointCollection curves = new PointCollection();
                        curValue = 0;
                        int i;
                        for (i = fixdim; i <= fixbright; i++)
                        {
                            curValue = imgstat.HistogramData[i];
                            if ((myHistogramSettings.IsUseLogScaleChecked) && (curValue > 0))
                            {
                                curValue = (scaleFactor) * Math.Log10(curValue);
                            }
                            if ((firstPoint) && (curValue > 0))
                            {
                                curves.Add(new System.Windows.Point(i, maxValue));
                                firstPoint = false;
                            }
                            curves.Add(new System.Windows.Point(i, maxValue - curValue));
                        }	// end for pixels
                        curves.Add(new System.Windows.Point(i, maxValue));
                        ImagePoints = curves;
                        imageStatistics = null;

                        // change the displayed histogram
                        SetHistogramPoints(ImagePoints, IMAGE_HISTOGRAM_TITLE);

                        // set the max and min
                        uint max = imgstat.Brightest.Value > imgstat.Dimmest.Value ? imgstat.Brightest.Value : imgstat.Dimmest.Value;
                        uint min = max == imgstat.Brightest.Value ? imgstat.Dimmest.Value : imgstat.Brightest.Value;

                        // set the percentages
                        SetPixelPercents(fmd, fixdim, fixbright);
                        if (auto)
                        {
                            UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)fixbright / 16, 1) : fixbright;
                            LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)fixdim / 16, 1) : fixdim;
                        }
                        else
                        {
                            UpperValue = fmd.UseShiftedAveraging ? Math.Round((double)imgstat.UCutoff / 16, 1) : imgstat.UCutoff;
                            LowerValue = fmd.UseShiftedAveraging ? Math.Round((double)imgstat.LCutoff / 16, 1) : imgstat.LCutoff;
                        }
                    }   // endif analyze

                    // display the textblock values for this histogram.
                    ForceStatisticsDisplay();

                    // set the cutoffs for the frame.
                    AdjustCutoffs(false);
                }
            }   // end if frame is valid

        } // end of SetHistogramSingleLine

        /// <summary>
        /// Re-applies the current frame. The frame is only stored; nothing is recomputed until a
        /// region method is called.
        /// </summary>
        public void SetImageFrame()
        {
            SetImageFrame(currentFrame);
        }   // end of SetImageFrame

        public void SetImageFrame(FliFrame frame)
        {
            // save the frame
            currentFrame = frame;
        }   // end of SetImageFrame

        /// <summary>
        /// Plots pixel values along the region as a profile. X is the position along the line, and
        /// Y is the pixel value rather than a count.
        /// </summary>
        public void SetProfileRegion(Int32Rect Region, int lineLength)
        {
            FliProFrameMetadata fmd = null;
            ImageStatistics imgstat = null;

            // Save the region for later use.
            currentRegion = Region;

            // check again that the frame is valid
            if (currentFrame != null)
            {
                fmd = currentFrame.FrameMetaData;
                if (Region.HasArea)
                {
                    // this region is known to be valid
                    PlaneInfo pi = new PlaneInfo();
                    pi.Resolution = new IntSize();
                    pi.Resolution.Height = currentFrame.FrameAreaWH.H;
                    pi.Resolution.Width = currentFrame.GetPixelArrayWidth(ImageType);
                    pi.Data = currentFrame.GetPixelArray(ImageType);
                    pi.ArrayOffset = new IntPoint();
                    pi.ArrayOffset.X = 0;
                    pi.ArrayOffset.Y = 0;

                    imgstat = new ImageStatistics();
                    imgstat.Info = pi;
                    imgstat.DiscardPixels = 0;
                    imgstat.DataDiscard = false;
                    imgstat.LDCutoff = 0;
                    imgstat.UDCutoff = 0;
                }
                else
                {
                    ImagePoints = new PointCollection();

                    switch (ImageType)
                    {
                        case FliFrame.FliImageType.HighGain:
                        case FliFrame.FliImageType.HighGainDummy:
                            imgstat = currentFrame.HighGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.LowGain:
                        case FliFrame.FliImageType.LowGainDummy:
                            imgstat = currentFrame.LowGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.MergedDummy:
                        case FliFrame.FliImageType.Merged:
                            imgstat = currentFrame.MergedImageStatistics;
                            break;
                    }   // end of select

                    // the default region is the whole image
                    Region = new Int32Rect(0, 0, currentFrame.GetPixelArrayWidth(ImageType), currentFrame.GetPixelArrayHeight(ImageType));

                    // set the image statistics
                    currentFrame.ActiveImageStatistics = imgstat;

                    // set the maximum and minimum values of the cutoff histogram
                    if (imgstat != null)
                    {
                        MaximumValue = (int)imgstat.Brightest.Value;
                        MinimumValue = (int)imgstat.Dimmest.Value;
                        UpperValue = imgstat.UCutoff;
                        LowerValue = imgstat.LCutoff;

                        // adjust the region if discard pixels is checked.
                        if ((imgstat.DataDiscard)
                            && (Region.Width > imgstat.DiscardPixels * 2)
                            && (Region.Height > imgstat.DiscardPixels * 2))
                        {
                            Region = new Int32Rect(
                                imgstat.DiscardPixels,
                                imgstat.DiscardPixels,
                                Region.Width - (imgstat.DiscardPixels * 2),
                                Region.Height - (imgstat.DiscardPixels * 2));
                        }
                    }   // endif ImageStatistics not null
                }   // end else not hasarea

                // this call is safe because the class is guaranteed to exist
                if ((imgstat != null) && (imgstat.AnalyzeProfile(Region, lineLength)))
                {
                    // The profile's vertical range is padded by 10% of the value range on each
                    // side. For example, Dimmest 100 and Brightest 200 give offset 10, plot height
                    // 110 and floor 90.
                    double max = imgstat.Brightest.Value;
                    double min = imgstat.Dimmest.Value;
                    double offset = (max - min) * 0.1;
                    bool firstPoint = true;
                    PointCollection curves = new PointCollection();
                    double curValue = 0;
                    int pixelIndex = 0;
                    // Stored so that GetNearestValue can read exact profile values for the hover
                    // readout.
                    imageStatistics = imgstat;
                    RatioMaximum = imgstat.Brightest;
                    RatioMinimum = imgstat.Dimmest;
                    RatioMaximumText = RatioMaximum.Value.ToString("0");
                    RatioMinimumText = RatioMinimum.Value.ToString("0");

                    max = max - min + offset;
                    min = min - offset;

                    for (pixelIndex = 0; pixelIndex < imgstat.HistogramData.Length; pixelIndex++)
                    {
                        curValue = imgstat.HistogramData[pixelIndex];
                        if ((firstPoint) && (curValue > 0))
                        {
                            curves.Add(new System.Windows.Point(pixelIndex, max));
                            firstPoint = false;
                        }
                        // Values are measured up from the padded floor. Using the example above,
                        // value 200 is drawn at Y = 0 (top) and 100 at Y = 100. Anything below the
                        // floor is drawn on the baseline.
                        if (curValue >= min)
                        {
                            curves.Add(new System.Windows.Point(pixelIndex, max - (curValue - min)));
                        }
                        else
                        {
                            curves.Add(new System.Windows.Point(pixelIndex, max));
                        }
                    }	// end for pixels
                    curves.Add(new System.Windows.Point(pixelIndex, max));
                    ImagePoints = curves;

                    SetHistogramPoints(ImagePoints, TitleText);

                    uint fmax = imgstat.Brightest.Value > imgstat.Dimmest.Value ? imgstat.Brightest.Value : imgstat.Dimmest.Value;
                    uint fmin = fmax == imgstat.Brightest.Value ? imgstat.Dimmest.Value : imgstat.Brightest.Value;

                    // set the percentages
                    SetPixelPercents(fmd, 0, imgstat.HistogramData.Length);
                    UpperValue = imgstat.UCutoff;
                    LowerValue = imgstat.LCutoff;
                    // The axis limits are set to the stored cutoffs, not to positions along the
                    // line.
                    MaximumValue = UpperValue;
                    MinimumValue = LowerValue;

                }   // endif analyze

                // display the textblock values for this histogram.
                ForceStatisticsDisplay();

                // set the cutoffs for the frame.
                AdjustCutoffs(false);
            }   // end if frame is valid
        }   // end of SetProfileRegion

        /// <summary>
        /// Column-average profile. X is the image column, so the data index is offset by Region.X.
        /// </summary>
        public void SetProfileRegionColAverage(Int32Rect Region, int lineLength, int scaleFactor)
        {
            FliProFrameMetadata fmd = null;
            ImageStatistics imgstat = null;

            // Save the region for later use.
            currentRegion = Region;

            // check again that the frame is valid
            if (currentFrame != null)
            {
                fmd = currentFrame.FrameMetaData;
                if (Region.HasArea)
                {
                    // this region is known to be valid
                    PlaneInfo pi = new PlaneInfo();
                    pi.Resolution = new IntSize();
                    pi.Resolution.Height = currentFrame.FrameAreaWH.H;
                    pi.Resolution.Width = currentFrame.GetPixelArrayWidth(ImageType);
                    pi.Data = currentFrame.GetPixelArray(ImageType);
                    pi.ArrayOffset = new IntPoint();
                    pi.ArrayOffset.X = 0;
                    pi.ArrayOffset.Y = 0;

                    imgstat = new ImageStatistics();
                    imgstat.Info = pi;
                    imgstat.DiscardPixels = 0;
                    imgstat.DataDiscard = false;
                    imgstat.LDCutoff = 0;
                    imgstat.UDCutoff = 0;
                }
                else
                {
                    ImagePoints = new PointCollection();

                    switch (ImageType)
                    {
                        case FliFrame.FliImageType.HighGain:
                        case FliFrame.FliImageType.HighGainDummy:
                            imgstat = currentFrame.HighGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.LowGain:
                        case FliFrame.FliImageType.LowGainDummy:
                            imgstat = currentFrame.LowGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.MergedDummy:
                        case FliFrame.FliImageType.Merged:
                            imgstat = currentFrame.MergedImageStatistics;
                            break;
                    }   // end of select

                    // the default region is the whole image
                    Region = new Int32Rect(0, 0, currentFrame.GetPixelArrayWidth(ImageType), currentFrame.GetPixelArrayHeight(ImageType));

                    // set the maximum and minimum values of the cutoff histogram
                    if (imgstat != null)
                    {
                        MaximumValue = (int)imgstat.Brightest.Value;
                        MinimumValue = (int)imgstat.Dimmest.Value;
                        UpperValue = imgstat.UCutoff;
                        LowerValue = imgstat.LCutoff;
                    }   // endif ImageStatistics not null
                }   // end else not hasarea

                // this call is safe because the class is guaranteed to exist
                if ((imgstat != null) && (imgstat.AnalyzeAverageColProfile(Region, lineLength, scaleFactor)))
                {
                    currentFrame.ActiveImageStatistics = imgstat;
                    double max = imgstat.Brightest.Value;
                    double min = imgstat.Dimmest.Value;
                    double offset = (max - min) * 0.1;
                    bool firstPoint = true;
                    double curValue = 0;
                    PointCollection curves = new PointCollection();
                    int pixelIndex = 0;
                    imageStatistics = imgstat;
                    RatioMaximum = imgstat.Brightest;
                    RatioMinimum = imgstat.Dimmest;
                    RatioMaximumText = RatioMaximum.Value.ToString("0");
                    RatioMinimumText = RatioMinimum.Value.ToString("0");

                    max = max - min + offset;
                    min = min - offset;

                    // Points are drawn at the absolute column (Region.X + k), while the data is
                    // read at k.
                    for (pixelIndex = Region.X; pixelIndex < Region.X + Region.Width; pixelIndex++)
                    {
                        curValue = imgstat.HistogramData[pixelIndex - Region.X];
                        if ((firstPoint) && (curValue > 0))
                        {
                            curves.Add(new System.Windows.Point(pixelIndex, max));
                            firstPoint = false;
                        }
                        if (curValue >= min)
                        {
                            curves.Add(new System.Windows.Point(pixelIndex, max - (curValue - min)));
                        }
                        else
                        {
                            curves.Add(new System.Windows.Point(pixelIndex, max));
                        }
                    }	// end for pixels
                    curves.Add(new System.Windows.Point(pixelIndex, max));
                    ImagePoints = curves;

                    SetHistogramPoints(ImagePoints, TitleText);

                    SetPixelPercents(fmd, Region.X, Region.X + Region.Width - 1);

                    // The axis runs over the inclusive column range. For example, X = 10 and Width
                    // = 100 give 10..109.
                    UpperValue = Region.X + Region.Width - 1;
                    LowerValue = Region.X;
                    MaximumValue = UpperValue;
                    MinimumValue = LowerValue;
                }   // endif analyze

                // display the textblock values for this histogram.
                ForceStatisticsDisplay();

                // set the cutoffs for the frame.
                AdjustCutoffs(false);
            }   // end if frame is valid
        }   // end of SetProfileRegionColAverage

        /// <summary>
        /// Row-average profile. X is the image row, offset by Region.Y, with the same plotting
        /// rules as the column version.
        /// </summary>
        public void SetProfileRegionRowAverage(Int32Rect Region, int lineLength, int scaleFactor)
        {
            FliProFrameMetadata fmd = null;
            ImageStatistics imgstat = null;

            // Save the region for later use.
            currentRegion = Region;

            // check again that the frame is valid
            if (currentFrame != null)
            {
                fmd = currentFrame.FrameMetaData;
                if (Region.HasArea)
                {
                    // this region is known to be valid
                    PlaneInfo pi = new PlaneInfo();
                    pi.Resolution = new IntSize();
                    pi.Resolution.Height = currentFrame.FrameAreaWH.H;
                    pi.Resolution.Width = currentFrame.GetPixelArrayWidth(ImageType);
                    pi.Data = currentFrame.GetPixelArray(ImageType);
                    pi.ArrayOffset = new IntPoint();
                    pi.ArrayOffset.X = 0;
                    pi.ArrayOffset.Y = 0;

                    imgstat = new ImageStatistics();
                    imgstat.Info = pi;
                    imgstat.DiscardPixels = 0;
                    imgstat.DataDiscard = false;
                    imgstat.LDCutoff = 0;
                    imgstat.UDCutoff = 0;
                }
                else
                {
                    ImagePoints = new PointCollection();

                    switch (ImageType)
                    {
                        case FliFrame.FliImageType.HighGain:
                        case FliFrame.FliImageType.HighGainDummy:
                            imgstat = currentFrame.HighGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.LowGain:
                        case FliFrame.FliImageType.LowGainDummy:
                            imgstat = currentFrame.LowGainImageStatistics;
                            break;
                        case FliFrame.FliImageType.MergedDummy:
                        case FliFrame.FliImageType.Merged:
                            imgstat = currentFrame.MergedImageStatistics;
                            break;
                    }   // end of select

                    // the default region is the whole image
                    Region = new Int32Rect(0, 0, currentFrame.GetPixelArrayWidth(ImageType), currentFrame.GetPixelArrayHeight(ImageType));

                    // set the maximum and minimum values of the cutoff histogram
                    if (imgstat != null)
                    {
                        MaximumValue = (int)imgstat.Brightest.Value;
                        MinimumValue = (int)imgstat.Dimmest.Value;
                        UpperValue = imgstat.UCutoff;
                        LowerValue = imgstat.LCutoff;
                    }   // endif ImageStatistics not null
                }   // end else not hasarea

                // this call is safe because the class is guaranteed to exist
                if ((imgstat != null) && (imgstat.AnalyzeAverageRowProfile(Region, lineLength, scaleFactor)))
                {
                    currentFrame.ActiveImageStatistics = imgstat;
                    double max = imgstat.Brightest.Value;
                    double min = imgstat.Dimmest.Value;
                    double offset = (max - min) * 0.1;
                    bool firstPoint = true;
                    PointCollection curves = new PointCollection();
                    double curValue = 0;
                    int pixelIndex = 0;
                    imageStatistics = imgstat;
                    RatioMaximum = imgstat.Brightest;
                    RatioMinimum = imgstat.Dimmest;
                    RatioMaximumText = RatioMaximum.Value.ToString("0");
                    RatioMinimumText = RatioMinimum.Value.ToString("0");

                    max = max - min + offset;
                    min = min - offset;

                    for (pixelIndex = Region.Y; pixelIndex < Region.Y + Region.Height; pixelIndex++)
                    {
                        curValue = imgstat.HistogramData[pixelIndex - Region.Y];
                        if ((firstPoint) && (curValue > 0))
                        {
                            curves.Add(new System.Windows.Point(pixelIndex, max));
                            firstPoint = false;
                        }
                        if (curValue >= min)
                        {
                            curves.Add(new System.Windows.Point(pixelIndex, max - (curValue - min)));
                        }
                        else
                        {
                            curves.Add(new System.Windows.Point(pixelIndex, max));
                        }
                    }	// end for pixels
                    curves.Add(new System.Windows.Point(pixelIndex, max));
                    ImagePoints = curves;

                    SetHistogramPoints(ImagePoints, TitleText);

                    // set the percentages
                    SetPixelPercents(fmd, Region.Y, Region.Y + Region.Height - 1);

                    // Inclusive row range: Y = 5 and Height = 50 give 5..54.
                    UpperValue = Region.Y + Region.Height - 1;
                    LowerValue = Region.Y;
                    MaximumValue = UpperValue;
                    MinimumValue = LowerValue;
                }   // endif analyze

                // display the textblock values for this histogram.
                ForceStatisticsDisplay();

                // set the cutoffs for the frame.
                AdjustCutoffs(false);
            }   // end if frame is valid
        }   // end of SetProfileRegionRowAverage

        /// <summary>
        /// Profile counterpart of SetHistogramSingleLine. Vertical and horizontal lines become
        /// 2-pixel regions, with the line length passed as their height or width.
        /// </summary>
        public void SetProfileSingleLine(int x1, int y1, int x2, int y2)
        {
            FliProFrameMetadata fmd = null;
            ImageStatistics imgstat = null;
            Int32Rect Region;

            // check again that the frame is valid
            if (currentFrame != null)
            {
                fmd = currentFrame.FrameMetaData;

                if (x1 == x2)
                {
                    if (y1 > y2)
                    {
                        Region = new Int32Rect(x2, y2, 2, y1 - y2 + 1);
                    }
                    else
                    {
                        Region = new Int32Rect(x1, y1, 2, y2 - y1 + 1);
                    }
                    SetProfileRegion(Region, Region.Height);
                }
                else if (y1 == y2)
                {
                    if (x1 > x2)
                    {
                        Region = new Int32Rect(x2, y2, x1 - x2 + 1, 2);
                    }
                    else
                    {
                        Region = new Int32Rect(x1, y1, x2 - x1 + 1, 2);
                    }
                    SetProfileRegion(Region, Region.Width);
                }
                else
                {
                    List<System.Windows.Point> singlePoints = GetPoints(new System.Windows.Point(x1, y1), new System.Windows.Point(x2, y2));

                    PlaneInfo pi = new PlaneInfo();
                    pi.Resolution = new IntSize();
                    pi.Resolution.Height = currentFrame.FrameAreaWH.H;
                    pi.Resolution.Width = currentFrame.GetPixelArrayWidth(ImageType);
                    pi.Data = currentFrame.GetPixelArray(ImageType);
                    pi.ArrayOffset = new IntPoint();
                    pi.ArrayOffset.X = 0;
                    pi.ArrayOffset.Y = 0;

                    imgstat = new ImageStatistics();
                    imgstat.Info = pi;
                    imgstat.DiscardPixels = 0;
                    imgstat.DataDiscard = false;
                    imgstat.LDCutoff = 0;
                    imgstat.UDCutoff = 0;

                    // this call is safe because the class is guaranteed to exist
                    if ((imgstat != null) && (imgstat.AnalyzeSingleLineProfile(singlePoints)))
                    {
                        // update frame cutoff statistics
                        currentFrame.ActiveImageStatistics = imgstat;

                        double max = imgstat.Brightest.Value;
                        double min = imgstat.Dimmest.Value;
                        double offset = (max - min) * 0.1;
                        bool firstPoint = true;
                        PointCollection curves = new PointCollection();
                        double curValue = 0;
                        int pixelIndex = 0;
                        imageStatistics = imgstat;
                        RatioMaximum = imgstat.Brightest;
                        RatioMinimum = imgstat.Dimmest;
                        RatioMaximumText = RatioMaximum.Value.ToString("0");
                        RatioMinimumText = RatioMinimum.Value.ToString("0");

                        max = max - min + offset;
                        min = min - offset;

                        for (pixelIndex = 0; pixelIndex < imgstat.HistogramData.Length; pixelIndex++)
                        {
                            curValue = imgstat.HistogramData[pixelIndex];
                            if ((firstPoint) && (curValue > 0))
                            {
                                curves.Add(new System.Windows.Point(pixelIndex, max));
                                firstPoint = false;
                            }
                            if (curValue >= min)
                            {
                                curves.Add(new System.Windows.Point(pixelIndex, max - (curValue - min)));
                            }
                            else
                            {
                                curves.Add(new System.Windows.Point(pixelIndex, max));
                            }
                        }	// end for pixels
                        curves.Add(new System.Windows.Point(pixelIndex, max));
                        ImagePoints = curves;

                        SetHistogramPoints(ImagePoints, TitleText);

                        uint fmax = imgstat.Brightest.Value > imgstat.Dimmest.Value ? imgstat.Brightest.Value : imgstat.Dimmest.Value;
                        uint fmin = fmax == imgstat.Brightest.Value ? imgstat.Dimmest.Value : imgstat.Brightest.Value;

                        // set the percentages
                        SetPixelPercents(fmd, 0, imgstat.HistogramData.Length);
                        UpperValue = imgstat.UCutoff;
                        LowerValue = imgstat.LCutoff;
                        MaximumValue = UpperValue;
                        MinimumValue = LowerValue;
                    }   // endif analyze

                    // display the textblock values for this histogram.
                    ForceStatisticsDisplay();

                    // set the cutoffs for the frame.
                    AdjustCutoffs(false);
                }
            }   // end if frame is valid

        }   // end of SetProfileSingleLine

        /// <summary>
        /// Ratio values are stored as indices in hundredths, so an index of 150 is labelled "1.50".
        /// ratioArray must cover leastIndex..greatestIndex.
        /// </summary>
        public void SetRatioPoints(int[] ratioArray, int leastIndex, int greatestIndex, int max)
        {
            PointCollection curves = new PointCollection();
            double curValue = 0;
            bool firstPoint = true;
            int curIndex = 0;

            RatioMinimumText = (((double)leastIndex) / 100).ToString("0.00");
            RatioMaximumText = (((double)greatestIndex) / 100).ToString("0.00");
            RatioLeastIndex = leastIndex;
            RatioGreatestIndex = greatestIndex;
            RatioMaxCount = max;

            for (curIndex = leastIndex; curIndex <= greatestIndex; curIndex++)
            {
                curValue = (double)ratioArray[curIndex];
                if ((firstPoint) && (curValue > 0))
                {
                    curves.Add(new System.Windows.Point(curIndex, max));
                    firstPoint = false;
                }
                // Same inverted layout as the image curve: max is the baseline, and counts rise
                // above it.
                curves.Add(new System.Windows.Point(curIndex, max - curValue));
            }	// end for pixels
            curves.Add(new System.Windows.Point(curIndex, max));

            RatioPoints = curves;
        }   // end SetRatioPoints

        /// <summary>
        /// Rasterises a line into integer pixel positions. Horizontal steps go left to right, with
        /// extra vertical steps added where the slope exceeds 1.
        /// </summary>
        public List<System.Windows.Point> GetPoints(System.Windows.Point p1, System.Windows.Point p2)
        {
            List<System.Windows.Point> points = new List<System.Windows.Point>();
            if (p1.X == p2.X)
            {
                // For a vertical line, points run only from p1.Y up to p2.Y.
                for (double i = p1.Y; i <= p2.Y; i++)
                {
                    System.Windows.Point vertical = new System.Windows.Point(p1.X, i);
                    points.Add(vertical);
                }
                return points;
            }

            // p2 is the right-most point; p1 is the left-most point
            if (p2.X < p1.X)
            {
                System.Windows.Point temp = p1;
                p1 = p2;
                p2 = temp;
            }

            double dx = p2.X - p1.X;       // find the slope: the change in X
            double dy = p2.Y - p1.Y;       // find the slope: the change in Y

            // delta starts at -1 and accumulates the slope per x step. Each time it reaches 0, y
            // moves one pixel and 1 is subtracted. With slope 2.5, the first column adds 2.5 and
            // moves y twice, leaving delta at -0.5.
            double delta = -1;   // the beginning of the line is treated as moving to the right
            double absSlope = Math.Abs(dy / dx);     // find the slope: the absolute change in Y per step in X
            double y = p1.Y;                    // set the first Y value = p1.Y
            for (double x = p1.X; x <= p2.X; x++)
            {  // move the line through the pixel band row by row.
                System.Windows.Point curPoint = new System.Windows.Point(x, y);
                points.Add(curPoint);
                delta += absSlope;   // the distance along the Y axis increases by the slope as we move along the X axis.
                while (delta >= 0)
                {	// if the absolute y distance is >= 1.0, we are in a new white box.
                    // add a new point to the list.
                    if (p1.Y > p2.Y)
                    {
                        y--;	// if the distance has crossed a box (-0.5, +0.5), move the Y up or down;
                    }
                    else
                    {
                        y++;
                    }
                    System.Windows.Point vpoint = new System.Windows.Point(x, y);
                    points.Add(vpoint);
                    delta -= 1.0;       // reset the beginning point in the next box.
                }	// end while
            }	// end for
            // The vertical steps can overshoot past p2 in the last column, so everything after p2
            // in the list is dropped.
            if (points.Last() != p2)
            {
                int removeIndex = points.IndexOf(p2);
                points.RemoveRange(removeIndex + 1, points.Count - removeIndex - 1);
            }
            return points;
        }   // end of GetPoints

        public void SwitchHistograms()
        {
            // Runs the switch through MvvmUtils.Invoke so that the bound point collections are
            // changed through that dispatcher helper.
            CalteBex.Mvvm.MvvmUtils.Invoke(new Action(() => { SwitchHistogramsInvoke(); }));
        }
        public void SwitchHistogramsInvoke()
        {
            // Toggles between the ratio and image curves according to the current title.
            if (TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
            {
                SetHistogramPoints(RatioPoints, RATIO_HISTOGRAM_TITLE);
            }
            else
            {
                SetHistogramPoints(ImagePoints, IMAGE_HISTOGRAM_TITLE);
            }
        }   // end of SwitchHistogramsInvoke

        /// <summary>
        /// Performs the same toggle directly, without going through MvvmUtils.Invoke.
        /// </summary>
        public void SwitchToRatioHistograms()
        {
            if (TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
            {
                SetHistogramPoints(RatioPoints, RATIO_HISTOGRAM_TITLE);
            }
            else
            {
                SetHistogramPoints(ImagePoints, IMAGE_HISTOGRAM_TITLE);
            }
        }   // end of SwitchToRatioHistograms

        #endregion Public Methods

        #region TextBlock properties
        // textblock properties and helper methods
        public string StandardDeviationText
        {
            get
            {
                // Image statistics are shown divided by 16 under shifted averaging. For the ratio
                // histogram, the stored ratio text is shown instead.
                return STANDARD_DEVIATION_SYMBOL + (
                    (TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                    ? (GetUseShiftedAveraging() == false ? currentFrame?.ActiveImageStatistics?.StandardDeviation.ToString("0.0") :
                                                    (currentFrame.ActiveImageStatistics.StandardDeviation / 16d).ToString("0.0"))
                    : RatioStandardDeviationText);
            }   // end get
        }	// end of StandardDeviationText

        public string MeanText
        {
            get
            {
                return MEAN_SYMBOL + (
                    (TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                    ? (GetUseShiftedAveraging() == false ? currentFrame?.ActiveImageStatistics?.Mean.ToString("0.0") :
                    (currentFrame.ActiveImageStatistics.Mean / 16d).ToString("0.0"))

                    : RatioMeanText);
            }   // end get
        }	// end of MeanText

        public string ModeText
        {
            get
            {
                return MODE_SYMBOL + ((TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                    ? (GetUseShiftedAveraging() == false ? currentFrame?.ActiveImageStatistics?.Mode.ToString() :
                    (currentFrame.ActiveImageStatistics.Mode / 16d).ToString("0.0"))

                    : RatioModeText);
            }   // end get
        }	// end of ModeText

        public string MedianText
        {
            get
            {
                return MEDIAN_SYMBOL + (
                    (TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                     ? (GetUseShiftedAveraging() == false ? currentFrame?.ActiveImageStatistics?.Median.ToString("0.0") :
                    (currentFrame.ActiveImageStatistics.Median / 16d).ToString("0.0"))

                    : RatioMedianText);
            }   // end get
        }	// end of MedianText

        public string MinimumText
        {
            get
            {
                return MINIMUM_SYMBOL + (
                    (TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                    ? (GetUseShiftedAveraging() == false ? currentFrame?.ActiveImageStatistics?.Dimmest.Value.ToString("0") :
                    (currentFrame.ActiveImageStatistics.Dimmest.Value / 16u).ToString("0.0"))

                    : RatioMinimumText);
            }
        }	// end of MinimumText

        public string MinimumTextToolTip
        {
            get
            {
                // Tooltip with the pixel position of the extreme value. The ratio branch reads
                // RatioMinimum, which must already be set.
                return ((TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                    ? "Pixel=[" + currentFrame?.ActiveImageStatistics?.Dimmest.Position.X.ToString("0") + "," + currentFrame?.ActiveImageStatistics?.Dimmest.Position.Y.ToString("0") + "]"

                    : "Pixel=[" + RatioMinimum.Position.X.ToString("0") + "," + RatioMinimum.Position.Y.ToString("0") + "]");
            }
        }	// end of MinimumTextToolTip

        public string MaximumText
        {
            get
            {
                return MAXIMUM_SYMBOL + ((TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                    ? (GetUseShiftedAveraging() == false ? currentFrame?.ActiveImageStatistics?.Brightest.Value.ToString("0") :
                    (currentFrame.ActiveImageStatistics.Brightest.Value / 16u).ToString("0.0"))

                    : RatioMaximumText);
            }
        }	// end of MaximumText

        public string MaximumTextToolTip
        {
            get
            {
                return ((TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                    ? "Pixel=[" + currentFrame?.ActiveImageStatistics?.Brightest.Position.X.ToString("0") + "," + currentFrame?.ActiveImageStatistics?.Brightest.Position.Y.ToString("0") + "]"

                    : "Pixel=[" + RatioMaximum.Position.X.ToString("0") + "," + RatioMaximum.Position.Y.ToString("0") + "]");
            }
        }	// end of MaximumTextToolTip

        public string XValueText
        {
            get
            {
                // The hovered bin value is divided by 16 under shifted averaging for the image
                // histogram. Ratio X is shown as the raw index.
                return (X_VALUE_SYMBOL) + ((TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                    ? (GetUseShiftedAveraging() == false ? (XValue.ToString("0")) :
                         (((double)XValue / 16).ToString("0.0")))
                    : XValue.ToString("0"));
            }   // end get
        }	// end of XValueText

        public string XCountText
        {
            get
            {
                // Image counts are whole pixels. Ratio counts keep two decimals.
                return X_COUNT_SYMBOL + ((TitleText.Equals(IMAGE_HISTOGRAM_TITLE))
                    ? (XCount.ToString("0"))
                    : XCount.ToString("0.00"));
            }   // end get
        }	// end of XCountText
        #endregion TextBlock properties

        #region Non-ObservableProperty properties
        public string HistogramFillColor
        {
            get
            {
                // Only the image histogram is filled. The ratio curve is drawn unfilled.
                return (TitleText.Equals(IMAGE_HISTOGRAM_TITLE)
                              ? "Black" : "Transparent");
            }   // end get
        }	// end of HistogramFillColor

        public Visibility ImageControlsVisibility
        {
            get
            {
                return TitleText.Equals(IMAGE_HISTOGRAM_TITLE)
                              ? Visibility.Visible : Visibility.Collapsed;
            }   // end get
        }	// end of ImageControlsVisibility

        public Visibility SwitchButtonVisibility
        {
            get
            {
                // The switch button appears only once a ratio curve exists.
                return RatioPoints == null ? Visibility.Collapsed : Visibility.Visible;
            }   // end get
        }	// end of SwitchButtonVisibility
        #endregion Non-ObservableProperty properties

        private FliProCamera.HistogramSettings myHistogramSettings { get; set; }

        #region HistogramPanelViewModel Events

        // Image button events
        public event EventHandler<EventArgs> RefreshImageAction;
        #endregion HistogramPanelViewModel Events

        #region EventRoutines
        protected virtual void OnRefreshImageAction(EventArgs e)
        {
            // The handler is copied to a local first so that a concurrent unsubscribe between the
            // check and the call cannot null it.
            EventHandler<EventArgs> handler = RefreshImageAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #region Private Methods
        private void ForceStatisticsDisplay()
        {
            // These are computed properties without setters, so their change must be raised
            // explicitly after the statistics or the title change.
            OnPropertyChanged("RangeSliderVisibility");
            OnPropertyChanged("StandardDeviationText");
            OnPropertyChanged("MeanText");
            OnPropertyChanged("ModeText");
            OnPropertyChanged("MedianText");
            OnPropertyChanged("MinimumText");
            OnPropertyChanged("MaximumText");
            OnPropertyChanged("MinimumTextToolTip");
            OnPropertyChanged("MaximumTextToolTip");
            OnPropertyChanged("SwitchButtonVisibility");
        }   // end of ForceStatisticsDisplay

        private bool GetUseShiftedAveraging()
        {
            // Treated as false when there is no frame or no metadata, so the text properties show
            // raw values.
            bool toRet = false;

            if (currentFrame != null
                && currentFrame.FrameMetaData != null
                && currentFrame.FrameMetaData.UseShiftedAveraging)
            {
                toRet = true;
            }

            return toRet;
        }   // end GetUseShiftedAveraging

        private void SetHistogramPoints(PointCollection newPoints, string newTitle)
        {
            ImageStatistics imgstat = null;
            // switch the title
            HistogramPoints = newPoints;
            if (newTitle.Equals(RATIO_HISTOGRAM_TITLE))
            {
                TitleText = RATIO_HISTOGRAM_TITLE;
                SetPixelPercents(currentFrame.FrameMetaData, RatioLeastIndex, RatioGreatestIndex);
            }
            else
            {
                TitleText = newTitle;
                switch (ImageType)
                {
                    case FliFrame.FliImageType.HighGain:
                    case FliFrame.FliImageType.HighGainDummy:
                        imgstat = currentFrame.HighGainImageStatistics;
                        break;
                    case FliFrame.FliImageType.LowGain:
                    case FliFrame.FliImageType.LowGainDummy:
                        imgstat = currentFrame.LowGainImageStatistics;
                        break;
                    case FliFrame.FliImageType.MergedDummy:
                    case FliFrame.FliImageType.Merged:
                        imgstat = currentFrame.MergedImageStatistics;
                        break;
                }   // end of select
                // Requires currentFrame and the selected plane's statistics to be non-null.
                SetPixelPercents(currentFrame.FrameMetaData, (int)imgstat.Dimmest.Value, (int)imgstat.Brightest.Value);
            }

            // fire the textblock properties that bind values to std, mean, mode, median
            ForceStatisticsDisplay();
        }	// end of SetHistogramPoints

        private void SetPixelPercents(FliProFrameMetadata FrameMetaData, int dataBottom, int dataTop)
        {
            // The ticks sit at 0, 25, 50, 75 and 100% of the span. For example, bottom 100 and top
            // 500 give 100, 200, 300, 400, 500.
            int range = dataTop - dataBottom;

            // set the percentages
            if (TitleText.Equals(RATIO_HISTOGRAM_TITLE))
            {
                PixelValue_0 = Math.Round((double)dataBottom / 100, 2);
                PixelValue_25 = Math.Round((double)(dataBottom + (range * 0.25)) / 100, 2);
                PixelValue_50 = Math.Round((double)(dataBottom + (range * 0.5)) / 100, 2);
                PixelValue_75 = Math.Round((double)(dataBottom + (range * 0.75)) / 100, 2);
                PixelValue_100 = Math.Round((double)dataTop / 100, 2);
            }
            else
            {
                if (FrameMetaData.UseShiftedAveraging)
                {
                    // Under shifted averaging the raw values are divided by 16 and rounded to one
                    // decimal: 1600 gives 100.0.
                    PixelValue_0 = Math.Round((double)dataBottom / 16, 1);
                    PixelValue_25 = Math.Round((double)(dataBottom + (range * 0.25)) / 16, 1);
                    PixelValue_50 = Math.Round((double)(dataBottom + (range * 0.5)) / 16, 1);
                    PixelValue_75 = Math.Round((double)(dataBottom + (range * 0.75)) / 16, 1);
                    PixelValue_100 = Math.Round((double)dataTop / 16, 1);
                }
                else
                {
                    PixelValue_0 = dataBottom;
                    // Without shifting, the intermediate ticks are truncated to whole values:
                    // bottom 0 and top 255 give 63 at 25%.
                    PixelValue_25 = (int)(dataBottom + (range * 0.25));
                    PixelValue_50 = (int)(dataBottom + (range * 0.5));
                    PixelValue_75 = (int)(dataBottom + (range * 0.75));
                    PixelValue_100 = dataTop;
                }   // end else if we are not using shifted averaging
            }   // end else if this is not a ratio histogram
        }   // end of SetPixelPercents
        #endregion Private Methods
    }	// end of HistogramPanelViewModel
}   // end of namespace ZalneNia
