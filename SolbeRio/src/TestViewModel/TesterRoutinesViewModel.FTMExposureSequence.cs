/*
 * Runs an exposure-sequence test on one or more cameras and reports per-column image statistics.
 * The exposure CSV is read into DATA_POINT rows that set the pattern. Row 0 gives the dark frames,
 * rows 1 to Count-2 give lit signal frames at each exposure, and the last row gives the final
 * dark-growth frames. Frames are captured live with operator prompts, or loaded from
 * ImageFilesFolder when UseImageFilesForExposureSequence is set. The routineActive flag blocks a
 * second run while one is active. Camera settings that the routine changes are saved first and
 * restored before the job-complete event is raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DrataNo;
using static DrataNo.FliPro;
using System.Windows;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : CalteBex.Mvvm.ObservableProperties
    {
        #region Exposure Sequence

        /// <summary>
        /// This performs the Exposure Sequence Routine.
        /// </summary>
        /// <param name="isISB">True for an ISB device, otherwise FTM.</param>
        public void FTMExposureSequence(bool isISB)
        {
            // Used only as a label in the noise-failure log entries and the final summary dialog.
            string strFTM_ISB = isISB ? "ISB" : "FTM";

            #region Check Conditions

            // These checks run before routineActive is set or any camera setting is touched, so
            // returning here leaves nothing to undo.
            if (string.IsNullOrEmpty(ExposureSequenceFile))
            {
                // The column names in this message are the ones the file must have for
                // GetExposureFileData, which reads the file later.
                MessageBox.Show("A CSV file containing the Exposure Times is required to perform Exposure Sequence.\n" +
                    "NOTE: Times given are iterpreted as Microseconds.\n      Required column headers are 'Exposure' and 'Count'.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }
            // The output path is needed only when process files are written; without
            // SaveProcessFiles no directory is created at all.
            if (SaveProcessFiles && string.IsNullOrEmpty(CSVFilePath))
            {
                MessageBox.Show("An Output Path must be defined when Save Process Files is checked.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }

            // Answering No to the confirmation ends the routine before any state changes;
            // answering Yes still requires the stats file and final-run folder below.
            if (FinalRun)
            {
                if (MessageBox.Show("Final Run is selected so Data will be written to the Final Run Folder and the Stats File.\n\n" +
                    "Do you want to proceed with the Final Run?", "Error", MessageBoxButton.YesNo, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.No)
                {
                    return;
                }
                // The stats file is required only when Final Run and Save Process Files are both
                // set.
                if (SaveProcessFiles && string.IsNullOrEmpty(StatsCSVFile))
                {
                    MessageBox.Show("A Statistics File must be defined when Save Process Files is checked.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                // When Final Run is set, this folder replaces CSVFilePath as the root of each
                // camera's output folder.
                if (string.IsNullOrEmpty(CSVFilePathFinalRun))
                {
                    MessageBox.Show("A Final Run folder must be defined when Final Run is checked.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
            }

            #endregion Check Conditions

            FileRegions = new List<FliRectangle>();
            if (UseRegionFile)
            {
                if (!string.IsNullOrEmpty(RegionDefinitionFile))
                {
                    // Region coordinates are requested with the active camera's horizontal and
                    // vertical binning.
                    FileRegions = GetRegionFileData(fliProCameraManager.ActiveCamera.HBin, fliProCameraManager.ActiveCamera.VBin);
                    // Unlike the checks above, these failures also clear routineActive and raise
                    // the job-complete event with false, so listeners see the job end
                    // unsuccessfully.
                    if (FileRegions == null || FileRegions.Count == 0)
                    {
                        MessageBox.Show("A valid Region File is require when 'Use Region File for Calculations' is selected.", "Invalid Region File", MessageBoxButton.OK, MessageBoxImage.Hand);
                        routineActive = false;
                        fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                        return;
                    }
                    else if (FileRegions.Count > 1)
                    {
                        // Exactly one region is allowed because the statistics width is computed
                        // from FileRegions[0] alone.
                        MessageBox.Show("Region File can only define one region for this functionality.\n" +
                            "Yours contains: " + FileRegions.Count, "Invalid Region File", MessageBoxButton.OK, MessageBoxImage.Hand);
                        routineActive = false;
                        fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                        return;
                    }
                }
                else
                {
                    // Ticking 'Use Region File' without naming a file is treated the same as a
                    // file that yields no regions.
                    MessageBox.Show("A valid Region File is require when 'Use Region File for Calculations' is selected.", "Invalid Region File", MessageBoxButton.OK, MessageBoxImage.Hand);
                    routineActive = false;
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                    return;
                }
            }

            // A second call made while a run is in progress returns here without prompting or
            // capturing anything.
            if (routineActive)
            {
                return;
            }

            // From here on, each early return below resets this flag, and the normal path clears
            // it at the end.
            routineActive = true;
            // Cleared at the start of every run; nothing in this method sets it back to true.
            FinalRunDataValid = false;

            if (SaveProcessFiles)
            {
                // When saving is on but no output format is selected, FIT output with the low-gain
                // image is turned on so that the saved frames have a format.
                if ((!IsSaveExposureToFITFileChecked)
                    && (!IsSaveExposureToJPEGFileChecked)
                    && (!IsSaveExposureToPNGFileChecked)
                    && (!IsSaveExposureToBINFileChecked)
                    && (!IsSaveExposureToRCDFileChecked)
                    && (!IsSaveExposureToRAWFileChecked)
                    && (!IsSaveExposureToTIFFFileChecked)
                    )
                {
                    IsSaveExposureToFITFileChecked = true;
                    UseLowGainImageChecked = true;
                }
            }

            string stats = "Here are the results of the test:";

            List<DATA_POINT> exposureData = GetExposureFileData(ExposureSequenceFile);

            FliFrame frame1 = null;
            FliFrame darkMasterFrame = null;

            // Add unique identifier.
            string deviceIdentifier = string.Empty;
            // Receives the contents of register 1, which is formatted below as four uppercase hex
            // digits.
            ushort value = 0;
            if (fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
            {
                // This branch builds "serial-ftm" plus the register value, so a value of 0x1A2B
                // gives "-ftm1A2B".
                if ((fliProCameraManager.ActiveCamera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()) &&
                    (fliProCameraManager.ActiveCamera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode()) &&
                    (fliProCameraManager.ActiveCamera.Type != CameraType.GEN2) && (fliProCameraManager.ActiveCamera.Type != CameraType.GEN2))
                {
                    fliProCameraManager.ActiveCamera.ReadFTMRegister(1u, ref value);
                    deviceIdentifier = fliProCameraManager.ActiveCamera.SerialNumber + "-ftm" + value.ToString("X4");
                }
                else
                {
                    // For GEN2 cameras the identifier is based on the model name that the manager
                    // returns for the device type.
                    deviceIdentifier = fliProCameraManager.GetFliProCameraModel(fliProCameraManager.ActiveCamera.DeviceType);
                    if (deviceIdentifier.Equals(FliProCameraManager.UNKNOWN_CAMERA_MODEL))
                    {
                        // For an unknown model, the serial number is requested through the
                        // OnGetSerialNumber event, and this thread then blocks with no timeout
                        // until SerialNumberEvent is signalled.
                        this.OnGetSerialNumber(new EventArgs());
                        SerialNumberEvent.WaitOne();
                        deviceIdentifier = FTMSerialNumber;
                        // The operator cancelled the serial-number request; the run ends before
                        // any camera setting is changed, so nothing needs restoring.
                        if (FTMSerialNumberCancelled)
                        {
                            fliProCameraManager.PublishStatus("Done", true);
                            routineActive = false;
                            return;
                        }
                    }
                    else
                    {
                        // For a known model the identifier becomes serial number, dash, model
                        // name; for cameras that are not GEN2 it stays empty.
                        deviceIdentifier = fliProCameraManager.ActiveCamera.SerialNumber + "-" + deviceIdentifier;
                    }
                }
            }

            // Colons cannot appear in Windows file names, so a value such as "AB:CD" becomes
            // "AB_CD" before it is used in file and folder names.
            string filePrefixIdentifier = deviceIdentifier.Replace(":", "_");

            // An empty sequence ends quietly, with no message and no job-complete event.
            if ((exposureData == null) || (exposureData.Count == 0))
            {
                routineActive = false;
                return;
            }

            if (UseImageFilesForExposureSequence)
            {
                // In image-file mode a false result from CaptureExposureFiles ends the routine;
                // the code below then reads exposureData[0].FileNames.
                if (!CaptureExposureFiles(exposureData))
                {
                    routineActive = false;
                    return;
                }

                string fileNameSearch = "dark-master.* ";
                // Only the top level of ImageFilesFolder is searched. If nothing matches,
                // darkMasterFrame stays null.
                List<string> lsFiles = new List<string>(Directory.EnumerateFiles(ImageFilesFolder, fileNameSearch, SearchOption.TopDirectoryOnly));

                if (lsFiles.Count > 0)
                {
                    // When several files match, the first one in enumeration order is used as the
                    // dark master.
                    darkMasterFrame = GetFileFrame(lsFiles[0]);
                }

                if (exposureData.Count > 0)
                {
                    // The file prefix is taken from the first dark file name, up to "-ftm"; for
                    // example, "SN123-ftm0A1B-001-00" gives "SN123".
                    if ((exposureData[0].FileNames.Count > 0) && (!string.IsNullOrEmpty(exposureData[0].FileNames[0])))
                    {
                        string fn = System.IO.Path.GetFileNameWithoutExtension(exposureData[0].FileNames[0]);
                        int index = fn.IndexOf("-ftm");
                        if (index > 0)
                        {
                            filePrefixIdentifier = fn.Substring(0, index);
                        }
                        else
                        {
                            // A name with no "-ftm", or one that starts with it (index 0), falls
                            // back to the prefix "0".
                            filePrefixIdentifier = "0";
                        }
                    }
                }
            }

            // Save Camera Exposure, Units, and GUI Time Selection. Then restore at end of routine. 
            long exposureTime = fliProCameraManager.ActiveCamera.ExposureTime;
            // The exposure time on the line above and these units are restored on the originally
            // active camera after the camera loop.
            FliProCamera.ExposureUnits_Enum lastExposureUnits = fliProCameraManager.ActiveCamera.ExposureUnits;

            // Microseconds match the unit that the CSV exposure times are read in.
            fliProCameraManager.ActiveCamera.ExposureUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;

            // Save LED On Time and restore after last exposure
            bool saveLEDOnDuringExposure = LEDOnDuringExposure;
            // The LED on-time and LEDOnDuringExposure are changed for ISB runs and put back after
            // the summary dialog.
            long saveLEDOnTime = LEDOnTime;
            long LEDOffTime = FliProCamera.GetTimeFromUnits(LED_ON_DIFFERENCE_IN_MICRO_SECONDS, FliProCamera.ExposureUnits_Enum.units_uSecs);

            // Force the Exposure Time selection and Normal frame count; both are restored at end of routine.
            bool ExposureTimeRadioButton = fliProCameraManager.IsCheckedExposureTime;
            // Forces the Exposure Time selection so that the ExposureTime values set below are the
            // ones used for capture.
            fliProCameraManager.IsCheckedExposureTime = true;
            FliFrameCount frameCountType = fliProCameraManager.ActiveCamera.FrameCountType;
            // Single-frame count, so each GetNextSequenceFrame or GrabFrame call yields one frame.
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.SINGLE;

            // Save the crop conditions and restore them at end of routine.
            bool wasWholeImage = fliProCameraManager.ActiveCamera.IsCheckedWholeImage;
            bool wasCustom = fliProCameraManager.ActiveCamera.IsCheckedCustom;
            // The crop origin and size are saved so they can be written back through ImageAreaWH
            // at the end, after the operator may have switched to whole image.
            int saveImage_UpperLeftX = fliProCameraManager.ActiveCamera.ImageUpperLeftX;
            int saveImage_UpperLeftY = fliProCameraManager.ActiveCamera.ImageUpperLeftY;
            int saveImage_Width = fliProCameraManager.ActiveCamera.ImageWidth;
            int saveImage_Height = fliProCameraManager.ActiveCamera.ImageHeight;

            MessageBoxResult result = MessageBoxResult.OK;

            // The prompt appears only when a crop is active and differs from the full sensor. Full
            // size is taken as origin 0,0 with width MaxImageWidth-1 and height MaxImageHeight-1,
            // so with MaxImageWidth 4096 a width of 4095 counts as uncropped.
            if ((fliProCameraManager.ActiveCamera.MaxImageHeight > 0) && (!fliProCameraManager.ActiveCamera.IsCheckedWholeImage))
            {
                if ((fliProCameraManager.ActiveCamera.ImageUpperLeftX != 0) ||
                    (fliProCameraManager.ActiveCamera.ImageUpperLeftY != 0) ||
                    (fliProCameraManager.ActiveCamera.ImageWidth != fliProCameraManager.ActiveCamera.MaxImageWidth - 1) ||
                    (fliProCameraManager.ActiveCamera.ImageHeight != fliProCameraManager.ActiveCamera.MaxImageHeight - 1))
                {
                    result = MessageBox.Show("The Image size is set to Cropping. Do you want these images Cropped?",
                                       "Cropping Image Frames",
                                       MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly);
                    if (result == MessageBoxResult.No)
                    {
                        fliProCameraManager.ActiveCamera.IsCheckedWholeImage = true;
                    }
                }
            }

            // ActiveIndex is changed for each camera below; this value is put back after the loop
            // so the settings restored there apply to the original camera.
            int activeCameraIndex = fliProCameraManager.ActiveIndex;
            List<int> lsCameraIndexes = new List<int
                >();

            // The active camera is always processed first.
            lsCameraIndexes.Add(fliProCameraManager.ActiveIndex);
            // Other cameras are added only for live capture; image-file mode processes one set of
            // files. Only connected Gen2 or legacy cameras other than the active one are included.
            if (RepeatForAllConnectedCameras && !UseImageFilesForExposureSequence)
            {
                for (int level = 0; level < fliProCameraManager.AvailableCameras.Count; level++)
                {
                    if (level != activeCameraIndex)
                    {
                        if ((fliProCameraManager.AvailableCameras[level].IsGen2Camera) || (fliProCameraManager.AvailableCameras[level].IsLegacyCamera))
                        {
                            if (fliProCameraManager.AvailableCameras[level].Camera.IsConnected)
                            {
                                lsCameraIndexes.Add(level);
                            }
                        }
                    }
                }
            }

            FliFrameType frameType = fliProCameraManager.ActiveCamera.FrameType;

            // The total frame count across all rows drives the progress bar, which is reset for
            // each camera.
            int numFrames = GetTotalExposures(exposureData);
            for (int camIndex = 0; camIndex < lsCameraIndexes.Count; camIndex++)
            {
                // After this assignment every ActiveCamera reference in the pass refers to the
                // camera being tested, so the per-camera save and restore inside the loop acts on
                // that camera.
                fliProCameraManager.ActiveIndex = lsCameraIndexes[camIndex];
                // Cleared so that an abort on the previous camera does not stop this one.
                fliProCameraManager.ActiveCamera.IsAborted = false;
                string firmareVersion = string.Empty;

                if (!UseImageFilesForExposureSequence)
                {
                    if (fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                    {
                        if (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode())
                        {
                            FTMReadRegistersForDisplay();
                            FTMReadGainAndOffsetRegisters();
                            // The first two characters of the raw serial and HDL version strings
                            // are dropped; for example, "12AB34" becomes "AB34".
                            deviceIdentifier = "-ftm" + FTM_Serial_Raw.Substring(2);
                            firmareVersion = "_v" + HDL_Version_Raw.Substring(2);
                        }
                        else
                        {
                            // Devices other than FTM get only a dash and the model name, and no
                            // firmware suffix.
                            deviceIdentifier = "-" + fliProCameraManager.GetFliProCameraModel(fliProCameraManager.ActiveCamera.DeviceType);
                        }
                    }
                    // The suffix is appended to the prefix kept from earlier passes, not to a
                    // fresh copy.
                    filePrefixIdentifier += deviceIdentifier;
                }
                else
                {
                    // In image-file mode the active camera becomes the camera object attached to
                    // the loaded dark master frame.
                    fliProCameraManager.ActiveCamera = darkMasterFrame.Camera;

                }

                DateTime dtStarted = DateTime.Now;
                // The timestamp, down to milliseconds (yyyyMMdd_HH.mm.ss.fff), keeps each camera's
                // folder name distinct within one run.
                string saveFolder = filePrefixIdentifier.Replace(":", "_") + firmareVersion + "_" + DateTime.Now.ToString("yyyyMMdd_HH.mm.ss.fff");
                // Final Run output goes under CSVFilePathFinalRun, and other runs go under
                // CSVFilePath.
                string path = (FinalRun ? CSVFilePathFinalRun : CSVFilePath) + "\\" + saveFolder;

                // Stays 0 unless the camera has an exposure delay; it is passed to every frame
                // grab in this pass.
                long LEDOnMicroSeconds = 0;

                if (UseImageFilesForExposureSequence)
                {
                    // In image-file mode the statistics are written into the folder that the input
                    // images came from.
                    path = ImageFilesFolder;
                }

                // One slot per CSV row, indexed by exposure number. ProcessFrames fills the slot
                // it is given; the Sensor0 arrays receive the calls made with false and the
                // Sensor1 arrays those made with true.
                double[] wiSensor0Median1 = new double[exposureData.Count];
                double[] wiSensor0Median2 = new double[exposureData.Count];
                double[] wiSensor0Noise1 = new double[exposureData.Count];
                double[] wiSensor0Noise2 = new double[exposureData.Count];
                double[] wiSensor0NoisePercnt1 = new double[exposureData.Count];
                double[] wiSensor1Median1 = new double[exposureData.Count];
                double[] wiSensor1Median2 = new double[exposureData.Count];
                double[] wiSensor1Noise1 = new double[exposureData.Count];
                double[] wiSensor1Noise2 = new double[exposureData.Count];
                double[] wiSensor1NoisePercnt1 = new double[exposureData.Count];

                // Temporarily turn off auto save then restore the state after the capture.
                bool isSaveExposureToFITFileChecked = fliProCameraManager.ActiveCamera.IsSaveExposureToFITFileChecked;
                bool isSaveExposureToJPEGFileChecked = fliProCameraManager.ActiveCamera.IsSaveExposureToJPEGFileChecked;
                bool isSaveExposureToPNGFileChecked = fliProCameraManager.ActiveCamera.IsSaveExposureToPNGFileChecked;
                bool isSaveExposureToBINFileChecked = fliProCameraManager.ActiveCamera.IsSaveExposureToBINFileChecked;
                bool isSaveExposureToRCDFileChecked = fliProCameraManager.ActiveCamera.IsSaveExposureToRCDFileChecked;
                bool isSaveExposureToRAWFileChecked = fliProCameraManager.ActiveCamera.IsSaveExposureToRAWFileChecked;
                bool isSaveExposureToTIFFFileChecked = fliProCameraManager.ActiveCamera.IsSaveExposureToTIFFFileChecked;
                bool isSaveMetaDataToFileChecked = fliProCameraManager.ActiveCamera.IsSaveMetaDataToFileChecked;
                bool isTIFFCompressionNoneChecked = fliProCameraManager.ActiveCamera.IsTiffCompressionNoneChecked;
                bool isTIFFCompressionZIPChecked = fliProCameraManager.ActiveCamera.IsTiffCompressionZIPChecked;
                bool saveSectorsAsFiles = fliProCameraManager.ActiveCamera.SaveSectorsAsFiles;
                bool useLowGainImageChecked = fliProCameraManager.ActiveCamera.UseLowGainImageChecked;
                bool useHighGainImageChecked = fliProCameraManager.ActiveCamera.UseHighGainImageChecked;
                bool useMergedImageChecked = fliProCameraManager.ActiveCamera.UseMergedImageChecked;

                fliProCameraManager.ActiveCamera.IsSaveExposureToFITFileChecked = false;
                fliProCameraManager.ActiveCamera.IsSaveExposureToJPEGFileChecked = false;
                fliProCameraManager.ActiveCamera.IsSaveExposureToPNGFileChecked = false;
                fliProCameraManager.ActiveCamera.IsSaveExposureToBINFileChecked = false;
                fliProCameraManager.ActiveCamera.IsSaveExposureToRCDFileChecked = false;
                fliProCameraManager.ActiveCamera.IsSaveExposureToRAWFileChecked = false;
                fliProCameraManager.ActiveCamera.IsSaveExposureToTIFFFileChecked = false;
                fliProCameraManager.ActiveCamera.IsSaveMetaDataToFileChecked = false;
                fliProCameraManager.ActiveCamera.IsTiffCompressionNoneChecked = false;
                fliProCameraManager.ActiveCamera.IsTiffCompressionZIPChecked = false;
                fliProCameraManager.ActiveCamera.SaveSectorsAsFiles = false;
                fliProCameraManager.ActiveCamera.UseLowGainImageChecked = false;
                fliProCameraManager.ActiveCamera.UseHighGainImageChecked = false;
                fliProCameraManager.ActiveCamera.UseMergedImageChecked = false;

                // A failure to create the folder ends the whole camera loop, not just this
                // camera's pass.
                if (SaveProcessFiles)
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception err)
                    {
                        MessageBox.Show("ERROR encountered creating directory:\n" + path + "\n\nError: " + err.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        stats += "\nCould not create directory for files from camera: " + fliProCameraManager.ActiveCamera.SerialNumber + "\n\nProcess Aborted.";
                        break;
                    }
                }


                // The delay is converted to absolute microseconds and then back into microsecond
                // units for the LED timing passed to each grab.
                if(fliProCameraManager.ActiveCamera.ExposureDelayTime > 0)
                {
                    long exposureDelayInUSeconds = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                    LEDOnMicroSeconds = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(exposureDelayInUSeconds, FliProCamera.ExposureUnits_Enum.units_uSecs);
                }

                fliProCameraManager.StatusProgressInitialize(true);
                // The bar's range is set to the total frame count across all rows.
                fliProCameraManager.SetStatusProgress(numFrames);


                #region Preliminary Checks and Settings

                //Set to Normal mode, get the Exposure Time, and capture 
                FliFrameType ftype = fliProCameraManager.ActiveCamera.FrameType;
                fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
                fliProCameraManager.ActiveCamera.ExposureUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;

                // For FTM runs the operator turns the LEDs off, and cameras that are neither FTM
                // nor IMX183 devices also get LEDOff. ISB runs skip the prompt and disable
                // LEDOnDuringExposure. Image-file mode prompts for nothing.
                if (!isISB)
                {
                    if (!UseImageFilesForExposureSequence)
                    {
                        if ((fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()) ||
                            (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode()))
                        {
                            result = MessageBox.Show("Ready to capture the Dark Frames.\nPlease turn OFF the LEDs and select OK.\n\nCancel will Stop the routine.",
                                               "Capturing Dark Frames",
                                               MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        else
                        {
                            result = MessageBox.Show("Ready to capture the Dark Frames.\nIf an internal LED exists on the camera, it will be turn OFF.\nOtherwise, please turn OFF the LEDs and select OK.\n\nCancel will Stop the routine.",
                                               "Capturing Image Frames",
                                               MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            fliProCameraManager.ActiveCamera.LEDOff = true;
                        }
                        // Cancel ends the whole camera loop and records the reason in stats.
                        if (result == MessageBoxResult.Cancel)
                        {
                            stats += "\nProcess Canceled by user when capturing Darks for camera: " + fliProCameraManager.ActiveCamera.SerialNumber + "\n\nProcess Aborted.";
                            fliProCameraManager.ActiveCamera.IsAborted = true;
                            break;
                        }
                    }
                }
                else
                {
                    // The LEDs must stay off while the Darks are captured.
                    LEDOnDuringExposure = false;
                }
                #endregion Preliminary Checks

                // Resets the running stack before this camera's darks are added with
                // AddFrameToStackTotal.
                ClearStackArrays();
                List<FliFrame> applyToFrames = new List<FliFrame>();

                // When the CSV values are LED on-times, the camera's saved exposure is kept for
                // the darks; otherwise row 0's exposure is used.
                if (ExposuresAsLEDOnTime)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = exposureTime;
                }
                else
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = exposureData[0].Exposure;
                }
                // Captures row 0's count of dark frames; only the first call passes true as its
                // last argument.
                for (int i = 0; i < exposureData[0].Count; i++)
                {
                    // A null frame marks the camera aborted and stops the dark loop.
                    frame1 = GetNextSequenceFrame(LEDOnMicroSeconds, 0, i, exposureData, (i == 0));

                    if (frame1 == null)
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }
                    else if (i < 2)
                    {
                        // Only the first two darks are marked in use and kept for the per-exposure
                        // statistics; later live darks only feed the stack total.
                        frame1.Camera.SetFrameIsInUse(frame1, true);
                        applyToFrames.Add(frame1);
                    }
                    else if (UseImageFilesForExposureSequence)
                    {
                        // In image-file mode the third dark ends the loop before it is saved or
                        // stacked, so the stack holds two frames.
                        break;
                    }

                    if (!UseImageFilesForExposureSequence && SaveProcessFiles && frame1 != null)
                    {
                        // For the darks the suffix is frame number then exposure 00; for example,
                        // i = 0 gives "-001-00".
                        ForcedWriteFile(frame1, path, filePrefixIdentifier, "-" + (i + 1).ToString("000") + "-00", true);
                    }

                    //If we should stop after the current capture
                    if (fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        break;
                    }

                    AddFrameToStackTotal(frame1);

                    if (UseImageFilesForExposureSequence)
                    {
                        fliProCameraManager.StatusProgressIncrement(true);
                    }
                }

                // An abort during darks moves on to the next camera instead of ending the loop.
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    stats += "\nProcess Aborted when capturing Darks for camera: " + fliProCameraManager.ActiveCamera.SerialNumber + "\n\nProcess Aborted.";
                    continue;
                }

                // Darks Summary List
                List<double[]> wiDarkSensor0Median = new List<double[]>();
                List<double[]> wiDarkSensor0Noise = new List<double[]>();
                List<double[]> wiDarkSensor1Median = new List<double[]>();
                List<double[]> wiDarkSensor1Noise = new List<double[]>();
                List<double[]> wiDarkSensor0NoisePercnt = new List<double[]>();

                // The statistics width starts at the frame width. It is doubled for devices that
                // are neither FTM nor IMX183 and not GEN2, so 2048 becomes 4096.
                int totalWidth = frame1.FrameAreaWH.W;
                if (fliProCameraManager.ActiveCamera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode())
                {
                    if (fliProCameraManager.ActiveCamera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode())
                    {
                        if ((fliProCameraManager.ActiveCamera.Type != CameraType.GEN2) && (fliProCameraManager.ActiveCamera.Type != CameraType.GEN2))
                        {
                            totalWidth = 2 * frame1.FrameAreaWH.W;
                        }
                    }
                }

                if (UseRegionFile && FileRegions != null && FileRegions.Count == 1)
                {
                    // A region file replaces the width with the inclusive span of its single
                    // region, so UL.X 100 and LR.X 199 give 100 columns.
                    totalWidth = FileRegions[0].LR.X - FileRegions[0].UL.X + 1;
                }

                // Per-column arrays filled by ProcessFramesTotals; each is then added to the
                // matching summary list, which is index 0 for the darks.
                double[] d1 = new double[totalWidth];
                double[] d2 = new double[totalWidth];
                double[] d3 = new double[totalWidth];
                double[] d4 = new double[totalWidth];
                double[] d5 = new double[totalWidth];

                // Get the Averge values for the Dark Frame images sent, then use it for both Dark Average and Signal Average.
                ProcessFramesTotals(applyToFrames, (UseImageFilesForExposureSequence ? darkMasterFrame : null), d1, d2, d3, d4, d5);

                wiDarkSensor0Median.Add(d1);
                wiDarkSensor0Noise.Add(d2);
                wiDarkSensor1Median.Add(d3);
                wiDarkSensor1Noise.Add(d4);
                wiDarkSensor0NoisePercnt.Add(d5);

                // The dark reference is the loaded dark master in image-file mode, or the stack of
                // the captured darks.
                var dark_frame = UseImageFilesForExposureSequence ? darkMasterFrame : ProcessStackedFiles(frame1, false);


                if (!UseImageFilesForExposureSequence && SaveProcessFiles && dark_frame != null)
                {
                    // The dark master and the offset file are written only for live runs with
                    // saving on.
                    ForcedWriteFile(dark_frame, path, "dark-master", string.Empty);
                    ProcessOffsetFile(dark_frame, path, filePrefixIdentifier);
                }

                // Without a dark reference no signal can be corrected. The stats text is replaced,
                // not appended, and the camera loop ends.
                if ((fliProCameraManager.ActiveCamera.IsAborted) || (dark_frame == null))
                {
                    stats = "Unable to complete because the " + (fliProCameraManager.ActiveCamera.IsAborted ? "Process was Aborted." : "Dark frames were not found");
                    break;
                }

                // Slot 0 of the per-exposure arrays receives the dark values, with false for
                // Sensor0 and true for Sensor1.
                ProcessFrames(0, applyToFrames, dark_frame, false, wiSensor0Median1, wiSensor0Median2, wiSensor0Noise1, wiSensor0Noise2, wiSensor0NoisePercnt1);
                ProcessFrames(0, applyToFrames, dark_frame, true, wiSensor1Median1, wiSensor1Median2, wiSensor1Noise1, wiSensor1Noise2, wiSensor1NoisePercnt1);
                // Releases the two kept darks; row 0 must have a count of at least two, or the
                // index 1 lookup throws.
                fliProCameraManager.ActiveCamera.SetFrameIsInUse(applyToFrames[0], false);
                fliProCameraManager.ActiveCamera.SetFrameIsInUse(applyToFrames[1], false);

                #region Pause for External Light
                // The counterpart of the dark prompt: the operator turns the LEDs on, the internal
                // LED is switched on for cameras that are neither FTM nor IMX183, and ISB runs
                // enable LEDOnDuringExposure.
                if (!isISB)
                {
                    if (!UseImageFilesForExposureSequence)
                    {
                        if ((fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()) ||
                                                (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode()))
                        {
                            result = MessageBox.Show("Ready to capture the Images Frames.\nPlease turn ON the LEDs and select OK.\n\nCancel will Stop the routine.",
                                               "Capturing Image Frames",
                                               MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        else
                        {
                            result = MessageBox.Show("Ready to capture the Images Frames.\nIf an internal LED exists on the camera, it will be used.\nOtherwise, please turn ON the LEDs and select OK.\n\nCancel will Stop the routine.",
                                               "Capturing Image Frames",
                                               MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                            fliProCameraManager.ActiveCamera.LEDOn = true;
                        }
                        if (result == MessageBoxResult.Cancel)
                        {
                            stats += "\nProcess Canceled by user when capturing Images for camera: " + fliProCameraManager.ActiveCamera.SerialNumber + "\n\nProcess Aborted.";
                            fliProCameraManager.ActiveCamera.IsAborted = true;
                            break;
                        }
                    }
                }
                else
                {
                    LEDOnDuringExposure = true;
                }

                #endregion Pause for External Light
                // Signal frames use the frame type the original camera had when the routine
                // started.
                fliProCameraManager.ActiveCamera.FrameType = frameType;


                if (!ExposuresAsLEDOnTime)
                {
                    // Set again because the dark phase may have run with the units left from
                    // ExposuresAsLEDOnTime.
                    fliProCameraManager.ActiveCamera.ExposureUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;
                }
                // Start apply noise values for each exposure time
                for (int exposure = 1; exposure < exposureData.Count - 1; exposure++)
                {
                    // The loop covers rows 1 to Count-2; with 5 rows it runs exposures 1, 2 and 3,
                    // and row 4 is left for the dark-growth frames. The camera exposure changes
                    // per row only when CSV values are exposure times.
                    if (!ExposuresAsLEDOnTime)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = exposureData[exposure].Exposure;
                    }

                    if (isISB)
                    {
                        if (ExposuresAsLEDOnTime)
                        {
                            // When CSV values are LED on-times, the row value itself becomes the
                            // on-time.
                            LEDOnTime = FliProCamera.GetTimeFromUnits(exposureData[exposure].Exposure, FliProCamera.ExposureUnits_Enum.units_uSecs);
                        }
                        else
                        {
                            // Otherwise the on-time is the exposure minus the fixed offset; for
                            // example, a 1000 µs exposure with an offset of 100 would give 900.
                            LEDOnTime = FliProCamera.GetTimeFromUnits(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits) - LEDOffTime;
                        }
                        // The on-time is written to the camera as an unsigned duration.
                        fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)LEDOnTime;
                    }

                    // If the signal noise is out of acceptable tolerances before the image was compensated then recapture. 
                    //
                    // Note: Always check the first signal which is usually bad when a signal image is captured after a dark.
                    int signalCaptureCount = 3;

                    // Each exposure gets up to three captures. A capture passes when both sensors'
                    // two noise values differ by no more than NoiseValidationValue; after three
                    // failures the last capture is kept.
                    while (signalCaptureCount > 0)
                    {
                        // Only captures new frames for the given exposure time
                        if (exposure != ExposureIndexApplyTo + 1)
                        {
                            for (int f = 0; f < applyToFrames.Count; f++)
                            {
                                applyToFrames[f].Camera.SetFrameIsInUse(applyToFrames[f], false);
                            }
                        }

                        // Cleared on every attempt so a retry replaces the previous set instead of
                        // adding to it.
                        applyToFrames.Clear();

                        for (int i = 0; i < exposureData[exposure].Count; i++)
                        {
                            // The last argument is false because only the very first dark capture
                            // gets true.
                            frame1 = GetNextSequenceFrame(LEDOnMicroSeconds, exposure, i, exposureData, false);

                            if (fliProCameraManager.ActiveCamera.IsAborted || fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                break;
                            }
                            // Every frame is added to the list, but only the first two are marked
                            // in use.
                            if (i < 2)
                            {
                                frame1.Camera.SetFrameIsInUse(frame1, true);
                            }

                            applyToFrames.Add(frame1);
                            
                            if (!UseImageFilesForExposureSequence && SaveProcessFiles && frame1 != null)
                            {
                                // The suffix combines frame and exposure number; for example, i =
                                // 0 at exposure 3 gives "-001-03".
                                ForcedWriteFile(frame1, path, filePrefixIdentifier, (i + 1).ToString("-000-") + exposure.ToString("00"), true);
                            }

                            if (fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                break;
                            }
                            else if (UseImageFilesForExposureSequence)
                            {
                                fliProCameraManager.StatusProgressIncrement(true);
                            }
                        }

                        if (fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            break;
                        }

                        // Get the Averge values for the Dark Frame images sent, then use it for both Dark Average and Signal Average.
                        ProcessFrames(exposure, applyToFrames, dark_frame, false, wiSensor0Median1, wiSensor0Median2, wiSensor0Noise1, wiSensor0Noise2, wiSensor0NoisePercnt1);
                        ProcessFrames(exposure, applyToFrames, dark_frame, true, wiSensor1Median1, wiSensor1Median2, wiSensor1Noise1, wiSensor1Noise2, wiSensor1NoisePercnt1);

                        // A difference between the two noise readings on either sensor that
                        // exceeds the tolerance uses up one attempt and is logged with both
                        // sensors' values.
                        if ((Math.Abs(wiSensor0Noise1[exposure] - wiSensor0Noise2[exposure]) > NoiseValidationValue) ||
                            (Math.Abs(wiSensor1Noise1[exposure] - wiSensor1Noise2[exposure]) > NoiseValidationValue))
                        {

                            signalCaptureCount--;
                            fliProCameraManager.ActiveCamera.LogEvent(strFTM_ISB + " Bad Capture - Noise failed: i = " + exposure +
                                                                     ", wiSensor0Noise1[i] = " + wiSensor0Noise1[exposure] + ", wiSensor0Noise2[i] = " + wiSensor0Noise2[exposure] +
                                                                                                           ", wiSensor1Noise1[i] = " + wiSensor1Noise1[exposure] + ", wiSensor1Noise2[i] = " + wiSensor1Noise2[exposure]);
                        }
                        else
                        {
                            // A passing capture sets the counter to zero to end the retries.
                            signalCaptureCount = 0;
                        }
                    }

                    if (fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        break;
                    }

                    // New arrays are made for each exposure because the previous ones are already
                    // stored in the summary lists.
                    d1 = new double[totalWidth];
                    d2 = new double[totalWidth];
                    d3 = new double[totalWidth];
                    d4 = new double[totalWidth];
                    d5 = new double[totalWidth];

                    // Get the Averge values for the Signal Frame images sent, subtract the Dark Average 
                    // Signal median / Dark median
                    ProcessFramesTotals(applyToFrames, dark_frame, d1, d2, d3, d4, d5);

                    // At the PRNU exposure the frames are handed to SaveApplyToFrames; otherwise
                    // the first two are released right away.
                    if (CalculatePRNUFile && exposure == ExposureIndexApplyTo)
                    {
                        SaveApplyToFrames(applyToFrames);
                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.SetFrameIsInUse(applyToFrames[0], false);
                        fliProCameraManager.ActiveCamera.SetFrameIsInUse(applyToFrames[1], false);
                    }


                    // Each summary list gains one entry per exposure, after the dark entry at
                    // index 0.
                    wiDarkSensor0Median.Add(d1);
                    wiDarkSensor0Noise.Add(d2);
                    wiDarkSensor1Median.Add(d3);
                    wiDarkSensor1Noise.Add(d4);
                    wiDarkSensor0NoisePercnt.Add(d5);
                }

                // Dark-growth frames are gathered only if the signal phase finished; the signal
                // frames still held are released first.
                if (!fliProCameraManager.ActiveCamera.IsAborted)
                {
                    for (int f = 0; f < applyToFrames.Count; f++)
                    {
                        applyToFrames[f].Camera.SetFrameIsInUse(applyToFrames[f], false);
                    }

                    applyToFrames.Clear();

                    if (UseImageFilesForExposureSequence)
                    {
                        string fileNameSearch = "*dark-growth-*.* ";
                        // In image-file mode at least two matching files are needed, and the first
                        // two are used; otherwise the list stays empty.
                        List<string> lsFiles = new List<string>(Directory.EnumerateFiles(ImageFilesFolder, fileNameSearch, SearchOption.TopDirectoryOnly));


                        if (lsFiles.Count > 1)
                        {
                            frame1 = GetFileFrame(lsFiles[0]);
                            frame1.Camera.SetFrameIsInUse(frame1, true);

                            applyToFrames.Add(frame1);

                            frame1 = GetFileFrame(lsFiles[1]);
                            frame1.Camera.SetFrameIsInUse(frame1, true);

                            applyToFrames.Add(frame1);
                        }
                    }
                    else
                    {
                        #region Pause for No Light

                        // The same prompt pattern as the first darks: Cancel ends the camera loop,
                        // and ISB runs only disable LEDOnDuringExposure.
                        if (!isISB)
                        {
                            if ((fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()) ||
                                                (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode()))
                            {
                                result = MessageBox.Show("Ready to capture the Final 2 Dark Frames.\nPlease turn OFF the LEDs and select OK.\n\nCancel will Stop the routine.",
                                                   "Capturing Dark Frames",
                                                   MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            }
                            else
                            {
                                result = MessageBox.Show("Ready to capture the Final 2 Dark Frames.\nIf an internal LED exists on the camera, it will be turn OFF.\nOtherwise, please turn OFF the LEDs and select OK.\n\nCancel will Stop the routine.",
                                                   "Capturing Image Frames",
                                                   MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                fliProCameraManager.ActiveCamera.LEDOff = true;
                            }
                            if (result == MessageBoxResult.Cancel)
                            {
                                stats += "\nProcess Canceled by user when capturing Darks for camera: " + fliProCameraManager.ActiveCamera.SerialNumber + "\n\nProcess Aborted.";
                                fliProCameraManager.ActiveCamera.IsAborted = true;
                                break;
                            }
                        }
                        else
                        {
                            LEDOnDuringExposure = false;
                        }
                        #endregion Pause for No Light

                        // Dark-growth frames use the exposure of the last CSV row.
                        fliProCameraManager.ActiveCamera.ExposureTime = exposureData[exposureData.Count - 1].Exposure;

                        for (int i = 0; i < exposureData[exposureData.Count - 1].Count; i++)
                        {
                            // Captured with GrabFrame, not GetNextSequenceFrame. Each frame is
                            // marked in use and written with the suffix "-dark-growth-" plus a
                            // two-digit index.
                            frame1 = GrabFrame(LEDOnMicroSeconds, false);
                            frame1.Camera.SetFrameIsInUse(frame1, true);

                            applyToFrames.Add(frame1);

                            if (SaveProcessFiles && frame1 != null)
                            {
                                ForcedWriteFile(frame1, path, filePrefixIdentifier, "-dark-growth-" + i.ToString("00"), true);
                            }

                            if (fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                break;
                            }
                            else if (UseImageFilesForExposureSequence)
                            {
                                fliProCameraManager.StatusProgressIncrement(true);
                            }
                        }
                    }
                }

                // An out-of-range index is clamped to the middle row and written back to the
                // property; with 7 rows an index of 9 becomes 3.
                if (MiddleImageExposureIndex >= wiSensor0Median1.Length)
                {
                    MiddleImageExposureIndex = wiSensor0Median1.Length / 2;
                }
                // The median at this row is the reference level passed to the total statistics for
                // each sensor.
                double wiSensor0MedianPRNU = wiSensor0Median1[MiddleImageExposureIndex];
                double wiSensor1MedianPRNU = wiSensor1Median1[MiddleImageExposureIndex];

                // Info for background vs Min ranges Table
                int[] sensor0_sorted_dark_min_max_av0 = new int[2];
                int[] sensor0_sorted_dark_min_max_av1 = new int[2];
                int[] sensor0_sorted_dark_min_max_av2 = new int[2];
                int[] sensor1_sorted_dark_min_max_av0 = new int[2];
                int[] sensor1_sorted_dark_min_max_av1 = new int[2];
                int[] sensor1_sorted_dark_min_max_av2 = new int[2];
                int[] sensor0_growth_quality = new int[22];

                // Statistics are computed only when no abort occurred in this camera's pass.
                if (!fliProCameraManager.ActiveCamera.IsAborted)
                {
                    double[] sensorMeans = GetSensorMeans(dark_frame);

                    List<double[]> lsDarkGrowthValues = ProcessDarkGrowthValues(applyToFrames);

                    // This must run before the whole-image statistics because it fills the min/max
                    // and growth-quality arrays that call reads.
                    ProcessTotalStatistics(path, filePrefixIdentifier, wiDarkSensor0Median, wiDarkSensor0Noise, wiDarkSensor1Median, wiDarkSensor1Noise, wiDarkSensor0NoisePercnt, wiSensor0MedianPRNU, wiSensor1MedianPRNU, sensor0_growth_quality, ref sensor0_sorted_dark_min_max_av0, ref sensor0_sorted_dark_min_max_av1, ref sensor0_sorted_dark_min_max_av2, ref sensor1_sorted_dark_min_max_av0, ref sensor1_sorted_dark_min_max_av1, ref sensor1_sorted_dark_min_max_av2);
                    ProcessWholeImageStatistics(path, filePrefixIdentifier, exposureData, sensor0_growth_quality, sensorMeans, lsDarkGrowthValues, sensor0_sorted_dark_min_max_av0, sensor0_sorted_dark_min_max_av1, sensor0_sorted_dark_min_max_av2, sensor1_sorted_dark_min_max_av0, sensor1_sorted_dark_min_max_av1, sensor1_sorted_dark_min_max_av2, wiSensor0Median1, wiSensor0Median2, wiSensor0Noise1, wiSensor0Noise2, wiSensor0NoisePercnt1, wiSensor1Median1, wiSensor1Median2, wiSensor1Noise1, wiSensor1Noise2, wiSensor1NoisePercnt1);

                    if (CalculatePRNUFile)
                    {
                        // The PRNU-corrected output uses the dark reference and the Sensor0 median
                        // and noise lists.
                        CalculatePRNUCorrectedFile(path, filePrefixIdentifier, dark_frame, wiDarkSensor0Median, wiDarkSensor0Noise);
                    }
                }

                fliProCameraManager.ActiveCamera.IsSaveExposureToFITFileChecked = isSaveExposureToFITFileChecked;
                fliProCameraManager.ActiveCamera.IsSaveExposureToJPEGFileChecked = isSaveExposureToJPEGFileChecked;
                fliProCameraManager.ActiveCamera.IsSaveExposureToPNGFileChecked = isSaveExposureToPNGFileChecked;
                fliProCameraManager.ActiveCamera.IsSaveExposureToBINFileChecked = isSaveExposureToBINFileChecked;
                fliProCameraManager.ActiveCamera.IsSaveExposureToRCDFileChecked = isSaveExposureToRCDFileChecked;
                fliProCameraManager.ActiveCamera.IsSaveExposureToRAWFileChecked = isSaveExposureToRAWFileChecked;
                fliProCameraManager.ActiveCamera.IsSaveExposureToTIFFFileChecked = isSaveExposureToTIFFFileChecked;
                fliProCameraManager.ActiveCamera.IsSaveMetaDataToFileChecked = isSaveMetaDataToFileChecked;
                fliProCameraManager.ActiveCamera.IsTiffCompressionNoneChecked = isTIFFCompressionNoneChecked;
                fliProCameraManager.ActiveCamera.IsTiffCompressionZIPChecked = isTIFFCompressionZIPChecked;
                fliProCameraManager.ActiveCamera.SaveSectorsAsFiles = saveSectorsAsFiles;
                fliProCameraManager.ActiveCamera.UseLowGainImageChecked = useLowGainImageChecked;
                fliProCameraManager.ActiveCamera.UseHighGainImageChecked = useHighGainImageChecked;
                fliProCameraManager.ActiveCamera.UseMergedImageChecked = useMergedImageChecked;

                // Restores the frame type the camera had before the darks were forced to NORMAL.
                fliProCameraManager.ActiveCamera.FrameType = ftype;
                fliProCameraManager.StatusProgressFinished();

                #region Complete

                // Records this camera's outcome; on success it also records the folder that holds
                // its files.
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    stats += "\nProcess Aborted when capturing Images for camera: " + fliProCameraManager.ActiveCamera.SerialNumber;
                }
                else
                {
                    stats += "\nImages successfully captured for camera: " + fliProCameraManager.ActiveCamera.SerialNumber;
                    stats += "\nFiles are in folder: " + path;
                }
                #endregion Complete

            }

            // The dialog offers OK and Cancel, but the choice is not read; the routine continues
            // either way.
            MessageBox.Show(strFTM_ISB + " Exposure Sequence is complete.\n" + stats, strFTM_ISB + " Exposure Sequence", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

            // The original camera is made active again first, so the exposure, frame count and
            // crop restored below apply to it.
            fliProCameraManager.ActiveIndex = activeCameraIndex;
            fliProCameraManager.ActiveCamera.ExposureTime = exposureTime;
            fliProCameraManager.ActiveCamera.ExposureUnits = lastExposureUnits;

            // Restore the Exposure Time selection and frame count.
            fliProCameraManager.IsCheckedExposureTime = ExposureTimeRadioButton;
            fliProCameraManager.ActiveCamera.FrameCountType = frameCountType;

            // Restore starting states.
            LEDOnDuringExposure = saveLEDOnDuringExposure;
            // LED values are restored after all cameras, since ISB runs changed them during
            // capture.
            LEDOnTime = saveLEDOnTime;

            // Restore crop conditions
            fliProCameraManager.ActiveCamera.ImageAreaWH = new FliRectangleWH(saveImage_UpperLeftX, saveImage_UpperLeftY,
                saveImage_Width, saveImage_Height);
            // The crop rectangle above is written first, then the whole-image and custom flags, so
            // the operator's original crop choice wins.
            fliProCameraManager.ActiveCamera.IsCheckedWholeImage = wasWholeImage;
            fliProCameraManager.ActiveCamera.IsCheckedCustom = wasCustom;

            // Clears the re-entry guard before listeners are told the job finished.
            routineActive = false;

            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted));
            // Done so that threads in Debug mode can still check temperature:
            fliProCameraManager.ActiveCamera.StartBackgroundFrameParsing(FliProCamera.PurgeActionEnum.ForcePurge);

        }

        #endregion
    }
}
