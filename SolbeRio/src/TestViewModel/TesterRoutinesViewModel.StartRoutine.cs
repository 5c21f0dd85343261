/*
 * Converts between LED on-time and preflash exposure times and the positions of their sliders, and
 * starts the selected tester routine on a worker thread. The slider handlers turn a position into
 * a time through a banded scale, and the UpdateLEDOnTime*Slider methods turn typed text back into
 * a position. Each path then recomputes the matching clock value. Start toggles between launching
 * and aborting. StartThread refreshes tool settings, asks the user to confirm any active
 * image-correction option, and then dispatches the routine. Routines that need hardware go through
 * StartCameraRoutine, which first checks, and may change, the active camera.
 */
#region Using directives

using System;
using System.Windows;
using System.Linq;
using System.Diagnostics;
using System.Threading;

using DrataNo;
using static DrataNo.FliPro;
using CalteBex.Mvvm;

#endregion

/// <summary>
/// Invokes Control Panel Tests. 
/// </summary>
namespace SolbeRio.TestViewModel
{
  public partial class TesterRoutinesViewModel : ObservableProperties
  {
    /************************************************************************/
    #region PROPERTIES_AFFECTED Code, State Machine with Status (MVVM) Pattern
    /************************************************************************/

        public void slrLEDOnTimeLow_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The handler acts only when the change comes from the slider itself. It skips changes
            // made while the on-time text is being applied, and changes made while MouseIsDown is
            // false.
            if (!IsInLEDOnTimeTextChanged && MouseIsDown)
            {
                // Clearing MouseIsDown while the value and clock are set makes any nested
                // ValueChanged raised by those assignments fail the guard above. It is set back to
                // true at the end.
                MouseIsDown = false;
                // The scale has bands. Positions 0 to 10 map one to one. From 119 each step adds
                // 100, so 150 gives 1000 + 31*100 = 4100. From 209 each step adds 1000, so 250
                // gives 10000 + 41*1000 = 51000. The two middle bands use the named constants as
                // their base and step. Convert.ToInt32 rounds a fractional position to the nearest
                // integer, with ties going to the even one.
                if (e.NewValue < 11)
                {
                    LEDOnTimeLowValue = Convert.ToInt32(e.NewValue);
                }
                else if (e.NewValue < 29)
                {
                    LEDOnTimeLowValue = 10 + Convert.ToInt32((e.NewValue - PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD) * 5.0);
                }
                else if (e.NewValue < 119)
                {
                    LEDOnTimeLowValue = CONTINUOUS_PROGRESS_BAR_COUNT + Convert.ToInt32((e.NewValue - 29) * PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD);
                }
                else if (e.NewValue < 209)
                {
                    LEDOnTimeLowValue = 1000 + Convert.ToInt32((e.NewValue - 119) * 100.0);
                }
                else
                {
                    LEDOnTimeLowValue = 10000 + Convert.ToInt32((e.NewValue - 209) * 1000.0);
                }

                // The clock is recomputed from the new time and the current units, so it always
                // follows the last slider move.
                LEDOnTimeLowClock = FliProCamera.GetClockFromTime(LEDOnTimeLowValue, LEDOnTimeLowUnits);
                MouseIsDown = true;
            }
        }

        /// <summary>
        /// Uses the same banded position-to-time scale as the low on-time handler, but writes
        /// LEDOnTimeValue and LEDOnTimeClock.
        /// </summary>
        public void slrLEDOnTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The same guard as the low on-time handler. Text edits and non-mouse changes are
            // ignored.
            if (!IsInLEDOnTimeTextChanged && MouseIsDown)
            {
                MouseIsDown = false;
                if (e.NewValue < 11)
                {
                    LEDOnTimeValue = Convert.ToInt32(e.NewValue);
                }
                else if (e.NewValue < 29)
                {
                    LEDOnTimeValue = 10 + Convert.ToInt32((e.NewValue - PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD) * 5.0);
                }
                else if (e.NewValue < 119)
                {
                    LEDOnTimeValue = CONTINUOUS_PROGRESS_BAR_COUNT + Convert.ToInt32((e.NewValue - 29) * PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD);
                }
                else if (e.NewValue < 209)
                {
                    LEDOnTimeValue = 1000 + Convert.ToInt32((e.NewValue - 119) * 100.0);
                }
                else
                {
                    LEDOnTimeValue = 10000 + Convert.ToInt32((e.NewValue - 209) * 1000.0);
                }

                LEDOnTimeClock = FliProCamera.GetClockFromTime(LEDOnTimeValue, LEDOnTimeUnits);
                MouseIsDown = true;
            }
        }

        /// <summary>
        /// Uses the same banded scale as the LED handlers. It is guarded only by the preflash
        /// text-change flag and does not check MouseIsDown, so it runs for any slider change
        /// outside a text edit.
        /// </summary>
        public void slrPreflashExposureTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInPreflashExposureTimeTextChanged)
            {
                if (e.NewValue < 11)
                {
                    PreflashExposureTimeValue = Convert.ToInt32(e.NewValue);
                }
                else if (e.NewValue < 29)
                {
                    PreflashExposureTimeValue = 10 + Convert.ToInt32((e.NewValue - PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD) * 5.0);
                }
                else if (e.NewValue < 119)
                {
                    PreflashExposureTimeValue = CONTINUOUS_PROGRESS_BAR_COUNT + Convert.ToInt32((e.NewValue - 29) * PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD);
                }
                else if (e.NewValue < 209)
                {
                    PreflashExposureTimeValue = 1000 + Convert.ToInt32((e.NewValue - 119) * 100.0);
                }
                else
                {
                    PreflashExposureTimeValue = 10000 + Convert.ToInt32((e.NewValue - 209) * 1000.0);
                }

                // Recomputed in the preflash units after every accepted slider change.
                PreflashExposureTimeClock = FliProCamera.GetClockFromTime(PreflashExposureTimeValue, PreflashExposureTimeUnits);
            }
        }

        /// <summary>
        /// Works as a toggle. When the button reads "Abort" and a routine is active, it aborts;
        /// otherwise it launches a new run.
        /// </summary>
        public void Start()
        {
            // The abort path cancels the camera exposure and drops queued frames. It does not join
            // the worker thread; StartThread resets the button text itself when it returns.
            if (StartButtonText.Equals("Abort") && routineActive)
            {
                fliProCameraManager.ActiveCamera.CancelExposure();
                FrameQueue.Clear();
            }
            else
            {
                // The button text is set before the thread starts. A second click takes the abort
                // branch only once routineActive is also true.
                StartButtonText = "Abort";
                // Non-engineering builds run the routine picked from the client list. Engineering
                // builds use ActiveRoutine instead.
                Routine_Enum routine = ActiveRoutineClients;
                if (fliProCameraManager.EngineeringBuild)
                {
                    routine = ActiveRoutine;
                }
                // The routine runs on its own thread so the UI thread stays responsive. The lambda
                // captures the local routine value chosen above.
                Thread t = new Thread(new ThreadStart(() => StartThread(routine)));
                t.Start();
            }
        }

        /// <summary>
        /// Same toggle as Start(), but the caller names the routine. It also records in
        /// RoutineAborted whether this call was an abort.
        /// </summary>
        public void Start(Routine_Enum routine)
        {
            if (StartButtonText.Equals("Abort") && routineActive)
            {
                RoutineAborted = true;
                fliProCameraManager.ActiveCamera.CancelExposure();
                FrameQueue.Clear();
            }
            else
            {
                RoutineAborted = false;
                StartButtonText = "Abort";
                Thread t = new Thread(new ThreadStart(() => StartThread(routine)));
                t.Start();
            }
        }

        /// <summary>
        /// Worker-thread body. It prepares the camera and settings, asks for confirmation when any
        /// of four correction or mode options is on, and then dispatches the routine. Any exception
        /// is shown in a message box and clears routineActive.
        /// </summary>
        public void StartThread(Routine_Enum routine)
        {
            try
            {
                FliProCameraManager.NameThread("StartThread");
                WindowWrapper mainWindow = new WindowWrapper(Process.GetCurrentProcess().MainWindowHandle);

                // Resets the abort flag and discards frames left from a previous run, so the new
                // routine starts without stale frames.
                fliProCameraManager.ActiveCamera.IsAborted = false;
                fliProCameraManager.ActiveCamera.DisgardUnprocessedFrames();

                // All tool settings are pushed, from this view model, cpvm and the camera manager,
                // before the queue is cleared and the routine runs. Routines then see the current
                // panel values.
                SetMergeImageSettings();
                UpdateToolSettings();
                cpvm.UpdateToolSettings();
                fliProCameraManager.UpdateToolSettings(true);

                FrameQueue.Clear();
                ClearCancelGrabPending();
                // The diagnostic subroutine name is reset so a routine does not inherit the
                // previous run's value.
                DiagSubroutine = string.Empty;

                // Each of the four checks shows a Yes/No warning. Answering No restores the Start
                // text and returns before any routine runs. DefaultDesktopOnly lets the box appear
                // from this non-UI thread.
                if (fliProCameraManager.ApplyFlatFieldCorrection || fliProCameraManager.SubtractReferenceFiles || fliProCameraManager.MergeLowGain)
                {
                    if (MessageBox.Show("Image correction is active. This may affect the results of this test routine.\nTo disable image correction, select the Post Process tab and change the settings.\n\nDo you want to continue?",
                        "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.No)
                    {
                        StartButtonText = BUTTON_TEXT_START;
                        return;
                    }
                }
                if (fliProCameraManager.UseDSNUFiles || fliProCameraManager.UsePRNUFiles)
                {
                    if (MessageBox.Show("Image correction is active. This may affect the results of this test routine.\nTo disable image correction, select the Stream tab and change the settings.\n\nDo you want to continue?",
                        "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.No)
                    {
                        StartButtonText = BUTTON_TEXT_START;
                        return;
                    }
                }
                if (fliProCameraManager.ActiveCamera.UseClearingExposure)
                {
                    if (MessageBox.Show("Clearing Exposure is active. This may affect the results of this test routine.\nTo disable Clearing Exposure, select the Exposure tab and uncheck 'Use Clearing Exposure'.\n\nDo you want to continue?",
                        "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.No)
                    {
                        StartButtonText = BUTTON_TEXT_START;
                        return;
                    }
                }

                if (fliProCameraManager.FrameAcknowledgmentMode)
                {
                    if (MessageBox.Show("Frame Acknowledgment Mode is active. This may affect the results of this test routine.\nTo disable Frame Acknowledgment Mode, select the Stream tab and uncheck 'Frame Acknowledgment Mode'.\n\nDo you want to continue?",
                        "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.No)
                    {
                        StartButtonText = BUTTON_TEXT_START;
                        return;
                    }
                }

                try
                {
                    // The active routine name is looked up first in RoutineList, then in
                    // RoutineListClients. If it is in neither, First throws, the catch swallows
                    // it, and TestRoutineActiveName keeps its previous value.
                    if (RoutineList.Where(item => item.ValueEnum == routine).Count() > 0)
                    {
                        fliProCameraManager.TestRoutineActiveName = RoutineList.Where(item => item.ValueEnum == routine).First().ValueString;
                    }
                    else
                    {
                        fliProCameraManager.TestRoutineActiveName = RoutineListClients.Where(item => item.ValueEnum == routine).First().ValueString;
                    }
                }
                catch
                {
                    //ignore
                }

                // Routines that can work from image files run directly here. The rest, and any
                // routine not listed, go through StartCameraRoutine, which requires a connected
                // camera.
                switch (routine)
                {
                    case Routine_Enum.Routine_AnalyzePixelValues:
                        AnalyzePixelValues();
                        break;
                    case Routine_Enum.Routine_CompareFiles:
                        CompareFiles();
                        break;
                    case Routine_Enum.Routine_ConstructedGain:
                        ConstructedGain();
                        break;
                    case Routine_Enum.Routine_ConvertFrame:
                        ConvertFrame();
                        break;
                    case Routine_Enum.Routine_CreateThresholdFile:
                        CreateThresholdFile();
                        break;
                    case Routine_Enum.Routine_DSNUFrameCalculation:
                    case Routine_Enum.Routine_DSNUFrameCalculationClient:
                        DSNUFrameCalculation();
                        break;
                    case Routine_Enum.Routine_FileGenerator:
                        GenerateImageFiles();
                        break;
                    case Routine_Enum.Routine_FlatFieldCorrection:
                        FlatFieldCorrection();
                        break;
                    case Routine_Enum.Routine_FPNFrameCalculationTotals:
                        FPNFrameCalculationTotals();
                        break;
                    case Routine_Enum.Routine_GenerateFrame:
                        // Start runs the panel's first action whose files are given: the difference
                        // of Base and Subtract File, else the average of the File List.
                        if (!string.IsNullOrEmpty(BaseFile) && !string.IsNullOrEmpty(SubtractFile))
                        {
                            GenerateDifference();
                        }
                        else
                        {
                            GenerateAverage();
                        }
                        break;
                    // Both exposure sequences share one method. The flag is true only for the ISB
                    // variant, and file mode is chosen by UseImageFilesForExposureSequence.
                    case Routine_Enum.Routine_FTMExposureSequence:
                    case Routine_Enum.Routine_ISBExposureSequence:
                        if (UseImageFilesForExposureSequence)
                        {
                            FTMExposureSequence(routine == Routine_Enum.Routine_ISBExposureSequence);
                        }
                        else
                        {
                            StartCameraRoutine(routine);
                        }
                        break;
                    case Routine_Enum.Routine_IMXTest:
                        // IMXTest runs from files only when both ISBTestActive and the file option
                        // are set. Otherwise it needs a camera.
                        if (ISBTestActive && UseImageFilesForExposureSequence)
                        {
                            IMXTest();
                        }
                        else
                        {
                            StartCameraRoutine(routine);
                        }
                        break;
                    case Routine_Enum.Routine_LinearityTest:
                        LinearityTest();
                        break;
                    case Routine_Enum.Routine_MergeCalculate:
                        MergeCalculate(false);
                        break;
                    case Routine_Enum.Routine_MergeCalculateClient:
                        MergeCalculate(true);
                        break;
                    case Routine_Enum.Routine_MergeFrames:
                        MergeFrames();
                        break;
                    case Routine_Enum.Routine_NegativeFlatGenerator:
                        NegativeFlatGenerator();
                        break;
                    case Routine_Enum.Routine_QuarterImageModify:
                        QuarterImageModify();
                        break;
                    case Routine_Enum.Routine_RatioCalculation:
                        RatioCalculation();
                        break;
                    case Routine_Enum.Routine_RowCapture:
                        RowCapture();
                        break;
                    case Routine_Enum.Routine_StackFramesDifference:
                        StackFramesDifference(MainImageType);
                        break;
                    case Routine_Enum.Routine_DarkFrameUniformity:
                        // Dark-frame uniformity runs without the camera checks when its own test
                        // says no camera is needed.
                        if (!CameraIsRequiredForDarkFrameUniformity())
                        {
                            AnalyzeDarkFrameUniformity();
                        }
                        else
                        {
                            StartCameraRoutine(routine);
                        }
                        break;
                    case Routine_Enum.Routine_StackFrames:
                        // Frame stacking makes the same choice as dark-frame uniformity, through
                        // CameraIsRequiredForStacking.
                        if (!CameraIsRequiredForStacking())
                        {
                            StackFrames();
                        }
                        else
                        {
                            StartCameraRoutine(routine);
                        }
                        break;
                    case Routine_Enum.Routine_UndoImageCorrection:
                        UndoImageCorrection();
                        break;
                    // The serial-port routine does nothing here.
                    case Routine_Enum.Routine_SerialPort:
                        break;
                    default:
                        StartCameraRoutine(routine);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in TesterRoutinesViewModel.StartThread:\n" + ex.Message + "\n\n" + ex.StackTrace, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                routineActive = false;
            }

            // Reached after a normal finish or an exception. The early returns above set the Start
            // text themselves.
            StartButtonText = BUTTON_TEXT_START;
        }

        /// <summary>
        /// Runs a routine that needs hardware. Before any camera check it may re-select the active
        /// camera, preferring a Gen 2 camera and falling back to a legacy one. It then refuses
        /// file, generated and unknown sources, and cameras that are disconnected.
        /// </summary>
        private void StartCameraRoutine(Routine_Enum routine)
        {
            if (fliProCameraManager.ActiveIndex < 0)
            {
                MessageBox.Show("There are no Cameras connected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
            else if (routine == Routine_Enum.Routine_ScrambleFrame)
            {
                // ScrambleFrame needs only a camera index. It skips the camera-type and connection
                // checks and the final StatusProgressFinished call.
                ScrambleFrame();
            }
            else
            {
                // Re-selection happens only when the camera at ActiveIndex is neither legacy nor
                // Gen 2.
                if (!fliProCameraManager.AvailableCameras[fliProCameraManager.ActiveIndex].IsLegacyCamera &&
                    !fliProCameraManager.AvailableCameras[fliProCameraManager.ActiveIndex].IsGen2Camera)
                {
                    // ActiveIndex moves to each Gen 2 camera in turn and stops at the first
                    // connected one. If none is connected, the last Gen 2 camera stays selected.
                    bool found = false;
                    for (int i = 0; i < fliProCameraManager.AvailableCameras.Count; i++)
                    {
                        if (fliProCameraManager.AvailableCameras[i].IsGen2Camera)
                        {
                            found = true;
                            fliProCameraManager.ActiveIndex = i;
                            if (fliProCameraManager.AvailableCameras[i].Camera.IsConnected)
                            {
                                break; //if a Gen 2 Camera is connected then we're done searching
                            }
                        }
                    }
                    // Legacy cameras are tried when no Gen 2 camera exists or the selected camera
                    // is not connected.
                    if (!found || !fliProCameraManager.ActiveCamera.IsConnected)
                    {
                        for (int i = 0; i < fliProCameraManager.AvailableCameras.Count; i++)
                        {
                            // With a Gen 2 camera already selected, the index moves only to a
                            // connected legacy camera. Example: cameras [other, Gen2 off, legacy
                            // on] give index 1 and then index 2. With no Gen 2 camera, the index
                            // moves to each legacy camera and stops at the first connected one.
                            if (fliProCameraManager.AvailableCameras[i].IsLegacyCamera)
                            {
                                if (found && fliProCameraManager.AvailableCameras[fliProCameraManager.ActiveIndex].IsGen2Camera)
                                {
                                    if (fliProCameraManager.AvailableCameras[i].Camera.IsConnected)
                                    {
                                        found = true;
                                        fliProCameraManager.ActiveIndex = i;
                                        break;
                                    }
                                    else
                                    {
                                        found = true;
                                    }
                                }
                                else
                                {
                                    found = true;
                                    if (!fliProCameraManager.AvailableCameras[fliProCameraManager.ActiveIndex].IsGen2Camera)
                                    {
                                        fliProCameraManager.ActiveIndex = i;
                                        if (fliProCameraManager.AvailableCameras[i].Camera.IsConnected)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The checks run in order, so a file or generated source is reported before a lost
                // connection.
                if (fliProCameraManager.ActiveCamera.Type == CameraType.FILE)
                {
                    MessageBox.Show("Tests are not valid for Files. Select a Camera from the drop list.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else if (fliProCameraManager.ActiveCamera.Type == CameraType.GENERATED ||
                      fliProCameraManager.ActiveCamera.Type == CameraType.UNKNOWN)
                {
                    MessageBox.Show("Tests are not valid for Generated Bitmaps. Select a Camera from the drop list.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else if (!fliProCameraManager.ActiveCamera.IsConnected)
                {
                    MessageBox.Show("Camera " + fliProCameraManager.ActiveCamera.SerialNumber + " is no longer connected.\nSelect a Camera from the drop list that is connected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    // A routine with no case here does nothing, but StatusProgressFinished is
                    // still called afterwards.
                    switch (routine)
                    {
                        case Routine_Enum.Routine_AnalyzePixelValues:
                            AnalyzePixelValues();
                            break;
                        case Routine_Enum.Routine_AntiGhosting:
                            AntiGhosting();
                            break;
                        case Routine_Enum.Routine_AuxiliaryPorts:
                            AuxiliaryPorts();
                            break;
                        case Routine_Enum.Routine_BinningTest:
                            BinningTest();
                            break;
                        case Routine_Enum.Routine_BlackLevelAdjust:
                            BlackLevelAdjust();
                            break;
                        case Routine_Enum.Routine_Colbalt230xROI:
                            Cobalt230xROIStart();
                            break;

                        case Routine_Enum.Routine_DarkFrameUniformity:
                            AnalyzeDarkFrameUniformity();
                            break;
                        case Routine_Enum.Routine_DSNUFrameCalculation:
                        case Routine_Enum.Routine_DSNUFrameCalculationClient:
                            DSNUFrameCalculation();
                            break;
                        case Routine_Enum.Routine_FPNFrameCalculationTotals:
                            FPNFrameCalculationTotals();
                            break;
                        case Routine_Enum.Routine_FTMDiagnostics:
                            FTMExposureSequence(false);
                            break;
                        case Routine_Enum.Routine_FTMExposureSequence:
                        case Routine_Enum.Routine_ISBExposureSequence:
                            FTMExposureSequence(routine == Routine_Enum.Routine_ISBExposureSequence);
                            break;
                        case Routine_Enum.Routine_FactoryConfiguration:
                            OpenFactoryConfiguration();
                            break;
                        case Routine_Enum.Routine_ForceTraining:
                            ForceTraining();
                            break;
                        case Routine_Enum.Routine_ConstructedGain:
                            ConstructedGain();
                            break;
                        case Routine_Enum.Routine_CreateThresholdFile:
                            CreateThresholdFile();
                            break;
                        case Routine_Enum.Routine_FileGenerator:
                            GenerateImageFiles();
                            break;
                        case Routine_Enum.Routine_FilterWheelSequence:
                            FilterWheelSequence();
                            break;
                        case Routine_Enum.Routine_FindExposureTime:
                            FindExposureTime();
                            break;
                        case Routine_Enum.Routine_FlashSequence:
                            FlashSequence();
                            break;
                        case Routine_Enum.Routine_IMXTest:
                            IMXTest();
                            break;
                        case Routine_Enum.Routine_LEDControl:
                            LEDControl();
                            break;
                        case Routine_Enum.Routine_LEDSequence:
                            LEDSequence();
                            break;
                        case Routine_Enum.Routine_LinearExposure:
                            LinearExposure(false);
                            break;
                        case Routine_Enum.Routine_LinearExposureClient:
                            LinearExposure(true);
                            break;
                        case Routine_Enum.Routine_MergeCalculate:
                            MergeCalculate(false);
                            break;
                        case Routine_Enum.Routine_MergeCalculateClient:
                            MergeCalculate(true);
                            break;
                        case Routine_Enum.Routine_MergeCorrection:
                            MergeCorrection();
                            break;
                        case Routine_Enum.Routine_MergeFrames:
                            MergeFrames();
                            break;
                        case Routine_Enum.Routine_MultipleCameraImaging:
                            MultipleCameraImaging();
                            break;
                        case Routine_Enum.Routine_NegativeFlatGenerator:
                            NegativeFlatGenerator();
                            break;
                        case Routine_Enum.Routine_PhaseShiftTesting:
                            PhaseShiftTesting();
                            break;
                        case Routine_Enum.Routine_NoSensorTest:
                            SetNoSensorTest();
                            break;
                        case Routine_Enum.Routine_QuickerGain:
                            QuickerGain();
                            break;
                        case Routine_Enum.Routine_QuickPTC:
                            QuickPTC();
                            break;
                        case Routine_Enum.Routine_QuickerPTC:
                            QuickerPTC();
                            break;
                        case Routine_Enum.Routine_SetRegisters:
                            ReadRegister();
                            break;
                        case Routine_Enum.Routine_SetRegistersBlock:
                            ReadRegistersBlock();
                            break;
                        case Routine_Enum.Routine_Colbalt230xADCCalibration:
                            ReadFPGARegister();
                            break;
                        case Routine_Enum.Routine_SeriesTestLinearity:
                            SeriesTestLinearity();
                            break;
                        case Routine_Enum.Routine_SeriesTestQuickerGain:
                            SeriesTestQuickerGain();
                            break;
                        case Routine_Enum.Routine_StackFrames:
                            StackFrames();
                            break;
                        case Routine_Enum.Routine_TestExposure:
                            TestExposure();
                            break;
                        case Routine_Enum.Routine_UndoImageCorrection:
                            UndoImageCorrection();
                            break;
                    }

                    // Called after every dispatched routine, including routines that have no case
                    // in the switch.
                    fliProCameraManager.StatusProgressFinished();
                }
            }
        }

        /// <summary>
        /// Turns sensor training on and then straight off. Status is published before and after the
        /// change. The completion event reports success unless the camera was aborted.
        /// </summary>
        public void ForceTraining()
        {
            fliProCameraManager.PublishStatus("Force Training ... ", false);
            fliProCameraManager.ActiveCamera.SetTrainingEnable(true);
            fliProCameraManager.ActiveCamera.SetTrainingEnable(false);
            fliProCameraManager.PublishStatus("Done", true);
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
        }

        /// <summary>
        /// Inverse of the slider scale, working on typed text. The bands use integer division,
        /// which truncates before Convert.ToInt32. For example, 4150 gives 119 + 3150/100 = 119 +
        /// 31 = 150, and 51000 gives 209 + 41 = 250. The top band is capped at 299, which any value
        /// of 100000 or more reaches. Negative text falls into the first band and is used as the
        /// position unchanged.
        /// </summary>
        public void UpdateLEDOnTimeHighSlider(string newText)
        {
            int newValue = 0;
            if (!string.IsNullOrEmpty(newText))
            {
                // Text that is not an integer gives 0, as empty text does.
                int.TryParse(newText, out newValue);
            }

            if (newValue < 11)
            {
                LEDOnTimeHighSliderValue = newValue;
            }
            else if (newValue < CONTINUOUS_PROGRESS_BAR_COUNT)
            {
                // Truncating division means every time within one band step maps to the same
                // position. Values from 10 to 14 all give position 10.
                LEDOnTimeHighSliderValue = 10 + Convert.ToInt32(((newValue - 10) / 5));
            }
            else if (newValue < 1000)
            {
                LEDOnTimeHighSliderValue = STATS_CONVERSION_GAIN_1_COL + Convert.ToInt32(((newValue - 100) / 10));
            }
            else if (newValue < 10000)
            {
                LEDOnTimeHighSliderValue = 119 + Convert.ToInt32(((newValue - 1000) / 100));
            }
            else
            {
                LEDOnTimeHighSliderValue = Math.Min(209 + Convert.ToInt32((newValue - 10000) / 1000), 299);
            }

            // The clock is computed from the typed value, not the capped position, so times beyond
            // the slider's range still reach the clock.
            LEDOnTimeHighClock = FliProCamera.GetClockFromTime(newValue, LEDOnTimeHighUnits);
        }

        /// <summary>
        /// Same text-to-position mapping and cap as the high on-time method, applied to the low
        /// on-time slider and its clock.
        /// </summary>
        public void UpdateLEDOnTimeLowSlider(string newText)
        {
            int newValue = 0;
            if (!string.IsNullOrEmpty(newText))
            {
                // As in the high on-time method, unparsable text leaves newValue at 0.
                int.TryParse(newText, out newValue);
            }

            if (newValue < 11)
            {
                LEDOnTimeLowSliderValue = newValue;
            }
            else if (newValue < CONTINUOUS_PROGRESS_BAR_COUNT)
            {
                LEDOnTimeLowSliderValue = 10 + Convert.ToInt32(((newValue - 10) / 5));
            }
            else if (newValue < 1000)
            {
                LEDOnTimeLowSliderValue = STATS_CONVERSION_GAIN_1_COL + Convert.ToInt32(((newValue - 100) / 10));
            }
            else if (newValue < 10000)
            {
                LEDOnTimeLowSliderValue = 119 + Convert.ToInt32(((newValue - 1000) / 100));
            }
            else
            {
                LEDOnTimeLowSliderValue = Math.Min(209 + Convert.ToInt32((newValue - 10000) / 1000), 299);
            }

            // Uses the typed value, not the capped slider position, in the low on-time units.
            LEDOnTimeLowClock = FliProCamera.GetClockFromTime(newValue, LEDOnTimeLowUnits);
        }

        /// <summary>
        /// Same mapping and cap again, for the main LED on-time slider. It is the inverse of
        /// slrLEDOnTime_ValueChanged, apart from the rounding differences between the two.
        /// </summary>
        public void UpdateLEDOnTimeSlider(string newText)
        {
            int newValue = 0;
            if (!string.IsNullOrEmpty(newText))
            {
                int.TryParse(newText, out newValue);
            }

            if (newValue < 11)
            {
                LEDOnTimeSliderValue = newValue;
            }
            else if (newValue < CONTINUOUS_PROGRESS_BAR_COUNT)
            {
                LEDOnTimeSliderValue = 10 + Convert.ToInt32(((newValue - 10) / 5));
            }
            else if (newValue < 1000)
            {
                LEDOnTimeSliderValue = STATS_CONVERSION_GAIN_1_COL + Convert.ToInt32(((newValue - 100) / 10));
            }
            else if (newValue < 10000)
            {
                LEDOnTimeSliderValue = 119 + Convert.ToInt32(((newValue - 1000) / 100));
            }
            else
            {
                LEDOnTimeSliderValue = Math.Min(209 + Convert.ToInt32((newValue - 10000) / 1000), 299);
            }

            // The clock follows the typed time in LEDOnTimeUnits, even when the slider is capped
            // at 299.
            LEDOnTimeClock = FliProCamera.GetClockFromTime(newValue, LEDOnTimeUnits);
        }

    #endregion
  }
}
