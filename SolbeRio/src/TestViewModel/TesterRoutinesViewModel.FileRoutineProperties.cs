/*
 * Exposes as bindable properties the fields that other parts of this partial view model declare.
 * Each setter hands its field by reference to the SetValue method of ObservableProperties. The
 * piece also raises the serial number request through MvvmUtils.Invoke and keeps the Stack Frames
 * slider and its text box from feeding each other while the user types. It also replays the
 * statistics stored from an earlier run through ProcessStatistics once before clearing them, and
 * pushes the LED duration to the active camera with forced property change turned on for that one
 * write.
 */
using System;
using System.Windows;
using DrataNo;
using CalteBex.Mvvm;

namespace SolbeRio.TestViewModel
{
    /// <summary>
    /// The properties whose backing fields the other pieces declare, the serial number request the
    /// exposure sequence raises, and the frame-count slider of the Stack Frames panel.
    /// </summary>
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region Properties

        /// <summary>
        /// Every property in this region follows one pattern: the getter returns the backing field,
        /// and the setter passes that field by reference to SetValue, which stores the value and
        /// handles notification. Only ImageFiles uses the bool that SetValue returns.
        /// </summary>
        public bool CaptureDSNUFiles
        {
            get { return _CaptureDSNUFiles; }
            set { SetValue(ref _CaptureDSNUFiles, value); }
        }
        public bool CapturePRNUFiles
        {
            get { return _CapturePRNUFiles; }
            set { SetValue(ref _CapturePRNUFiles, value); }
        }
        public int CyclesCount
        {
            get { return _CyclesCount; }
            set { SetValue(ref _CyclesCount, value); }
        }
        /// <summary>
        /// Held apart from CyclesCount; nothing in this piece copies one into the other, so a bound
        /// slider and the count can differ until other code syncs them.
        /// </summary>
        public int CyclesCountSliderValue
        {
            get { return _CyclesCountSliderValue; }
            set { SetValue(ref _CyclesCountSliderValue, value); }
        }
        public string DarkFile
        {
            get { return _DarkFile; }
            set { SetValue(ref _DarkFile, value); }
        }
        public int DSNUFrameOffset
        {
            get { return _DSNUFrameOffset; }
            set { SetValue(ref _DSNUFrameOffset, value); }
        }
        /// <summary>
        /// Uses the camera's own unit enum, so the value can go to the FliProCamera API without
        /// translation; PauseUnits shares the same type.
        /// </summary>
        public FliProCamera.ExposureUnits_Enum ExposureUnits
        {
            get { return _ExposureUnits; }
            set { SetValue(ref _ExposureUnits, value); }
        }
        public bool FlashSequenceCachedDarks
        {
            get { return _FlashSequenceCachedDarks; }
            set { SetValue(ref _FlashSequenceCachedDarks, value); }
        }
        public bool FlashSequenceFlushGhosting
        {
            get { return _FlashSequenceFlushGhosting; }
            set { SetValue(ref _FlashSequenceFlushGhosting, value); }
        }
        public bool FlashSequenceLiveDarks
        {
            get { return _FlashSequenceLiveDarks; }
            set { SetValue(ref _FlashSequenceLiveDarks, value); }
        }
        public bool FlashSequencePrimary
        {
            get { return _FlashSequencePrimary; }
            set { SetValue(ref _FlashSequencePrimary, value); }
        }
        public int FractionBits
        {
            get { return _FractionBits; }
            set { SetValue(ref _FractionBits, value); }
        }
        /// <summary>
        /// The binning bounds are uint, so a negative start or stop cannot be stored at all;
        /// binding code has to reject such input before it reaches these setters.
        /// </summary>
        public uint HBinStart
        {
            get { return _HBinStart; }
            set { SetValue(ref _HBinStart, value); }
        }
        public uint HBinStop
        {
            get { return _HBinStop; }
            set { SetValue(ref _HBinStop, value); }
        }
        public string HighCorrectionTargetFile
        {
            get { return _HighCorrectionTargetFile; }
            set { SetValue(ref _HighCorrectionTargetFile, value); }
        }
        public string HighFlatFile
        {
            get { return _HighFlatFile; }
            set { SetValue(ref _HighFlatFile, value); }
        }
        public int HighGainDiffFactorDSNU
        {
            get { return _HighGainDiffFactorDSNU; }
            set { SetValue(ref _HighGainDiffFactorDSNU, value); }
        }
        public string HighGainDSNUFiles
        {
            get { return _HighGainDSNUFiles; }
            set { SetValue(ref _HighGainDSNUFiles, value); }
        }
        public string HighGainPRNU_DSNUFiles
        {
            get { return _HighGainPRNU_DSNUFiles; }
            set { SetValue(ref _HighGainPRNU_DSNUFiles, value); }
        }
        public string HighGainPRNUFiles
        {
            get { return _HighGainPRNUFiles; }
            set { SetValue(ref _HighGainPRNUFiles, value); }
        }
        /// <summary>
        /// ImageFilesTextBoxToolTip is computed rather than stored. It therefore raises no
        /// notification of its own, so this setter announces it too, but only when SetValue returns
        /// true for the new path.
        /// </summary>
        public string ImageFiles
        {
            get { return _ImageFiles; }
            set { if (SetValue(ref _ImageFiles, value)) { OnPropertyChanged(nameof(ImageFilesTextBoxToolTip)); } }
        }
        /// <summary>
        /// This is a guard flag of the same kind as IsInFrameCountTextChanged, which
        /// slrFrameCount_ValueChanged reads to tell whether the user is typing in the text box.
        /// </summary>
        public bool IsInCyclesCountTextChanged
        {
            get { return _IsInCyclesCountTextChanged; }
            set { SetValue(ref _IsInCyclesCountTextChanged, value); }
        }
        public bool IsUsedBinningHorizontal
        {
            get { return _IsUsedBinningHorizontal; }
            set { SetValue(ref _IsUsedBinningHorizontal, value); }
        }
        public bool IsUsedBinningVertical
        {
            get { return _IsUsedBinningVertical; }
            set { SetValue(ref _IsUsedBinningVertical, value); }
        }
        public int LEDNumberOfTestFrames
        {
            get { return _LEDNumberOfTestFrames; }
            set { SetValue(ref _LEDNumberOfTestFrames, value); }
        }
        public bool LEDOnDuringExposure
        {
            get { return _LEDOnDuringExposure; }
            set { SetValue(ref _LEDOnDuringExposure, value); }
        }
        public int LEDOnFrameCount
        {
            get { return _LEDOnFrameCount; }
            set { SetValue(ref _LEDOnFrameCount, value); }
        }
        public int LeftBandLeftEdge
        {
            get { return _LeftBandLeftEdge; }
            set { SetValue(ref _LeftBandLeftEdge, value); }
        }
        public int LeftBandRightEdge
        {
            get { return _LeftBandRightEdge; }
            set { SetValue(ref _LeftBandRightEdge, value); }
        }
        public double LeftMean
        {
            get { return _LeftMean; }
            set { SetValue(ref _LeftMean, value); }
        }
        public string LowCorrectionTargetFile
        {
            get { return _LowCorrectionTargetFile; }
            set { SetValue(ref _LowCorrectionTargetFile, value); }
        }
        public string LowFlatFile
        {
            get { return _LowFlatFile; }
            set { SetValue(ref _LowFlatFile, value); }
        }
        public int LowGainDiffFactorDSNU
        {
            get { return _LowGainDiffFactorDSNU; }
            set { SetValue(ref _LowGainDiffFactorDSNU, value); }
        }
        public string LowGainDSNUFiles
        {
            get { return _LowGainDSNUFiles; }
            set { SetValue(ref _LowGainDSNUFiles, value); }
        }
        public string LowGainPRNU_DSNUFiles
        {
            get { return _LowGainPRNU_DSNUFiles; }
            set { SetValue(ref _LowGainPRNU_DSNUFiles, value); }
        }
        public string LowGainPRNUFiles
        {
            get { return _LowGainPRNUFiles; }
            set { SetValue(ref _LowGainPRNUFiles, value); }
        }
        public string NewThresholdFile
        {
            get { return _NewThresholdFile; }
            set { SetValue(ref _NewThresholdFile, value); }
        }
        /// <summary>
        /// PauseFlashSliderValue and PauseTime are long, while the other counts are int;
        /// PauseTimeClock holds a text form of the pause that this piece never derives from
        /// PauseTime.
        /// </summary>
        public long PauseFlashSliderValue
        {
            get { return _PauseFlashSliderValue; }
            set { SetValue(ref _PauseFlashSliderValue, value); }
        }
        public long PauseTime
        {
            get { return _PauseTime; }
            set { SetValue(ref _PauseTime, value); }
        }
        public string PauseTimeClock
        {
            get { return _PauseTimeClock; }
            set { SetValue(ref _PauseTimeClock, value); }
        }
        public FliProCamera.ExposureUnits_Enum PauseUnits
        {
            get { return _PauseUnits; }
            set { SetValue(ref _PauseUnits, value); }
        }
        public double PixelMultiplier
        {
            get { return _PixelMultiplier; }
            set { SetValue(ref _PixelMultiplier, value); }
        }
        public int PreFlashCount
        {
            get { return _PreFlashCount; }
            set { SetValue(ref _PreFlashCount, value); }
        }
        public bool PreFlashNone
        {
            get { return _PreFlashNone; }
            set { SetValue(ref _PreFlashNone, value); }
        }
        public bool PreFlashNumberOfTimes
        {
            get { return _PreFlashNumberOfTimes; }
            set { SetValue(ref _PreFlashNumberOfTimes, value); }
        }
        public bool PreFlashSkipCycles
        {
            get { return _PreFlashSkipCycles; }
            set { SetValue(ref _PreFlashSkipCycles, value); }
        }
        public int PreFlashSkipCyclesCount
        {
            get { return _PreFlashSkipCyclesCount; }
            set { SetValue(ref _PreFlashSkipCyclesCount, value); }
        }
        public int PreLEDOnFrameCount
        {
            get { return _PreLEDOnFrameCount; }
            set { SetValue(ref _PreLEDOnFrameCount, value); }
        }
        public int PreliminaryPreflashCount
        {
            get { return _PreliminaryPreflashCount; }
            set { SetValue(ref _PreliminaryPreflashCount, value); }
        }
        public int RightBandLeftEdge
        {
            get { return _RightBandLeftEdge; }
            set { SetValue(ref _RightBandLeftEdge, value); }
        }
        public int RightBandRightEdge
        {
            get { return _RightBandRightEdge; }
            set { SetValue(ref _RightBandRightEdge, value); }
        }
        public double RightMean
        {
            get { return _RightMean; }
            set { SetValue(ref _RightMean, value); }
        }
        public bool SaveAllFilesBeingStacked
        {
            get { return _SaveAllFilesBeingStacked; }
            set { SetValue(ref _SaveAllFilesBeingStacked, value); }
        }
        public bool SaveStackedFile
        {
            get { return _SaveStackedFile; }
            set { SetValue(ref _SaveStackedFile, value); }
        }
        public string ThresholdReferenceFile
        {
            get { return _ThresholdReferenceFile; }
            set { SetValue(ref _ThresholdReferenceFile, value); }
        }
        public bool UsePreliminaryPreflashes
        {
            get { return _UsePreliminaryPreflashes; }
            set { SetValue(ref _UsePreliminaryPreflashes, value); }
        }
        /// <summary>
        /// This property is only stored and notified here. How the flag changes pixel handling is
        /// decided where the flag is read.
        /// </summary>
        public bool UseTwosCompliment
        {
            get { return _UseTwosCompliment; }
            set { SetValue(ref _UseTwosCompliment, value); }
        }
        public uint VBinStart
        {
            get { return _VBinStart; }
            set { SetValue(ref _VBinStart, value); }
        }
        public uint VBinStop
        {
            get { return _VBinStop; }
            set { SetValue(ref _VBinStop, value); }
        }
        /// <summary>
        /// These read-only mirrors return ImageFileA and ImageFileB unchanged, so a tooltip can
        /// bind to the full path text. They raise no notification of their own.
        /// </summary>
        public string ImageFileATextBoxToolTip
        {
            get { return ImageFileA; }
        }
        public string ImageFileBTextBoxToolTip
        {
            get { return ImageFileB; }
        }

        #endregion

        #region Serial number request

        /// <summary>
        /// Raised when the exposure sequence needs the serial number of a device that does not report
        /// one; the host answers through NotiftySerialNumberComplete.
        /// </summary>
        public event EventHandler<EventArgs> GetSerialNumberAction;
        /// <summary>
        /// Declared virtual, so a derived view model can change how the request is raised. An event
        /// with no subscribers is skipped silently and nobody answers the request.
        /// </summary>
        public virtual void OnGetSerialNumber(EventArgs e)
        {
            // The delegate is copied to a local so that a handler removed between the null check
            // and the call cannot turn the invocation into a null dereference.
            EventHandler<EventArgs> handler = GetSerialNumberAction;
            if (handler != null)
            {
                // The handler runs through MvvmUtils.Invoke rather than being called directly,
                // with this view model as sender. The lambda captures the local copy and e.
                MvvmUtils.Invoke(() => handler(this, e));
            }
        }

        #endregion

        #region Stack frame count slider

        /// <summary>
        /// Takes the frame count from the slider unless the text box is being edited.
        /// </summary>
        public void slrFrameCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While the text box is being edited, UpdateFrameCountSlider moves the slider. Without
            // this check, that movement would write a rounded value back into StackFrameCount
            // while the user was still typing.
            if (!IsInFrameCountTextChanged)
            {
                // Convert.ToInt32 rounds a double to the nearest integer and sends ties to the
                // even one. For example, 4.5 becomes 4, 5.5 becomes 6 and 7.2 becomes 7. A value
                // outside the int range throws OverflowException.
                StackFrameCount = Convert.ToInt32(e.NewValue);
            }
        }

        public void UpdateFrameCountSlider(string newText)
        {
            // This defaults to 0, so a null or empty box moves the slider to 0 rather than leaving
            // it where it was.
            int sliderValue = 0;
            if (!String.IsNullOrEmpty(newText))
            {
                // The return value is ignored, but TryParse sets sliderValue to 0 on failure. "12"
                // gives 12, "12a" gives 0 and "99999999999" overflows to 0. Surrounding spaces are
                // accepted, so " 7 " gives 7.
                int.TryParse(newText, out sliderValue);
            }

            // Only the slider position changes here; StackFrameCount is left to the guarded
            // ValueChanged path.
            FrameCountSliderValue = sliderValue;
        }

        #endregion

        #region Final run

        /// <summary>
        /// Writes the statistics kept from the last run that was not a Final Run to the Stats File, as
        /// a Final Run would have.
        /// </summary>
        public void SavePreviousRunAsFinal()
        {
            // FinalRunDataValid is the only gate. Once the stored values have been saved, or if no
            // run has stored them yet, the user gets a warning and nothing is written.
            if (!FinalRunDataValid)
            {
                // DefaultDesktopOnly shows the box on the default desktop without an owner window,
                // so this call does not need a window reference.
                MessageBox.Show("There is no previous run to save as the Final Run.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }

            // This passes the FR_ values kept from the earlier run, in the order that
            // ProcessStatistics takes its parameters. The pair suffixes 0 and 1 keep read noise,
            // Kadc and dark mean together per channel.
            ProcessStatistics(FR_SerialNumber, FR_ReadNoise0, FR_ReadNoise1, FR_Kadc0, FR_Kadc1, FR_DarkMean0, FR_DarkMean1, FR_SigmaArray,
                FR_OverRollingMeanThreshold, FR_UnderRollingMeanThreshold, FR_OverHighRollingMeanThreshold,
                FR_UnderHighRollingMeanThreshold, FR_OverWholeImageMeanThreshold, FR_UnderWholeImageMeanThreshold);
            // The flag is cleared only after ProcessStatistics returns, so a second call warns
            // instead of writing the same statistics twice. If ProcessStatistics throws, the flag
            // stays set.
            FinalRunDataValid = false;
        }

        #endregion

        #region LED

        /// <summary>
        /// Sets the camera's LED duration when its LED is switched off: lit for LEDOnTime during each
        /// exposure while LEDOnDuringExposure is set, otherwise not at all. The duration is sent even
        /// when it equals the cached one: switching the LED on sets the camera's duration without
        /// the property.
        /// </summary>
        public void SetLEDDuration()
        {
            // This reads ActiveCamera with no null check, so a camera must be selected before this
            // is called.
            FliProCamera camera = fliProCameraManager.ActiveCamera;
            // The caller's forced property change setting is saved here so it can be put back once
            // the single LED write has gone through with forcing switched on.
            bool forcePropertyChange = camera.GetForcePropertyChange();
            camera.SetForcePropertyChange(true);
            // A value of 0 means the LED stays unlit during exposures; otherwise LEDOnTime is cast
            // to uint for the camera's duration.
            camera.LEDOnDuration = LEDOnDuringExposure ? (uint)LEDOnTime : 0;
            // This restores the saved setting so that later property writes on the camera behave
            // as they did before this method ran.
            camera.SetForcePropertyChange(forcePropertyChange);
        }

        #endregion
    }
}
