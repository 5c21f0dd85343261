/*
 * Hosts three image panels (top, bottom and main) plus a map panel and a histogram panel, each
 * driven by a view model the caller supplies. Call SetImagePanelViewModel and
 * SetHistogramPanelViewModel first, since every other method reads these fields. A swap exchanges
 * ImageSettings between view models rather than moving controls, so each panel keeps its view
 * model while its shown image type changes. A swap into main also adjusts the frame's
 * absolute-threshold flags, announces the change through SendMainImageChange and points the
 * histogram at the new main type. The public selection methods only decide which swap to run.
 */
namespace FenvoZo.View
{
    /// <summary>
    /// Interaction logic for WindowThreePanel.xaml
    /// </summary>
    public partial class WindowThreePanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Shared singleton whose DisplayCamera holds the absolute-threshold checkbox state read by
        /// the swaps, and whose MainImageType is written once in SetImagePanelViewModel.
        /// </summary>
        private DrataNo.FliProCameraManager fliProCameraManager;

        private FenvoZo.ViewModel.ImagePanelViewModel topVM { get; set; }

        private FenvoZo.ViewModel.ImagePanelViewModel bottomVM { get; set; }

        private FenvoZo.ViewModel.ImagePanelViewModel mainVM { get; set; }

        /// <summary>
        /// Set by SetHistogramPanelViewModel; every swap into main writes to it, so it must be set
        /// before any swap runs.
        /// </summary>
        private CyroTec.HistogramPanelViewModel hpvm { get; set; }

        public WindowThreePanel()
        {
            this.InitializeComponent();
            this.fliProCameraManager = DrataNo.FliProCameraManager.Instance;
        }

        #region misc public functions

        public void SetHistogramPanelViewModel(CyroTec.HistogramPanelViewModel vm)
        {
            hpvm = vm;
            this.pnlHistogram.SetDataContext(vm);
        }

        /// <summary>
        /// If neither main nor top holds the requested type, bottom is swapped into main whatever
        /// its type; e.g. with main HIGH_GAIN and top LOW_GAIN, a request for HIGH_GAIN_MERGED
        /// swaps bottom and main.
        /// </summary>
        public void SetMainImage(DrataNo.FliFrame.FliImageType newImageType)
        {
            if( mainVM.ImageType == newImageType )
            {
                return; // no change needed
            }
            if(topVM.ImageType == newImageType)
            {
                // Null sender and args are passed because the handlers never read them.
                SwitchTopAndMainImageButton_Click(null, null);
            }
            else
            {
                SwitchBottomAndMainImageButton_Click(null, null);
            }
        }

        /// <summary>
        /// Returns the main type after any swap; with a null frame, or one that already has a
        /// transformed array for the main type, nothing changes. Otherwise top is promoted if the
        /// frame has data for its type, else bottom, else main stays as is.
        /// </summary>
        public DrataNo.FliFrame.FliImageType SetActiveImageToMain(DrataNo.FliFrame frame)
        {
            DrataNo.FliFrame.FliImageType newImageType = this.mainVM.ImageType;
            if(frame != null && frame.GetTransformedPixelArray(this.mainVM.ImageType) == null)
            {
                // The histogram gets the new frame before the swap, because the swap then calls
                // hpvm.SetImageFrame() without arguments.
                this.hpvm.SetImageFrame(frame);
                if (frame.GetTransformedPixelArray(this.topVM.ImageType) != null)
                {
                    this.SwitchTopAndMainImageButton_Click(null, null);
                    newImageType = this.mainVM.ImageType;
                }
                else if (frame.GetTransformedPixelArray(this.bottomVM.ImageType) != null)
                {
                    this.SwitchBottomAndMainImageButton_Click(null, null);
                    newImageType = this.mainVM.ImageType;
                }
            }
            return newImageType;
        }

        /// <summary>
        /// Calibrated and uncalibrated low gain count as the same; top is checked before bottom,
        /// and if neither shows low gain the current main type is returned unchanged.
        /// </summary>
        public DrataNo.FliFrame.FliImageType SetLowGainImageToMain()
        {
            DrataNo.FliFrame.FliImageType newImageType = this.mainVM.ImageType;
            if ( this.topVM.ImageType == DrataNo.FliFrame.FliImageType.LOW_GAIN || this.topVM.ImageType == DrataNo.FliFrame.FliImageType.LOW_GAIN_WITH_CALIBRATION)
            {
                this.SwitchTopAndMainImageButton_Click(null, null);
                newImageType = this.mainVM.ImageType;
            }
            else if (this.bottomVM.ImageType == DrataNo.FliFrame.FliImageType.LOW_GAIN || this.bottomVM.ImageType == DrataNo.FliFrame.FliImageType.LOW_GAIN_WITH_CALIBRATION)
            {
                this.SwitchBottomAndMainImageButton_Click(null, null);
                newImageType = this.mainVM.ImageType;
            }
            return newImageType;
        }

        /// <summary>
        /// vm1 drives the top panel (ImagePanel_1), vm2 the bottom (ImagePanel_2) and vm3 the main
        /// panel (ImagePanel_3) and the map. The manager's MainImageType is taken from vm3 here
        /// only; swaps do not update it.
        /// </summary>
        public void SetImagePanelViewModel(FenvoZo.ViewModel.ImagePanelViewModel vm1, FenvoZo.ViewModel.ImagePanelViewModel vm2, FenvoZo.ViewModel.ImagePanelViewModel vm3)
        {
            this.topVM = vm1;
            this.bottomVM = vm2;
            this.mainVM = vm3;

            this.fliProCameraManager.MainImageType = this.mainVM.ImageType;

            this.ImagePanel_1.SetImagePanelViewModel(vm1);
            this.ImagePanel_2.SetImagePanelViewModel(vm2);
            this.ImagePanel_3.SetImagePanelViewModel(vm3);

            // need to do image registration after we set the viewmodel so the binding in the panel (for image type) will know which panels to register for
            vm1.RegisterImage(this.ImagePanel_1.image, this.ImagePanel_1.border, null, null, null, this.ImagePanel_1.histoRect);
            vm2.RegisterImage(this.ImagePanel_2.image, this.ImagePanel_2.border, null, null, null, this.ImagePanel_2.histoRect);
            // Only the main view model is tied to the map panel; top and bottom pass null for the
            // three map arguments.
            vm3.RegisterImage(this.ImagePanel_3.image, this.ImagePanel_3.border, this.mapPanel.mapImage, this.mapPanel.mapBorder, this.mapPanel.mapRect, this.ImagePanel_3.histoRect);
        }
        #endregion

        /// <summary>
        /// Runs only when the main view model has a frame and absolute thresholds are checked. The
        /// target's family (high gain, low gain or merged, calibrated variants grouped with plain
        /// ones) gets the checkbox value, then the current main type's family gets false, each
        /// followed by a recalculation. E.g. target LOW_GAIN with main HIGH_GAIN: low gain set
        /// true, high gain false. If both are in the same family the later write wins, leaving
        /// false.
        /// </summary>
        private void SetStatistics(FenvoZo.ViewModel.ImagePanelViewModel targetVm)
        {
            DrataNo.FliFrame frame = this.mainVM.GetImageFrame();

            if( frame != null && this.fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked )
            {
                if( targetVm.ImageType == DrataNo.FliFrame.FliImageType.HIGH_GAIN || targetVm.ImageType == DrataNo.FliFrame.FliImageType.HIGH_GAIN_WITH_CALIBRATION )
                {
                    if( frame.HighGainImageStatistics != null )
                    {
                        frame.HighGainImageStatistics.UseAbsoluteThresholdsChecked = this.fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
                        // Recalculation always uses the plain type, even when the view model shows
                        // the calibrated variant.
                        frame.RecalculateTransformArray(DrataNo.FliFrame.FliImageType.HIGH_GAIN);
                    }
                }
                if( targetVm.ImageType == DrataNo.FliFrame.FliImageType.LOW_GAIN || targetVm.ImageType == DrataNo.FliFrame.FliImageType.LOW_GAIN_WITH_CALIBRATION )
                {
                    if( frame.LowGainImageStatistics != null )
                    {
                        frame.LowGainImageStatistics.UseAbsoluteThresholdsChecked = this.fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
                        frame.RecalculateTransformArray(DrataNo.FliFrame.FliImageType.LOW_GAIN);
                    }
                }
                if( targetVm.ImageType == DrataNo.FliFrame.FliImageType.HIGH_GAIN_MERGED || targetVm.ImageType == DrataNo.FliFrame.FliImageType.HIGH_GAIN_MERGED_WITH_CALIBRATION )
                {
                    if( frame.MergedImageStatistics != null )
                    {
                        frame.MergedImageStatistics.UseAbsoluteThresholdsChecked = this.fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
                        frame.RecalculateTransformArray(DrataNo.FliFrame.FliImageType.HIGH_GAIN_MERGED);
                    }
                }
                if( this.mainVM.ImageType == DrataNo.FliFrame.FliImageType.HIGH_GAIN || this.mainVM.ImageType == DrataNo.FliFrame.FliImageType.HIGH_GAIN_WITH_CALIBRATION )
                {
                    if( frame.HighGainImageStatistics != null )
                    {
                        frame.HighGainImageStatistics.UseAbsoluteThresholdsChecked = false;
                        frame.RecalculateTransformArray(DrataNo.FliFrame.FliImageType.HIGH_GAIN);
                    }
                }
                if( this.mainVM.ImageType == DrataNo.FliFrame.FliImageType.LOW_GAIN || this.mainVM.ImageType == DrataNo.FliFrame.FliImageType.LOW_GAIN_WITH_CALIBRATION )
                {
                    if( frame.LowGainImageStatistics != null )
                    {
                        frame.LowGainImageStatistics.UseAbsoluteThresholdsChecked = false;
                        frame.RecalculateTransformArray(DrataNo.FliFrame.FliImageType.LOW_GAIN);
                    }
                }
                if( this.mainVM.ImageType == DrataNo.FliFrame.FliImageType.HIGH_GAIN_MERGED || this.mainVM.ImageType == DrataNo.FliFrame.FliImageType.HIGH_GAIN_MERGED_WITH_CALIBRATION )
                {
                    if( frame.MergedImageStatistics != null )
                    {
                        frame.MergedImageStatistics.UseAbsoluteThresholdsChecked = false;
                        frame.RecalculateTransformArray(DrataNo.FliFrame.FliImageType.HIGH_GAIN_MERGED);
                    }
                }
            }
        }

        #region button clicks
        /// <summary>
        /// Both settings are captured before either is written, so the exchange never reads an
        /// overwritten value. SetStatistics runs before the exchange, while topVM still shows the
        /// incoming type and mainVM the outgoing one. Any exception is shown in a message box
        /// instead of propagating.
        /// </summary>
        private void SwitchTopAndMainImageButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                FenvoZo.ViewModel.ImagePanelViewModel.ImageSettings tempTop = this.topVM.GetImageSettings();
                FenvoZo.ViewModel.ImagePanelViewModel.ImageSettings tempMain = this.mainVM.GetImageSettings();

                // recalc the frames if we are not using absolute limits since the scaling changes
                this.SetStatistics(this.topVM);

                this.mainVM.SetImageSettings(tempTop);
                this.topVM.SetImageSettings(tempMain);

                if( fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked)
                {
                    // Top now shows the former main type, whose statistics were just set to false,
                    // so its image is redrawn.
                    topVM.RefreshImageFrame();
                }

                // Main change is announced and the histogram follows the new main type and frame.
                this.mainVM.SendMainImageChange();

                this.hpvm.ImageType = this.mainVM.ImageType;
                this.hpvm.SetImageFrame();
                this.hpvm.SetHistogramRegion();
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the top swap using the bottom panel; here exceptions go to the caller.
        /// </summary>
        private void SwitchBottomAndMainImageButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FenvoZo.ViewModel.ImagePanelViewModel.ImageSettings tempBottom = this.bottomVM.GetImageSettings();
            FenvoZo.ViewModel.ImagePanelViewModel.ImageSettings tempMain = this.mainVM.GetImageSettings();

            // recalc the frames if we are not using absolute limits since the scaling changes
            this.SetStatistics(this.bottomVM);

            this.mainVM.SetImageSettings(tempBottom);
            this.bottomVM.SetImageSettings(tempMain);

            if (fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked)
            {
                this.bottomVM.RefreshImageFrame();
            }

            this.mainVM.SendMainImageChange();
            this.hpvm.ImageType = this.mainVM.ImageType;
            this.hpvm.SetImageFrame();
            this.hpvm.SetHistogramRegion();
        }

        /// <summary>
        /// Exchanges settings only; main is untouched, so no statistics change, notification or
        /// histogram update is needed.
        /// </summary>
        private void SwitchTopAndBottomImageButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FenvoZo.ViewModel.ImagePanelViewModel.ImageSettings tempTop = this.topVM.GetImageSettings();
            FenvoZo.ViewModel.ImagePanelViewModel.ImageSettings tempBottom = this.bottomVM.GetImageSettings();

            this.bottomVM.SetImageSettings(tempTop);
            this.topVM.SetImageSettings(tempBottom);
        }
        #endregion

        private void pnlHistogram_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Keeps the histogram at half its width in height, e.g. 400 wide gives 200 tall.
            this.pnlHistogram.Height = e.NewSize.Width * 0.5;
        }
    }
}
