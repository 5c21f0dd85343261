using System.Windows;
using System.Windows.Controls;
using System;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for WindowThreePanel.xaml
    /// </summary>
    public partial class WindowThreePanel : UserControl
    {
        private DrataNo.FliProCameraManager fliProCameraManager;

        private GalroLor.ViewModel.ImagePanelViewModel topVM { get; set; }

        private GalroLor.ViewModel.ImagePanelViewModel bottomVM { get; set; }

        private GalroLor.ViewModel.ImagePanelViewModel mainVM { get; set; }

        private ZalneNia.HistogramPanelViewModel hpvm { get; set; }

        public WindowThreePanel( )
        {
            this.InitializeComponent( );
            // The manager is a shared instance, so the display camera and settings read here are
            // the same across views.
            fliProCameraManager = DrataNo.FliProCameraManager.Instance;
        }

        public void SetHistogramPanelViewModel( ZalneNia.HistogramPanelViewModel vm )
        {
            hpvm = vm;
            this.pnlHistogram.SetDataContext( vm );
            // The histogram view model is given the panel's value indicator so it can position it
            // directly.
            vm.SetEllipse( pnlHistogram.ValueIndicator );
        }

        /// <summary>
        /// Method to switch main image frame to desired image type.
        /// </summary>
        /// <param name="newImageType"></param>
        public void SetMainImage( DrataNo.FliFrame.FliImageType newImageType )
        {
            // Nothing changes when the main panel already shows the requested type. When the top
            // panel does not hold that type, the bottom panel is swapped in.
            if (mainVM.ImageType != newImageType)
            {
                if (topVM.ImageType == newImageType)
                {
                    // The handlers never read sender or e, so passing null lets them be reused as
                    // plain swap calls.
                    SwitchTopAndMainImageButton_Click( null, null );
                }
                else
                {
                    SwitchBottomAndMainImageButton_Click( null, null );
                }
            }
        }

        //----------------------------------------------------------------
        // Routine: SetActiveImageToMain
        //
        // Description: This routine will set the main image to the Display
        //   Camera's current image type. It is used as the Display Camera's
        //   current image type can't be displayed when the user switches
        //   tabs in the Control Panel.
        //----------------------------------------------------------------
        /// <summary>
        /// Sets the active image frame to main image panel
        /// </summary>
        public DrataNo.FliFrame.FliImageType SetActiveImageToMain( DrataNo.FliFrame frame )
        {
            DrataNo.FliFrame.FliImageType ret = this.mainVM.ImageType;

            // This acts only when the frame has no transformed pixels for the main panel's current
            // type. A null frame, or one that can show the main type, leaves the panels untouched
            // and returns the current main type.
            if (frame != null && 
                frame.GetTransformedPixelArray( this.mainVM.ImageType ) == null)
            {
                // The histogram receives the frame before any swap, so it does not keep pointing
                // at a frame from an earlier image.
                hpvm.SetImageFrame( frame );

                // See if top and bottom contain the desired image type
                if (frame.GetTransformedPixelArray( topVM.ImageType ) != null)
                {
                    SwitchTopAndMainImageButton_Click( null, null );
                    // This is read after the swap, so it reflects what the main panel holds once
                    // the settings have been exchanged.
                    ret = mainVM.ImageType;
                }
                else if (frame.GetTransformedPixelArray( bottomVM.ImageType ) != null)
                {
                    SwitchBottomAndMainImageButton_Click( null, null );
                    ret = mainVM.ImageType;
                }
            }

            // If neither side panel can show the frame, the main type is returned unchanged and no
            // swap is made.
            return ret;
        }


        //----------------------------------------------------------------
        // Routine: SetLowGainImageToMain
        //
        // Description: This routine will set the main image to the Display
        //   Camera's current image type. It is used when the user switches
        //   to a tab in the Control Panel that looks to see if the image has
        //   high gain or low gain. This is needed because if the camera is
        //   not the currently selected camera in the drop down, its current
        //   frame's image type is displayed. Therefore we want to change the
        //   display to the low gain image if it exists.
        //----------------------------------------------------------------
        /// <summary>
        /// Sets the low gain image to main image panal
        /// </summary>
        public DrataNo.FliFrame.FliImageType SetLowGainImageToMain()
        {
            DrataNo.FliFrame.FliImageType ret = this.mainVM.ImageType;

            // See if top and bottom contain the desired image type
            if (topVM.ImageType == DrataNo.FliFrame.FliImageType.LowGain ||
                topVM.ImageType == DrataNo.FliFrame.FliImageType.LowGainDummy)
            {
                SwitchTopAndMainImageButton_Click(null, null);
                ret = mainVM.ImageType;
            }
            else if (bottomVM.ImageType == DrataNo.FliFrame.FliImageType.LowGain ||
                     bottomVM.ImageType == DrataNo.FliFrame.FliImageType.LowGainDummy)
            {
                SwitchBottomAndMainImageButton_Click(null, null);
                ret = mainVM.ImageType;
            }

            // If no side panel holds a low-gain type, the main panel is left as it is.
            return ret;
        }


        //----------------------------------------------------------------
        // Routine: SetImagePanelViewModel
        //
        // Description: This routine this sets the ImagePanelViewModels for 
        //   the top, bottom, and main views.
        //----------------------------------------------------------------
        /// <summary>
        /// Method to set imagepanel view model for top, bottom and main panel
        /// </summary>
        /// <param name="vm1"></param>
        /// <param name="vm2"></param>
        /// <param name="vm3"></param>
        public void SetImagePanelViewModel( GalroLor.ViewModel.ImagePanelViewModel vm1,
                                            GalroLor.ViewModel.ImagePanelViewModel vm2,
                                            GalroLor.ViewModel.ImagePanelViewModel vm3)
        {
            topVM    = vm1;
            bottomVM = vm2;
            mainVM   = vm3;

            // The manager's main type is set only here, from the view model given for the main
            // panel.
            fliProCameraManager.MainImageType = mainVM.ImageType;

            // Inform each panel of the ImagePanelViewModels
            ImagePanel_1.SetImagePanelViewModel( vm1 );
            // vm1, vm2 and vm3 map to top, bottom and main in that order. A caller that passes
            // them in another order puts the views in the wrong panels.
            ImagePanel_2.SetImagePanelViewModel( vm2 );
            ImagePanel_3.SetImagePanelViewModel( vm3 );

            // Image elements are registered only when D3D11 imaging is off. Only the main view
            // model gets the map panel elements; the side panels pass null for them.
            if (fliProCameraManager.USE_D3D11_IMAGE == false)
            {
                // Register each image panel with associated view model
                vm1.RegisterImage( ImagePanel_1.image,
                                              ImagePanel_1.border,
                                              null,
                                              null,
                                              null,
                                              ImagePanel_1.histoRect );
                vm2.RegisterImage( ImagePanel_2.image,
                                             ImagePanel_2.border,
                                             null,
                                             null,
                                             null,
                                             ImagePanel_2.histoRect );
                vm3.RegisterImage( ImagePanel_3.image,
                                             ImagePanel_3.border,
                                             mapPanel.mapImage,
                                             mapPanel.mapBorder,
                                             mapPanel.mapRect,
                                             ImagePanel_3.histoRect );
            }
        }

        //----------------------------------------------------------------
        // Routine: SetStatistics
        //
        // Description: This routine sets the ImageStatisitics of the target
        //   image panel view model to match the Display Camera CCD statistics
        //      tool box, and recalcs its image type after the change.
        //----------------------------------------------------------------
        /// <summary>
        /// Set image statistics of target view model based on the properties of the display camera
        /// </summary>
        /// <param name="targetVm">the target viewmodel to be set</param>
        private void SetStatistics(GalroLor.ViewModel.ImagePanelViewModel targetVm)
        {
            // The statistics come from the main view model's frame even when the target is a side
            // panel, because the target is about to become the main view.
            var frame = mainVM.GetImageFrame();

            // Nothing is recalculated unless absolute thresholds are checked on the display
            // camera. In that case the flag written below is always true.
            if (frame != null && 
                fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked == true)
            {
                // If the new target display vm imagetype is HighGain or processed HighGain then set its stats to 
                // the display camera high gain stats.
                if (targetVm.ImageType == DrataNo.FliFrame.FliImageType.HighGain ||
                    targetVm.ImageType == DrataNo.FliFrame.FliImageType.HighGainDummy)
                {
                    if (frame.HighGainImageStatistics != null)
                    {
                        frame.HighGainImageStatistics.UseAbsoluteThresholdsChecked =
                           fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;

                        // The raw and processed high-gain types both recalculate the HighGain
                        // transform.
                        frame.RecalculateTransformArray(DrataNo.FliFrame.FliImageType.HighGain);
                    }
                }

                if (targetVm.ImageType == DrataNo.FliFrame.FliImageType.LowGain ||
                    targetVm.ImageType == DrataNo.FliFrame.FliImageType.LowGainDummy)
                {
                    if (frame.LowGainImageStatistics != null)
                    {
                        frame.LowGainImageStatistics.UseAbsoluteThresholdsChecked =
                           fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;

                        // The raw and processed low-gain types both recalculate the LowGain
                        // transform.
                        frame.RecalculateTransformArray(DrataNo.FliFrame.FliImageType.LowGain);
                    }
                }

                if (targetVm.ImageType == DrataNo.FliFrame.FliImageType.Merged ||
                    targetVm.ImageType == DrataNo.FliFrame.FliImageType.MergedDummy)
                {
                    if (frame.MergedImageStatistics != null)
                    {
                        frame.MergedImageStatistics.UseAbsoluteThresholdsChecked =
                           fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;

                        // Both merge priorities recalculate through MergeHighPriority.
                        frame.RecalculateTransformArray(DrataNo.FliFrame.FliImageType.Merged);
                    }
                }
            }
        }


        //----------------------------------------------------------------
        // Routine: SwitchTopAndMainImageButton_Click
        //
        // Description: This routine switches the view models between the
        //   top and main image panels.
        //----------------------------------------------------------------
        /// <summary>
        /// Method to switch view model between the top and main images.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchTopAndMainImageButton_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                // Both settings are captured before either is applied, so the exchange never reads
                // a value it has already overwritten.
                GalroLor.ViewModel.ImagePanelViewModel.ImageSettings topSettings 
                   = this.topVM.GetImageSettings( );
                GalroLor.ViewModel.ImagePanelViewModel.ImageSettings mainSettings 
                   = this.mainVM.GetImageSettings( );

                // The frame is taken before the swap. It is used only to find the dummy row count
                // for the histogram region.
                DrataNo.FliFrame frame = 
                   this.fliProCameraManager.DisplayCamera.GetCurrentFrame(true);

                // Statistics are updated using the top panel's type while it is still on top,
                // which is the type about to move to the main panel.
                SetStatistics( this.topVM );

                mainVM.SetImageSettings( topSettings );
                topVM.SetImageSettings( mainSettings );
                // With absolute thresholds, the panel now showing the old main image is refreshed
                // so it picks up the recalculated transform.
                if (this.fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked == true)
                {
                    topVM.RefreshImageFrame();
                }

                // The main image change is announced before the histogram is updated to the new
                // main type.
                this.mainVM.SendMainImageChange();

                // The type is set before SetImageFrame so the histogram reloads for the new main
                // image.
                hpvm.ImageType = this.mainVM.ImageType;
                hpvm.SetImageFrame( );

                // With no current frame, the histogram region starts at zero dummy rows.
                if (frame == null)
                {
                    this.hpvm.SetHistogramRegion( fliProCameraManager.DisplayCamera.PreDummyPixelNum,
                                                 0,
                                                 fliProCameraManager.ImageAndDummyData );
                }
                else
                {
                    this.hpvm.SetHistogramRegion( fliProCameraManager.DisplayCamera.PreDummyPixelNum,
                                                 frame.FrameMetaData.PreDummyRows,
                                                 fliProCameraManager.ImageAndDummyData );
                }
            }
            catch (Exception ex)
            {
                // Any failure during the swap is reported in a message box and not rethrown, so a
                // partial swap can remain on screen.
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Method for switching main and bottom image
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchBottomAndMainImageButton_Click( object sender, RoutedEventArgs e )
        {
            // This follows the same order as the top-main swap, but without a catch, so errors
            // here reach the caller.
            GalroLor.ViewModel.ImagePanelViewModel.ImageSettings bottomSettings
               = this.bottomVM.GetImageSettings( );
            GalroLor.ViewModel.ImagePanelViewModel.ImageSettings mainSettings
               = this.mainVM.GetImageSettings( );

            DrataNo.FliFrame frame =
               this.fliProCameraManager.DisplayCamera.GetCurrentFrame( true );

            // Statistics follow the bottom panel's type, which is about to become the main type.
            SetStatistics( this.bottomVM );

            mainVM.SetImageSettings( bottomSettings );
            bottomVM.SetImageSettings( mainSettings );
            if (this.fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked == true)
            {
                bottomVM.RefreshImageFrame();
            }

            this.mainVM.SendMainImageChange();

            hpvm.ImageType = this.mainVM.ImageType;
            hpvm.SetImageFrame( );

            // Missing frame metadata is treated like a missing frame, with zero dummy rows.
            if (frame == null || frame.FrameMetaData == null)
            {
                this.hpvm.SetHistogramRegion( fliProCameraManager.DisplayCamera.PreDummyPixelNum,
                                             0,
                                             fliProCameraManager.ImageAndDummyData );
            }
            else
            {
                this.hpvm.SetHistogramRegion( fliProCameraManager.DisplayCamera.PreDummyPixelNum,
                                              frame.FrameMetaData.PreDummyRows,
                                              fliProCameraManager.ImageAndDummyData );
            }
        }

        /// <summary>
        /// Method for switching top and bottom image panel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchTopAndBottomImageButton_Click( object sender, RoutedEventArgs e )
        {
            // Neither side panel is the main panel, so this swap leaves the statistics, the
            // histogram and the manager untouched.
            GalroLor.ViewModel.ImagePanelViewModel.ImageSettings topSettings
               = this.topVM.GetImageSettings( );
            GalroLor.ViewModel.ImagePanelViewModel.ImageSettings bottomSettings
               = this.bottomVM.GetImageSettings( );

            bottomVM.SetImageSettings( topSettings );
            topVM.SetImageSettings( bottomSettings );
        }

        /// <summary>
        /// Method for histogram panel resizing event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pnlHistogram_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keep the height of the histogram panel in proportion with width.
            pnlHistogram.Height = e.NewSize.Width * 0.5;
        }
    }
}
