///////////////////////////////////////////////////////////////////////////////
/// TEST/ROUTINE AREA>
///////////////////////////////////////////////////////////////////////////////
namespace SolbeRio.TestViewModel
{
    using System;
    using System.Windows;
    using System.Threading;
    using System.Collections.Generic;
    

    using CSVLibrary;
    using CalteBex.Mvvm;

    using DrataNo;

    /// <summary>
    /// Interface to the SerialPort Tester routines.
    /// </summary>
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Exposure writes nottested, cast to int, into AuxStates before each grab, so AuxStates
        /// holds these explicit numeric codes rather than the enum type itself.
        /// </summary>
        public enum auxdigsig
        {
            nottested = 0
            , isOK = 1
            , stuck_0 = 2
            , stuck_1 = 3
            , stuck_both = 4
        };

        /// <summary>
        /// Explicit values 0 to 3 fix each device's numeric code, so reordering the members does
        /// not change what a stored or cast code maps to.
        /// </summary>
        public enum FPGADeviceID_Enum
        {
            FPGA_AD9826E = 0,
            FPGA_AD9826F = 1,
            FPGA_AD9826G = 2,
            FPGA_AD9826H = 3,
        }

        /// <summary>
        /// Six image slots with implicit values 0 to 5, listed in the same order as the six
        /// per-slot mean arrays of LinearityClass.
        /// </summary>
        private enum ImageEnum
        {
            lowGainTop,
            lowGainBottom,
            highGainTop,
            highGainBottom,
            mergeTop,
            mergeBottom
        };
        /// <summary>
        /// Exposure sends the member's numeric value after "L" for the three named members, but for
        /// LEDs_Other it sends LEDsValue instead, so 0xFF here only selects that path and is not
        /// itself sent.
        /// </summary>
        public enum LEDs_Enum
        {
            LEDs_None = 0,                              // No LEDs.
            LEDs_Center = 128,                          // Center LED only.
            LEDs_All = 248,                             // All LEDs.
            LEDs_Other = 0xFF                           // Other values up to 255 supported.
        }

        /// <summary>
        /// Implicit values in declaration order: log is 0, gain is 1, fwell is 2.
        /// </summary>
        private enum CollectionModes
        {
            log,
            gain,
            fwell
        };

        /// <summary>
        /// Members take implicit values counting up from 0 in declaration order, so inserting or
        /// removing one renumbers every later member; any stored integer or cast that relies on a
        /// position changes with it.
        /// </summary>
        public enum Routine_Enum
        {
            Routine_AnalyzePixelValues, // == 0
            Routine_AntiGhosting,
            Routine_AuxiliaryPorts,
            Routine_BinningTest,
            Routine_BlackLevelAdjust,
            Routine_Colbalt230xADCCalibration,
            Routine_Colbalt230xROI,
            Routine_CompareFiles,
            Routine_ConstructedGain,
            Routine_ConvertFrame,
            Routine_CreateThresholdFile,
            Routine_DarkFrameUniformity,
            Routine_DSNUFrameCalculation,
            Routine_DSNUFrameCalculationClient,
            Routine_FactoryConfiguration,
            Routine_FileGenerator,
            Routine_FilterWheelSequence,
            Routine_FindExposureTime,
            Routine_FlashSequence,
            Routine_FlatFieldCorrection,
            Routine_ForceTraining,
            Routine_FPNFrameCalculationTotals,
            Routine_FTMDiagnostics,
            Routine_FTMExposureSequence,
            Routine_GenerateFrame,
            Routine_IMXTest,
            Routine_ISBExposureSequence,
            Routine_LEDControl,
            Routine_LEDSequence,
            Routine_LinearExposure,
            Routine_LinearExposureClient,
            Routine_LinearityTest,
            Routine_MergeCalculate,
            Routine_MergeCalculateClient,
            Routine_MergeCorrection,
            Routine_MergeFrames,
            Routine_MultipleCameraImaging,
            Routine_NegativeFlatGenerator,
            Routine_NoSensorTest,
            Routine_PhaseShiftTesting,
            Routine_QuarterImageModify,
            Routine_QuickPTC,
            Routine_QuickerGain,
            Routine_QuickerPTC,
            Routine_RatioCalculation,
            Routine_RowCapture,
            Routine_ScrambleFrame,
            Routine_SerialPort,
            Routine_SeriesTestLinearity,
            Routine_SeriesTestQuickerGain,
            Routine_SetRegisters,
            Routine_SetRegistersBlock,
            Routine_StackFrames,
            Routine_StackFramesDifference,
            Routine_TestExposure,
            Routine_UndoImageCorrection,
        }
        /// <summary>
        /// TestArea
        /// </summary>
        public class TestArea
        {
            public FliPro.FliRectangle region { get; set; }  // FliRectangle specifying area to test.
            public double mean { get; set; }                 // Mean pixel value
            public double stddev { get; set; }               // Standard Deviation

            public TestArea() { }
        }

        /* Test/Routine Area Classes. */
        public class RoutineClass
        {
            public string ValueString { get; set; }     // Value Text - string
            public Routine_Enum ValueEnum { get; set; } // Value Text - Enum
            public string TIPString { get; set; }       // TOOLTIP Text - string

            public RoutineClass() { }
        }

        /// <summary>
        /// One exposure point: the exposure as text and as a number, a count, and the file names
        /// gathered for it.
        /// </summary>
        public class DATA_POINT
        {
            /// <summary>
            /// ExposureTxt and FileNames start non-null (empty string and empty list), so a point
            /// built with either constructor can be printed or appended to without a null check.
            /// </summary>
            public string           ExposureTxt = string.Empty;
            public Int64            Exposure;
            public int              Count;
            public List<string>     FileNames = new List<string>();

            // Default Constructor.
            public DATA_POINT()
            {
            }

            // Full Constructor.
            public DATA_POINT(string exposureTxt, Int64 exposure, int count)
            {
                // FileNames is not assigned here, so it stays the empty list from its initializer.
                this.ExposureTxt = exposureTxt;
                this.Exposure = exposure;
                this.Count = count;
            }
        }


        public class DeviceIDClass
        {
            public string ValueString { get; set; }     // Value Text - string
            public DeviceID_Enum ValueEnum { get; set; } // Value Text - Enum

            public DeviceIDClass() { }
        }


        public class FPGADeviceIDClass
        {
            public string ValueString { get; set; }     // Value Text - string
            public FPGADeviceID_Enum ValueEnum { get; set; } // Value Text - Enum

            public FPGADeviceIDClass() { }
        }




        public class ExposureUnitClass
        {
            public string ValueString { get; set; }     // Value Text - string
            public FliProCamera.ExposureUnits_Enum ValueEnum { get; set; } // Value Text - Enum

            public ExposureUnitClass() { }
        }

        public class LinearityClass
        {
            /// <summary>
            /// One instance holds results for one exposure time; the six arrays line up with the
            /// six ImageEnum slots and stay null until assigned, since the constructor allocates
            /// nothing.
            /// </summary>
            public double exposureTime { get; set; }
            public double[] lowGainTopMeansArray { get; set; }
            public double[] lowGainBottomMeansArray { get; set; }
            public double[] highGainTopMeansArray { get; set; }
            public double[] highGainBottomMeansArray { get; set; }
            public double[] mergeTopMeansArray { get; set; }
            public double[] mergeBottomMeansArray { get; set; }
            public double lowGainMean { get; set; }
            public double highGainMean { get; set; }
            public double mergeMean { get; set; }

            public LinearityClass() { }
        }

        public class LEDs
        {
            public string ValueString { get; set; }   // Value Text - string
            public LEDs_Enum ValueEnum { get; set; }  // Value Text - Enum

            public LEDs() { }
        }

        /// <summary>
        /// Value type: assignment or passing makes an independent copy, so changing a field on a
        /// copy leaves a stored element unchanged.
        /// </summary>
        public struct ModeRectLinearity
        {
            public int ModeIndex;
            public int GainIndex;
            public int MaxLEDOnTime;

            public ModeRectLinearity(int modeIndex, int gainIndex, int maxLEDOnTime)
            {
                ModeIndex = modeIndex;
                GainIndex = gainIndex;
                MaxLEDOnTime = maxLEDOnTime;
            }
        }


        /// <summary>
        /// Value type like ModeRectLinearity, holding a low and a high LED on time instead of one
        /// maximum.
        /// </summary>
        public struct ModeRectQuickerGain
        {
            public int ModeIndex;
            public int GainIndex;
            public int LEDOnTimeLow;
            public int LEDOnTimeHigh;

            public ModeRectQuickerGain(int modeIndex, int gainIndex, int ledOnTimeLow, int ledOnTimeHigh)
            {
                ModeIndex = modeIndex;
                GainIndex = gainIndex;
                LEDOnTimeLow = ledOnTimeLow;
                LEDOnTimeHigh = ledOnTimeHigh;
            }
        }

        /// <summary>
        /// Both jagged arrays are null until assigned; nothing here allocates them or keeps their
        /// sizes equal.
        /// </summary>
        public class GainPairClass
        {
            public int thresholdIndex;
            public double[][] lowMean;
            public double[][] highMean;

            public GainPairClass() { }
        }

        public class Gain
        {
            public string ValueString { get; set; }
            public int Value { get; set; }

            public Gain() { }
        }

        /// <summary>
        /// CountRatio is a plain property and is not derived from the three counts here; whoever
        /// fills the counts must set it too.
        /// </summary>
        public class MergeRangeClass
        {
            public long LEDOnTime { get; set; }
            public int MergeRange1Count { get; set; }
            public int MergeRange2Count { get; set; }
            public int MergeRange3Count { get; set; }

            public double CountRatio { get; set; }

            public MergeRangeClass() { }
        }

        ///  <summary> Event is called whenever routineStatus is changed. </summary>
        public class StatusEventArgs : EventArgs
        {
            /// <summary>
            /// CONSTRUCTORs
            /// </summary>
            public StatusEventArgs() { }
            /// <summary>
            /// The parameterless constructor leaves Status null; this one sets it.
            /// </summary>
            public StatusEventArgs(String status)
            {
                this.Status = status;
            }
            /// <summary>
            /// PROPERTIES
            /// </summary>
            // Sets/Gets the status text.
            public string Status { get; set; }
        }

        ///  <summary> Event is called whenever findExposureStatus is changed. </summary>
        public class FindExposureStatusEventArgs : EventArgs
        {
            /// <summary>
            /// CONSTRUCTORs
            /// </summary>
            public FindExposureStatusEventArgs() { }
            /// <summary>
            /// Same shape as StatusEventArgs; the parameterless constructor leaves Status null.
            /// </summary>
            public FindExposureStatusEventArgs(String status)
            {
                this.Status = status;
            }
            /// <summary>
            /// PROPERTIES
            /// </summary>
            // Sets/Gets the status text.
            public string Status { get; set; }
        }

        /// <summary>
        /// Observable row pairing a camera with its name, use flag and run position; CameraName,
        /// Camera and RunOrder go through SetValue, while IsUsed is a plain auto-property.
        /// </summary>
        public class CameraClass : ObservableProperties
        {
            protected FliProCamera _Camera;
            protected string _CameraName = string.Empty;
            /// <summary>
            /// Run position defaults to 1 for rows made by the parameterless constructor.
            /// </summary>
            protected int  _RunOrder = 1;

            public CameraClass()
            {
            }

            public CameraClass(bool isUsed, int runOrder, string cameraName, FliProCamera camera)
            {
                // Raising the shared InsertingRecord flag makes the RunOrder assignment below
                // store its value without calling ReOrderCameras, so building a row does not
                // shuffle existing rows.
                InsertingRecord = true;

                IsUsed = isUsed;
                RunOrder = runOrder;
                CameraName = cameraName;
                Camera = camera;

                // Cleared so later RunOrder edits do trigger a reorder.
                InsertingRecord = false;
            }

            /// <summary>
            /// Unlike the other properties, setting this raises no change notification through
            /// SetValue.
            /// </summary>
            public bool IsUsed { get; set; }

            public string CameraName
            {
                get
                {
                    return _CameraName;
                }
                set
                {
                    SetValue(ref _CameraName, value);
                }
            }

            public FliProCamera Camera
            {
                get
                {
                    return _Camera;
                }
                set
                {
                    SetValue(ref _Camera, value);
                }
            }

            public int RunOrder
            {
                get
                {
                    return _RunOrder;
                }
                set
                {
                    // Old position is captured before SetValue overwrites it, so ReOrderCameras
                    // receives both ends of the move, for example from 3 to 1.
                    int   look = _RunOrder;

                    // Reordering happens only when SetValue returns true and InsertingRecord is
                    // clear; otherwise the setter just stores the value.
                    if (SetValue(ref _RunOrder, value))
                    {
                        if (!InsertingRecord)
                        {
                            // The flag is raised around the call, so any RunOrder assigned while
                            // ReOrderCameras runs, on this row or another, stores its value
                            // without starting a nested reorder.
                            InsertingRecord = true;
                            ReOrderCameras(look, value, Camera);
                            InsertingRecord = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Static, so one flag is shared by every CameraClass instance and by this view model.
        /// </summary>
        private static bool InsertingRecord = false;

        /// <summary>
        /// Created unsignaled: a WaitOne blocks until Set is called, and each Set releases one
        /// waiter and then resets itself.
        /// </summary>
        private static AutoResetEvent SerialNumberEvent = new AutoResetEvent(false);
        private static AutoResetEvent autoEvent = new AutoResetEvent(false);
        /// <summary>
        /// Static lock object; because it is static, locking on it excludes every instance of the
        /// class, not only the current one.
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// Steps HBin or VBin over a configured range, grabbing a dark frame and then an LED-lit
        /// frame at each step, and reports per-bin bias, bias-subtracted signal and spread with a
        /// straight-line fit of signal against bin step. Camera settings are saved first and
        /// restored at the end whatever the outcome, and completion is reported as success only
        /// when neither abort flag is set.
        /// </summary>
        private void BinningTest()
        {
            string result = "Done";
            FliFrame frame = null;
            bool   noise = false;
            string header = "Horizontal";

            // Re-entry guard: a call made while a routine is running returns at once, without
            // publishing status or raising a completion event.
            if (routineActive) { return; }
            routineActive = true;

            fliProCameraManager.PublishStatus("Binning Test... ", false);
            // Setup source.
            int     range;

            uint start;

            // Only one direction is swept per run; IsUsedBinningHorizontal picks it, and header
            // labels both the report and the CSV file name.
            if (IsUsedBinningHorizontal)
            {
                // Inclusive count of bins; for example start 1 and stop 4 give range 4 and bins 1,
                // 2, 3, 4.
                range = (int)HBinStop - (int)HBinStart + 1;
                start = HBinStart;
                header = "Horizontal";
            }
            else
            {
                range = (int)VBinStop - (int)VBinStart + 1;
                start = VBinStart;
                header = "Verticle";
            }

            // Down time stays 0 unless the camera has a positive exposure delay; that delay is
            // turned into an absolute time and then into microsecond units, and the result is
            // passed to every LinearGrab.
            Int64 downTime = 0;

            if (fliProCameraManager.ActiveCamera.ExposureDelayTime > 0)
            {
                Int64 exposureDelayTimeInUsec = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                downTime = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(exposureDelayTimeInUsec, FliProCamera.ExposureUnits_Enum.units_uSecs);
            }

            // Initialize all arrays for all frame testing.
            uint[]          bins               = new uint[range];
            double[]        bias         = new double[range];
            double[]        signal         = new double[range];
            double[]        noise1         = new double[range];
            double[]        binsDouble   = new double[range];

            // bins holds the real bin settings for the report, while binsDouble holds the 0-based
            // step (0, 1, 2, ...) used as x in the fit, so the intercept is the fitted signal at
            // the start bin, not at bin 0.
            for (int i1 = 0; i1 < range; i1++)
            {
                bins[i1] = (uint)i1 + start;
                binsDouble[i1] = i1;
            }

            // Progress bar.
            fliProCameraManager.StatusProgressInitialize(true);

            // Two frames for each HBin/VBin plus three flush frames.
            fliProCameraManager.SetStatusProgress((range * 2) + 2 + 1);

            LEDOnTime = FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);


            // Every camera setting this routine changes is saved here and written back after the
            // result is published, including after an abort or an error.
            FliPro.FliFrameCount frameCountTypeSave =   fliProCameraManager.ActiveCamera.FrameCountType;
            FliPro.FliFrameType  frameSave          =   fliProCameraManager.ActiveCamera.FrameType;
            uint          hBinSave           =   fliProCameraManager.ActiveCamera.HBin;
            uint          vBinSave           =   fliProCameraManager.ActiveCamera.VBin;
            bool          binningSquaredSave =   fliProCameraManager.ActiveCamera.BinningSquared;

            // signalAve first sums the signals and is then divided to their mean; residualSum and
            // totalSum feed the R2 value.
            double        signalAve          = 0.0;
            double        slope              = 0.0;
            double        intercept          = 0.0;
            double        measurement        = 0.0;
            double        noiseDiff          = 0.0;
            double        fitValue           = 0.0;
            double        residualSum        = 0.0;
            double        totalSum           = 0.0;
            double        r2                 = 0.0;

            // Disable Binning squared.
            fliProCameraManager.ActiveCamera.BinningSquared = false;
            // Flush and bias frames are dark, and their LinearGrab calls pass 0 as the first
            // argument where the open frames pass LEDOnTime.
            fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.DARK;

            // first dark frames to flush
            for (int loop = 0; loop <= 2; loop++)
            {
                // Three grabs (loop 0 to 2) whose frames are only checked and never measured; a
                // missing or invalid frame marks the camera aborted, which skips the sweep.
                if (RoutineAborted || fliProCameraManager.ActiveCamera.IsAborted)
                {
                    break;
                }
                LinearGrab(0, false, downTime);
                frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                if (RoutineAborted || fliProCameraManager.ActiveCamera.IsAborted || (frame == null) || !frame.IsValid)
                {
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                    break;
                }
            }

            LEDOnTime = FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);
            if (!RoutineAborted && !fliProCameraManager.ActiveCamera.IsAborted)
            {
                // Each step sets the bin, takes a dark frame for bias and then an open frame for
                // signal; an abort, a missing or invalid frame, or a Compute failure ends the
                // sweep with IsAborted set.
                for (int loop = 0; loop < range; loop++)
                {
                    if (IsUsedBinningHorizontal)
                    {
                        // Bin value comes from the loop index, matching bins[loop] filled above.
                        fliProCameraManager.ActiveCamera.HBin = (uint)loop + HBinStart;
                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.VBin = (uint)loop + VBinStart;
                    }

                    //dark frame
                    fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.DARK;

                    // Dark frame for this bin's bias, taken with the same down time as the flush
                    // grabs.
                    LinearGrab(0, false, downTime);
                    frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                    if (RoutineAborted || fliProCameraManager.ActiveCamera.IsAborted || (frame == null) || !frame.IsValid)
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }

                    // Image area in binned pixels.
                    FliPro.FliRectangle region = new FliPro.FliRectangle(
                        new FliPro.FliPoint(frame.FrameMetaData.ImageStartColumn / frame.FrameMetaData.HorizontalBinning, frame.FrameMetaData.ImageStartRow / frame.FrameMetaData.VerticalBinning),
                        new FliPro.FliPoint(frame.FrameMetaData.ImageStopColumn / frame.FrameMetaData.HorizontalBinning, frame.FrameMetaData.ImageStopRow / frame.FrameMetaData.VerticalBinning));

                    // Compute returning true stops the loop, sets noise and flags IsAborted, so the
                    // averaging, fit and report below are skipped rather than run over entries
                    // never filled.
                    if (Compute(frame, ref region, ref measurement, ref noiseDiff, FliFrame.FliImageType.LowGain))
                    {
                        noise = true;
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }
                    // The dark mean becomes this bin's bias; region, built from the dark frame's
                    // metadata (for example start column 100 at HBin 4 gives column 25), is passed
                    // by reference to the open-frame Compute as well.
                    bias[loop] = measurement;

                    //open frame
                    fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.NORMAL;

                    // Open frame grabbed with the LED on time, in the same bin setting.
                    LinearGrab(LEDOnTime, false, downTime);
                    frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                    if (RoutineAborted || fliProCameraManager.ActiveCamera.IsAborted || (frame == null) || !frame.IsValid)
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }

                    if (Compute(frame, ref region, ref measurement, ref noiseDiff, FliFrame.FliImageType.LowGain))
                    {
                        noise = true;
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }
                    // Signal is the open mean minus the dark mean at the same bin, for example
                    // 1500.0 minus 200.0 gives 1300.0.
                    signal[loop] = measurement - bias[loop];
                    noise1[loop] = noiseDiff;             // not really the noise but the stdev.
                    signalAve += signal[loop];
                }
            }

            // Every early break in the sweep either follows RoutineAborted or sets IsAborted, so
            // this block runs only after every entry of the arrays has been filled.
            if (!RoutineAborted && !fliProCameraManager.ActiveCamera.IsAborted)
            {
                // Mean signal over all bins, used for the total sum of squares.
                signalAve /= range;

                // Calculate regression line of Bin -v- Signal.
                lmsfit(binsDouble, signal, 0, range, ref slope, ref intercept);

                // Report header; PadLeft right-aligns each column so every row lines up under the
                // dashes.
                string message = header + " Binning Results (LED " + LEDOnTime.ToString() + " μs)\n\n  BIN         BIAS          Signal         Noise\n------      -------        -------        -------\n";

                for (int i1 = 0; i1 < range; i1++)
                {
                    // For each bin, the squared gap to the fitted line adds to residualSum and the
                    // squared gap to the mean adds to totalSum.
                    fitValue = binsDouble[i1] * slope + intercept;
                    residualSum += Math.Pow(signal[i1] - fitValue, 2.0);
                    totalSum += Math.Pow(signal[i1] - signalAve, 2.0);
                    message = message + bins[i1].ToString().PadLeft(6) + bias[i1].ToString("0.0").PadLeft(16) + signal[i1].ToString("0.0").PadLeft(14) + noise1[i1].ToString("0.0").PadLeft(16) + "\n";
                }

                // Coefficient of determination; for example residualSum 2 and totalSum 100 give
                // 0.98, and 1.0 means every signal lies on the line.
                r2 = 1.0 - residualSum / totalSum;

                message = message + "\n                      Slope:   " + slope.ToString("0.0000");
                message = message + "\n                Intercept:   " + intercept.ToString("0.0");
                message = message + "\nR2 (fit confidence):   " + r2.ToString("0.0000");

                // MessageBox.Show blocks until OK is pressed, so the CSV is written only after the
                // box is dismissed.
                MessageBox.Show(message, "Binning Test Results", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                WriteResults(header, bins, bias, signal, noise1, slope, intercept, r2);
            }

            // RoutineAborted is checked first, so a user abort reports Aborted even when IsAborted
            // is also set.
            if (RoutineAborted)
            {
                result = "Aborted";
            }
            else if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                result = "Error";
            }
            // Status is published before the camera settings are restored and before the
            // completion event.
            fliProCameraManager.PublishStatus(result, true);

            // Restore all state variables.
            fliProCameraManager.ActiveCamera.FrameCountType = frameCountTypeSave;
            fliProCameraManager.ActiveCamera.FrameType = frameSave;
            fliProCameraManager.ActiveCamera.HBin = hBinSave;
            fliProCameraManager.ActiveCamera.VBin = vBinSave;
            fliProCameraManager.ActiveCamera.BinningSquared = binningSquaredSave;

            // Cleared before the completion event, so a routine started from its handler passes
            // the re-entry guard.
            routineActive = false;

            // Tell fliProCameraManager routine has completed.
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs((RoutineAborted || fliProCameraManager.ActiveCamera.IsAborted) ? false : true, null));
        }




        /// <summary>
        /// Writes the binning report to a CSV file under CSVFilePath and does nothing when that
        /// path is null or empty; Filename arrives as the sweep direction label, which goes in the
        /// title row and, with BinningResults appended, forms the file name.
        /// </summary>
        private void WriteResults(  string    Filename
                                  , uint[]    binValue
                                  , double[]  bias
                                  , double[]  sig
                                  , double[]  dev
                                  , double    slope
                                  , double    intercept
                                  , double    r2)
        {
            CSVClass csvReader = new CSVClass();
            // Row count follows binValue's length, so bias, sig and dev must be at least as long.
            int range = (binValue.GetLength(0));


            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                // Keeps the bare label for the title row before Filename is replaced by the full
                // file name.
                string file = Filename;
                Filename += "BinningResults";
                Filename = GetValidFilename(CSVFilePath, Filename, FILE_EXTENSION_CSV);

                // read in column names; don't refresh the screen
                csvReader.ReadCSV(Filename, false, true);

                // Add columns.
                COLUMN_INDEX_MAIN = csvReader.AddColumn();
                // The four new column indices are stored in shared fields, replacing any earlier
                // values; BIN, BIAS, Signal and Noise are written into them in that order.
                COLUMN_INDEX_RAW_ADU = csvReader.AddColumn();
                COLUMN_INDEX_SIGNAL_ADU = csvReader.AddColumn();
                COLUMN_INDEX_STD_DEV = csvReader.AddColumn();

                // Put data into CSV file.
                int rowIndex = csvReader.AddRow();
                // Layout: title row, blank, note, blank, column headers, one row per bin, blank,
                // then the slope, intercept and R2 rows with their values in the Signal column.
                csvReader.PutData(rowIndex, COLUMN_INDEX_MAIN, file + " Binning Results (LED " + LEDOnTime.ToString() + " us)");

                // An AddRow with no PutData after it leaves a blank spacer row.
                rowIndex = csvReader.AddRow();
                rowIndex = csvReader.AddRow();
                csvReader.PutData(rowIndex, COLUMN_INDEX_MAIN, "NOTE: Signal = Mean - Bias");

                rowIndex = csvReader.AddRow();
                rowIndex = csvReader.AddRow();
                csvReader.PutData(rowIndex, COLUMN_INDEX_MAIN, "BIN");
                csvReader.PutData(rowIndex, COLUMN_INDEX_RAW_ADU, "BIAS");
                csvReader.PutData(rowIndex, COLUMN_INDEX_SIGNAL_ADU, "Signal");
                csvReader.PutData(rowIndex, COLUMN_INDEX_STD_DEV, "Noise");

                for (int k = 0; k < range; k++)
                {
                    rowIndex = csvReader.AddRow();
                    csvReader.PutData(rowIndex, COLUMN_INDEX_MAIN, binValue[k].ToString());
                    csvReader.PutData(rowIndex, COLUMN_INDEX_RAW_ADU, bias[k].ToString("0.0"));
                    csvReader.PutData(rowIndex, COLUMN_INDEX_SIGNAL_ADU, sig[k].ToString("0.0"));
                    csvReader.PutData(rowIndex, COLUMN_INDEX_STD_DEV, dev[k].ToString("0.0"));
                }

                rowIndex = csvReader.AddRow();
                rowIndex = csvReader.AddRow();
                csvReader.PutData(rowIndex, COLUMN_INDEX_MAIN, "Slope: ");
                csvReader.PutData(rowIndex, COLUMN_INDEX_SIGNAL_ADU, slope.ToString("0.0000"));

                rowIndex = csvReader.AddRow();
                csvReader.PutData(rowIndex, COLUMN_INDEX_MAIN, "Intercept: ");
                csvReader.PutData(rowIndex, COLUMN_INDEX_SIGNAL_ADU, intercept.ToString("0.0"));
                rowIndex = csvReader.AddRow();
                csvReader.PutData(rowIndex, COLUMN_INDEX_MAIN, "R2(fit confidence): ");
                csvReader.PutData(rowIndex, COLUMN_INDEX_SIGNAL_ADU, r2.ToString("0.0000"));
                csvReader.UpdateCSV(Filename);
            }
        }

        
        /// <summary>
        /// Takes one test exposure, either through the tester by way of Exposure or with the
        /// camera's own LED, and publishes Done or Error; unlike BinningTest it never reports
        /// Aborted, since only IsAborted decides the result.
        /// </summary>
        private void TestExposure()
        {
            string result = "Done";

            if (routineActive) { return; }
            routineActive = true;

            fliProCameraManager.PublishStatus("Test Exposure ... ", false);

            // Progress bar.
            fliProCameraManager.StatusProgressInitialize(true);
            // One progress step for the one frame.
            fliProCameraManager.SetStatusProgress(1);

            LEDOnTime = FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);

            FliPro.FliFrameCount frameCountTypeSave = fliProCameraManager.ActiveCamera.FrameCountType;
            // Forced to single-frame capture; the previous count type is restored after the status
            // is published.
            fliProCameraManager.ActiveCamera.FrameCountType = FliPro.FliFrameCount.SINGLE;

            if (UseTesterforExposure)
            {
                // Recomputed into a local for the call; the frame Exposure returns is not kept,
                // and only its effect on IsAborted reaches the result.
                Int64 LEDOnTime = FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);
                Exposure(LEDOnTime, true);
            }
            else
            {
                // If ValidCameraActive(true) fails, the camera is marked aborted, which publishes
                // Error.
                if (fliProCameraManager.ValidCameraActive(true))
                {
                    // Save LED settings and set them to what we need for this test.
                    uint ledOnDurationSave = fliProCameraManager.ActiveCamera.LEDOnDuration;
                    bool ledOnSave = fliProCameraManager.ActiveCamera.LEDOn;

                    // The LED is switched off and its duration set to LEDOnTime, with
                    // SetForcePropertyChange raised only around that one assignment; both settings
                    // are put back after the grab.
                    fliProCameraManager.ActiveCamera.LEDOn = false;
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                    fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)LEDOnTime;
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                    // Latest frame before the grab is passed to GetNextFrame as the reference
                    // frame.
                    FliFrame frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                    FliFrame frame1Last = frame;

                    fliProCameraManager.SetStatusProgressTimer(true);

                    bool merged = fliProCameraManager.ActiveCamera.SetupHardwareMerge();
                    // A failed hardware merge setup sets IsAborted, so no grab is started.
                    fliProCameraManager.ActiveCamera.IsAborted = !merged;

                    if (!fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        fliProCameraManager.ActiveCamera.GrabFrame();

                        frame = null;

                        // Polls until a non-clearing frame arrives or IsAborted is set; each
                        // clearing frame becomes the new reference, and an empty poll sleeps
                        // CONTINUOUS_PROGRESS_BAR_COUNT milliseconds.
                        while (fliProCameraManager.ActiveCamera.IsAborted == false &&
                               ((frame == null) || frame.IsClearingFrame))
                        {
                            frame = fliProCameraManager.ActiveCamera.GetNextFrame(frame1Last);
                            if ((frame != null) && (frame.IsClearingFrame))
                            {
                                frame1Last = frame;
                                frame = null;
                            }
                            if ((frame == null))
                                System.Threading.Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                        // Then waits, with the same sleep, until the last queued frame reports
                        // IsCapturedAndProcessed or the camera aborts.
                        while (fliProCameraManager.ActiveCamera.IsAborted == false &&
                               (fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed == false))
                        {
                            System.Threading.Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                    }

                    // Restore LED duration & State to what is was before we got here.
                    fliProCameraManager.ActiveCamera.LEDOnDuration = ledOnDurationSave;
                    fliProCameraManager.ActiveCamera.LEDOn = ledOnSave;
                }
                else
                {
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                }
            }

            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                result = "Error";
            }
            fliProCameraManager.PublishStatus(result, true);

            // Restore all state variables.
            fliProCameraManager.ActiveCamera.FrameCountType = frameCountTypeSave;

            routineActive = false;

            // Tell fliProCameraManager routine has completed.
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
        }

        /// <summary>
        /// Single frame exposure.  Used by the camera timer for exposures and the Tester for exposures.
        /// </summary>
        /// <param name="LEDduration"></param>
        /// <param name="isSingleExposure"></param>
        /// <returns>
        /// A frame.
        /// </returns>
        private FliFrame Exposure(Int64 LEDduration, bool isSingleExposure)
        {
            // Note these are not using the LEDExposure routine.  That routine inits all the FPN matrix that is not needed for this use.
            FliFrame frame = null;

            // Without a tester (HasBlinky false), a warning box is shown, the camera is marked
            // aborted and null is returned.
            if (HasBlinky())
            {
                // LED state is "0" unless the duration is positive and the frame type is NORMAL;
                // then it is LEDsValue for LEDs_Other and otherwise the member's numeric value,
                // which GetHashCode returns for an int-based enum (for example 128 for
                // LEDs_Center), so dark frames always send 0.
                string LEDArrayState = (LEDduration > 0) && (fliProCameraManager.ActiveCamera.FrameType == (FliPro.FliFrameType.NORMAL)) ? LEDsEnum == LEDs_Enum.LEDs_Other ? LEDsValue.ToString() : LEDsEnum.GetHashCode().ToString() : "0";
                // Duration is scaled by BlinkyFrequency and truncated toward zero by the cast; for
                // example a factor of 2.5 turns 101 into 252.
                LEDduration = (Int64)(BlinkyFrequency * LEDduration);
                string LEDpWidth = LEDduration.ToString();

                // The camera's own LED is switched off before the three tester commands, which go
                // in the order F, then L with the state, then D with the scaled width.
                fliProCameraManager.ActiveCamera.SetLEDOn(false);

                SerialPortDriver.SendDataCommand("F", 1000, true);
                SerialPortDriver.SendDataCommand(("L" + LEDArrayState), 1000, true);
                SerialPortDriver.SendDataCommand(("D" + LEDpWidth), 1000, true);
                
                fliProCameraManager.SetStatusProgressTimer(isSingleExposure);

                // Aux result is reset to nottested (0) before this grab, so a code left by an
                // earlier exposure is not taken for this one's.
                AuxStates = (int)auxdigsig.nottested;

                // prepare the auxiliary pins to receive a digSig result (true/false) from the camera (for later):
                CheckedAuxiliaryPins1and2();
                // Reference frame taken before the grab; clearing frames replace it as they
                // arrive.
                FliFrame oldframe = fliProCameraManager.ActiveCamera.LastFrameQueued;

                bool GO = fliProCameraManager.ActiveCamera.SetupHardwareMerge();

                fliProCameraManager.ActiveCamera.IsAborted = !GO;
                if (!fliProCameraManager.ActiveCamera.IsAborted)
                {
                    fliProCameraManager.ActiveCamera.GrabFrame();

                    // While capturing, each pass rechecks the aux pins, sleeps 10 ms and polls for
                    // a frame, and a poll that finds nothing also sleeps
                    // CONTINUOUS_PROGRESS_BAR_COUNT ms; frame is polled again on each pass, so the
                    // value kept comes from the last one.
                    while (fliProCameraManager.ActiveCamera.IsCapturing && !fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        // update the camera aux state now
                        // each time through, check if any new info has come in about its datasignature (if there is any).
                        CheckedAuxiliaryPins1and2();

                        Thread.Sleep(10);
                        frame = fliProCameraManager.ActiveCamera.GetNextFrame(oldframe);

                        if ((frame != null) && (frame.IsClearingFrame))
                        {
                            oldframe = frame;
                            frame = null;
                        }

                        if (frame == null)
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }
                    // After capture stops, waits in 10 ms steps until the last queued frame is
                    // processed or the camera aborts.
                    while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                    {
                        Thread.Sleep(10);
                    }

                    // If no frame was kept, polls with no sleep until one arrives or the camera
                    // aborts.
                    while ((frame == null) && !fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        frame = fliProCameraManager.ActiveCamera.GetNextFrame(oldframe);
                    }
                    // After every grab that was started, the tester gets F again and then L0,
                    // whatever LED state was sent before it.
                    string result = SerialPortDriver.SendDataCommand("F", 1000, true);
                    SerialPortDriver.SendDataCommand("L0", 1000, true);
                    GO = true;
                    try
                    {
                        GO = result.Equals("1");
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                MessageBox.Show("Unable to Open the Serial Port to the Tester.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                fliProCameraManager.ActiveCamera.IsAborted = true;
            }
            return frame;
        }

        /// <summary>
        /// Same shape as ExposureUnitClass: display text paired with an exposure unit value.
        /// </summary>
        public class TimeUnitClass
        {
            
            public string ValueString { get; set; }     // Value Text - string
            public FliProCamera.ExposureUnits_Enum ValueEnum { get; set; } // Value Text - Enum

            public TimeUnitClass() { }
        }
    }
}
///////////////////////////////////////////////////////////////////////////////
/// <\TEST/ROUTINE AREA>
///////////////////////////////////////////////////////////////////////////////
