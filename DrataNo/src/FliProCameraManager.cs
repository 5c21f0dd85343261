/*
 * Manages the camera settings that the UI binds to, plus the logic that builds output file names.
 * The DSNU, PRNU and difference-factor switches load reference frames from user-chosen files, hand
 * them to ActiveCamera and reprocess the latest DisplayCamera frame. When any step fails, the
 * switch is set back to off. The file-name check boxes and order properties feed NameOrderArray,
 * which CalculateNameString walks to build RawFileName. PopulateFileNameArrayWithToolSettings
 * restores all of these from ToolSettings, keeping RecursiveSet true so that SetOrder runs once
 * per field only after every value is in place. PopulateFrameArrays loads high- and low-gain pixel
 * arrays from files, cropped to the display camera's image area.
 */
using System;
using System.IO;
using System.Windows;

namespace DrataNo
{
    public partial class FliProCameraManager : FliPro
    {
        #region fields

        #region other properties

        /// <summary>
        /// Only when SetValue reports a change, the latest DisplayCamera frame (if there is one)
        /// drops its subtract references. Setting the value it already holds does nothing beyond
        /// that check.
        /// </summary>
        public bool UseDifferenceFactorsForSubtract
        {
            get { return _UseDifferenceFactorsForSubtract; }
            set
            {
                if (base.SetValue<bool>(ref _UseDifferenceFactorsForSubtract, value, "UseDifferenceFactorsForSubtract"))
                {
                    FliFrame frame = DisplayCamera.GetLatestFrame();
                    if (frame != null) frame.ClearSubtractReferences();
                }
            }
        }
        /// <summary>
        /// Turning this on runs a chain: check both files, load them into
        /// DSNUFrameHigh/DSNUFrameLow, give them to the camera, then redo DSNU subtraction on the
        /// latest frame. A failure at any step leaves the property false. Turning it off removes
        /// only the DSNU frames from the camera.
        /// </summary>
        public bool UseDSNUFiles
        {
            get { return _UseDSNUFiles; }
            set
            {
                if (SetValue<bool>(ref _UseDSNUFiles, value, "UseDSNUFiles"))
                {
                    FliFrame frame = DisplayCamera.GetLatestFrame();
                    if (value)
                    {
                        // Both the high and low DSNU paths must be non-empty and exist on disk. If
                        // either one is missing, the user sees a message box and the switch
                        // reverts.
                        if (!string.IsNullOrEmpty(LowDSNUFile) && File.Exists(LowDSNUFile) &&
                            !string.IsNullOrEmpty(HighDSNUFile) && File.Exists(HighDSNUFile))
                        {
                            // The DSNU path passes true as the last argument, while the PRNU path
                            // passes false. The frames are filled through ref, so the loaded
                            // arrays stay in the class fields for later SetReferenceFrames calls.
                            if (PopulateFrameArraysHardwareMerge(ref DSNUFrameHigh, ref DSNUFrameLow, HighDSNUFile,
                                LowDSNUFile, true))
                            {
                                // The PRNU frames are passed only while UsePRNUFiles is on. This
                                // way, enabling DSNU keeps any PRNU correction already active on
                                // the camera instead of clearing it.
                                if (ActiveCamera.SetReferenceFrames(DSNUFrameHigh, DSNUFrameLow,
                                    UsePRNUFiles ? PRNUFrameHigh : null,
                                    UsePRNUFiles ? PRNUFrameLow : null))
                                {
                                    // These go through their own setters and run only after the
                                    // camera accepted the frames. When the camera call fails, the
                                    // other correction modes are left untouched.
                                    SubtractReferenceFiles = false;
                                    ApplyFlatFieldCorrection = false;
                                    if (frame != null)
                                    {
                                        // The frame's cached corrected arrays are emptied before
                                        // SubtractReferenceFilesDSNU runs on it, so results from
                                        // an earlier correction mode are not kept alongside the
                                        // new one.
                                        frame.HighGainCorrectedPixelArray = null;
                                        frame.LowGainCorrectedPixelArray = null;
                                        frame.MergedCorrectedPixelArray = null;
                                        // A failed subtraction writes the backing field instead of
                                        // the property, so this setter does not run again while it
                                        // is still executing.
                                        if (!frame.SubtractReferenceFilesDSNU(DSNUFrameHigh, DSNUFrameLow))
                                            _UseDSNUFiles = false;
                                    }
                                }
                                else
                                {
                                    // SetReferenceFrames returned false, so the camera did not
                                    // take the frames; the switch reverts through the field as
                                    // above.
                                    _UseDSNUFiles = false;
                                }
                            }
                            else
                            {
                                // The reference files could not be loaded into arrays, so nothing
                                // is sent to the camera.
                                _UseDSNUFiles = false;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Both DSNU files are required and must exist.");
                            _UseDSNUFiles = false;
                        }
                    }
                    else
                    {
                        // Turning DSNU off passes null for both DSNU frames but still passes the
                        // PRNU pair if UsePRNUFiles is on. This mirrors the enable path.
                        ActiveCamera.SetReferenceFrames(null, null, UsePRNUFiles ? PRNUFrameHigh : null,
                            UsePRNUFiles ? PRNUFrameLow : null);
                        if (frame != null) frame.RestoreNotCorrectedDSNU();
                    }
                    // This runs on every change, including the failure paths above, so the message
                    // is cleared and all images refresh even when the switch ended up false.
                    UseDSNUFilesMessage = string.Empty;
                    OnRefreshAllImagesAction(new EventArgs());
                }
            }
        }
        public string UseDSNUFilesMessage
        {
            get { return _UseDSNUFilesMessage; }
            set { base.SetValue<string>(ref _UseDSNUFilesMessage, value, "UseDSNUFilesMessage"); }
        }
        public bool UseHardwareMerge
        {
            get { return _UseHardwareMerge; }
            set
            {
                if (SetValue<bool>(ref _UseHardwareMerge, value, "UseHardwareMerge"))
                {
                    bool resetCamera = ActiveCamera.IsEnabled;
                }
            }
        }
        /// <summary>
        /// Works the same way as UseDSNUFiles but with the PRNU pair. It loads
        /// PRNUFrameHigh/PRNUFrameLow and applies FlatFieldCorrectionPRNU to the latest frame
        /// instead of a subtraction.
        /// </summary>
        public bool UsePRNUFiles
        {
            get { return _UsePRNUFiles; }
            set
            {
                if (SetValue<bool>(ref _UsePRNUFiles, value, "UsePRNUFiles"))
                {
                    FliFrame frame = DisplayCamera.GetLatestFrame();
                    if (value)
                    {
                        // Both PRNU paths are required; a missing or empty one shows a message and
                        // reverts the switch through its field.
                        if (!string.IsNullOrEmpty(LowPRNUFile) && File.Exists(LowPRNUFile) &&
                            !string.IsNullOrEmpty(HighPRNUFile) && File.Exists(HighPRNUFile))
                        {
                            // Passes false as the final argument, where the DSNU path passes true.
                            if (PopulateFrameArraysHardwareMerge(ref PRNUFrameHigh, ref PRNUFrameLow, HighPRNUFile,
                                LowPRNUFile, false))
                            {
                                // The DSNU frames are included only while UseDSNUFiles is on, so
                                // enabling PRNU keeps existing DSNU correction in place on the
                                // camera.
                                if (ActiveCamera.SetReferenceFrames(UseDSNUFiles ? DSNUFrameHigh : null,
                                    UseDSNUFiles ? DSNUFrameLow : null, PRNUFrameHigh, PRNUFrameLow))
                                {
                                    SubtractReferenceFiles = false;
                                    ApplyFlatFieldCorrection = false;
                                    if (frame != null)
                                    {
                                        frame.HighGainCorrectedPixelArray = null;
                                        frame.LowGainCorrectedPixelArray = null;
                                        frame.MergedCorrectedPixelArray = null;
                                        // Flat-field correction runs on the latest frame after its
                                        // corrected arrays are cleared. A false result turns the
                                        // switch back off without re-entering the setter.
                                        if (!frame.FlatFieldCorrectionPRNU(PRNUFrameHigh, PRNUFrameLow))
                                            _UsePRNUFiles = false;
                                    }
                                }
                                else
                                {
                                    _UsePRNUFiles = false;
                                }
                            }
                            else
                            {
                                _UsePRNUFiles = false;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Both PRNU files are required and must exist.");
                            _UsePRNUFiles = false;
                        }
                    }
                    else
                    {
                        // Turning PRNU off keeps the DSNU frames on the camera if UseDSNUFiles is
                        // on, and asks the latest frame to restore its uncorrected data.
                        ActiveCamera.SetReferenceFrames(UseDSNUFiles ? DSNUFrameHigh : null,
                            UseDSNUFiles ? DSNUFrameLow : null, null, null);
                        if (frame != null) frame.RestoreNotCorrectedDSNU();
                    }
                    // As in the DSNU setter, the message is cleared and a refresh is raised
                    // whether loading succeeded or not.
                    UsePRNUFilesMessage = string.Empty;
                    OnRefreshAllImagesAction(new EventArgs());
                }
            }
        }
        public string UsePRNUFilesMessage
        {
            get { return _UsePRNUFilesMessage; }
            set { base.SetValue<string>(ref _UsePRNUFilesMessage, value, "UsePRNUFilesMessage"); }
        }
        /// <summary>
        /// Keeps UseButtons as the inverse of this value. The comparison skips the assignment when
        /// UseButtons already holds the opposite value.
        /// </summary>
        public bool UseDropdown
        {
            get { return _UseDropdown; }
            set
            {
                if (base.SetValue<bool>(ref _UseDropdown, value, "UseDropdown"))
                {
                    if (UseButtons != (!value))
                    {
                        UseButtons = !value;
                    }
                }
            }
        }
        public bool UseSavedSettings
        {
            get { return _UseSavedSettings; }
            set { base.SetValue<bool>(ref _UseSavedSettings, value, "UseSavedSettings"); }
        }
        /// <summary>
        /// A change discards ThresholdFrame and rebuilds it through PopulateThresholdFrame(0), so
        /// switching threshold sources never reuses the old frame.
        /// </summary>
        public bool UseThresholdFile
        {
            get { return _UseThresholdFile; }
            set
            {
                if (SetValue<bool>(ref _UseThresholdFile, value, "UseThresholdFile"))
                {
                    ThresholdFrame = null;
                    PopulateThresholdFrame(0);
                }
            }
        }

        #endregion

        #region tool setting properties

        /// <summary>
        /// Every *Order property follows this pattern. SetValue stores the position, then SetOrder
        /// receives it unless RecursiveSet is true. RecursiveSet is true while
        /// PopulateFileNameArrayWithToolSettings is loading values, which calls SetOrder itself
        /// afterwards.
        /// </summary>
        public int BinningOrder
        {
            get { return _BinningOrder; }
            set
            {
                if (SetValue<int>(ref _BinningOrder, value, "BinningOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.Binning, value);
                }
            }
        }
        public int CameraModelOrder
        {
            get { return _CameraModelOrder; }
            set
            {
                if (SetValue<int>(ref _CameraModelOrder, value, "CameraModelOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.CameraModel, value);
                }
            }
        }
        public int DateOrder
        {
            get { return _DateOrder; }
            set
            {
                if (SetValue<int>(ref _DateOrder, value, "DateOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.Date, value);
                }
            }
        }
        public int DiagRoutineOrder
        {
            get { return _DiagRoutineOrder; }
            set
            {
                if (SetValue<int>(ref _DiagRoutineOrder, value, "DiagRoutineOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.DiagRoutine, value);
                }
            }
        }
        public int ExposureTimeOrder
        {
            get { return _ExposureTimeOrder; }
            set
            {
                if (SetValue<int>(ref _ExposureTimeOrder, value, "ExposureTimeOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.ExposureTime, value);
                }
            }
        }
        public int ExposureTimeCameraOrder
        {
            get { return _ExposureTimeCameraOrder; }
            set
            {
                if (SetValue<int>(ref _ExposureTimeCameraOrder, value, "ExposureTimeCameraOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.ExposureTimeCamera, value);
                }
            }
        }
        public int FrameNumberOrder
        {
            get { return _FrameNumberOrder; }
            set
            {
                if (SetValue<int>(ref _FrameNumberOrder, value, "FrameNumberOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.FrameNumber, value);
                }
            }
        }
        public int FrameTypeOrder
        {
            get { return _FrameTypeOrder; }
            set
            {
                if (SetValue<int>(ref _FrameTypeOrder, value, "FrameTypeOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.FrameType, value);
                }
            }
        }
        public int GainOrder
        {
            get { return _GainOrder; }
            set
            {
                if (SetValue<int>(ref _GainOrder, value, "GainOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.Gain, value);
                }
            }
        }
        /// <summary>
        /// The IsChecked properties for name fields pass the new state to SetIsCheckedFlag for
        /// their NameEntryType. Unlike the order properties, they are not guarded by RecursiveSet.
        /// </summary>
        public bool IsCheckedBinning
        {
            get { return _IsCheckedBinning; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedBinning, value, "IsCheckedBinning"))
                    SetIsCheckedFlag(NameEntryType.Binning, value);
            }
        }
        public bool IsCheckedCameraModel
        {
            get { return _IsCheckedCameraModel; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedCameraModel, value, "IsCheckedCameraModel"))
                    SetIsCheckedFlag(NameEntryType.CameraModel, value);
            }
        }
        /// <summary>
        /// The separator check boxes (comma, dash, space, underline) have no NameEntryType. They
        /// rebuild the name directly with CalculateNameString(null). CalculateNameString never
        /// reads IsCheckedComma; comma is used only when none of the other three is checked.
        /// </summary>
        public bool IsCheckedComma
        {
            get { return _IsCheckedComma; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedComma, value, "IsCheckedComma"))
                    CalculateNameString(null);
            }
        }
        public bool IsCheckedDash
        {
            get { return _IsCheckedDash; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedDash, value, "IsCheckedDash"))
                    CalculateNameString(null);
            }
        }
        public bool IsCheckedDate
        {
            get { return _IsCheckedDate; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedDate, value, "IsCheckedDate"))
                    SetIsCheckedFlag(NameEntryType.Date, value);
            }
        }
        public bool IsCheckedDiagRoutine
        {
            get { return _IsCheckedDiagRoutine; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedDiagRoutine, value, "IsCheckedDiagRoutine"))
                    SetIsCheckedFlag(NameEntryType.DiagRoutine, value);
            }
        }
        public bool IsCheckedExposureTime
        {
            get { return _IsCheckedExposureTime; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedExposureTime, value, "IsCheckedExposureTime"))
                    SetIsCheckedFlag(NameEntryType.ExposureTime, value);
            }
        }
        public bool IsCheckedExposureTimeCamera
        {
            get { return _IsCheckedExposureTimeCamera; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedExposureTimeCamera, value, "IsCheckedExposureTimeCamera"))
                    SetIsCheckedFlag(NameEntryType.ExposureTimeCamera, value);
            }
        }
        public bool IsCheckedFrameNumber
        {
            get { return _IsCheckedFrameNumber; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedFrameNumber, value, "IsCheckedFrameNumber"))
                    SetIsCheckedFlag(NameEntryType.FrameNumber, value);
            }
        }
        public bool IsCheckedFrameType
        {
            get { return _IsCheckedFrameType; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedFrameType, value, "IsCheckedFrameType"))
                    SetIsCheckedFlag(NameEntryType.FrameType, value);
            }
        }
        public bool IsCheckedGain
        {
            get { return _IsCheckedGain; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedGain, value, "IsCheckedGain"))
                    SetIsCheckedFlag(NameEntryType.Gain, value);
            }
        }
        public bool IsCheckedMean
        {
            get { return _IsCheckedMean; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedMean, value, "IsCheckedMean"))
                    SetIsCheckedFlag(NameEntryType.Mean, value);
            }
        }
        public bool IsCheckedMode
        {
            get { return _IsCheckedMode; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedMode, value, "IsCheckedMode"))
                    SetIsCheckedFlag(NameEntryType.Mode, value);
            }
        }
        /// <summary>
        /// Toggling the preamble only changes whether CalculateNameString starts the name with
        /// Preamble, so it recalculates directly.
        /// </summary>
        public bool IsCheckedPreamble
        {
            get { return _IsCheckedPreamble; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedPreamble, value, "IsCheckedPreamble"))
                    CalculateNameString(null);
            }
        }
        public bool IsCheckedSensorTemperature
        {
            get { return _IsCheckedSensorTemperature; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedSensorTemperature, value, "IsCheckedSensorTemperature"))
                    SetIsCheckedFlag(NameEntryType.SensorTemperature, value);
            }
        }
        public bool IsCheckedSerialNumber
        {
            get { return _IsCheckedSerialNumber; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedSerialNumber, value, "IsCheckedSerialNumber"))
                    SetIsCheckedFlag(NameEntryType.SerialNumber, value);
            }
        }
        public bool IsCheckedSpace
        {
            get { return _IsCheckedSpace; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedSpace, value, "IsCheckedSpace"))
                    CalculateNameString(null);
            }
        }
        public bool IsCheckedUnderline
        {
            get { return _IsCheckedUnderline; }
            set
            {
                if (SetValue<bool>(ref _IsCheckedUnderline, value, "IsCheckedUnderline"))
                    CalculateNameString(null);
            }
        }
        public int MeanOrder
        {
            get { return _MeanOrder; }
            set
            {
                if (SetValue<int>(ref _MeanOrder, value, "MeanOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.Mean, value);
                }
            }
        }
        public int ModeOrder
        {
            get { return _ModeOrder; }
            set
            {
                if (SetValue<int>(ref _ModeOrder, value, "ModeOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.Mode, value);
                }
            }
        }
        public bool PCIEConnected
        {
            get { return _PCIEConnected; }
            set { base.SetValue<bool>(ref _PCIEConnected, value, "PCIEConnected"); }
        }
        /// <summary>
        /// Entering non-empty text checks IsCheckedPreamble automatically. Clearing the text leaves
        /// that box as it was. Either way the name is rebuilt and the tooltip binding is told to
        /// refresh.
        /// </summary>
        public string Preamble
        {
            get { return _Preamble; }
            set
            {
                if (SetValue<string>(ref _Preamble, value, "Preamble"))
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        // The IsCheckedPreamble setter already recalculates the name when it
                        // changes; the call below runs again so that an unchanged check box still
                        // picks up the new text.
                        IsCheckedPreamble = true;
                    }
                    CalculateNameString(null);
                    base.OnPropertyChanged("PreambleTextBoxToolTip");
                }
            }
        }
        /// <summary>
        /// CalculateNameString writes here on every rebuild. The setter's only extra work is
        /// notifying RawFileNameTextBoxToolTip.
        /// </summary>
        public string RawFileName
        {
            get { return _RawFileName; }
            set
            {
                if (SetValue<string>(ref _RawFileName, value, "RawFileName"))
                {
                    base.OnPropertyChanged("RawFileNameTextBoxToolTip");
                }
            }
        }
        public bool SaveDirectCameraDataAsFile
        {
            get { return _SaveDirectCameraDataAsFile; }
            set { base.SetValue<bool>(ref _SaveDirectCameraDataAsFile, value, "SaveDirectCameraDataAsFile"); }
        }
        public int SensorTemperatureOrder
        {
            get { return _SensorTemperatureOrder; }
            set
            {
                if (SetValue<int>(ref _SensorTemperatureOrder, value, "SensorTemperatureOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.SensorTemperature, value);
                }
            }
        }
        public int SerialNumberOrder
        {
            get { return _SerialNumberOrder; }
            set
            {
                if (SetValue<int>(ref _SerialNumberOrder, value, "SerialNumberOrder"))
                {
                    if (!RecursiveSet)
                        SetOrder(NameEntryType.SerialNumber, value);
                }
            }
        }

        #endregion

        #endregion

        #region Functions

        //      Example 1: 
        //      Binning, CameraModel, ExposureTime, FrameNumber, Gain, GrabType, Mean, Mode, SensorTemperature, SerialNumber
        //          Preamble_1x1_FLI_ML_ABG_4500ms_0420221115_22-59-07-868_5810_Grab-0_mean=7992-7490_mode=0-0_18.52C_331294

        //      Example 2: 
        //      SensorTemperature, ExposureTime, SerialNumber, Gain, Mode, Mean, CameraModel, FrameNumber, GrabType, Binning  
        //          Preamble_18.52C_4500ms_331294_5810_0-0_7992-7490_FLI_ML_ABG_0-Grab_1x1

        //      Example 3 (all Dashes):
        //      CameraModel, SerialNumber,Preamble,Binning,FrameNumber,GrabType,Gain,Date,ExposureTime,Mean,Mode,SensorTemperature
        //          FLI_ML_ABG-331294_Preamble-1x1-0-Grab-5810-0420221115-04500ms-6287-6203-0-0-18.52C

        //      FrameNumber, SensorTemperature, ExposureTime, SerialNumber, Gain, Mode, Mean, Date, CameraModel, GrabType
        //         Preamble_0_18.52C_4500ms_331294_Grab_5810_0-0_6287-6203_0420221115_FLI_ML_ABG

        /// <summary>
        /// User can select raw data file name output suggestion fields
        /// to set the order of the fields and to include or exclude fields
        /// in the image file names output.
        /// </summary>
        public string CalculateNameString(FliFrame frame, string DiagSubName = "")
        {
            // The name starts empty unless the preamble is checked. A null Preamble behaves like
            // an empty one, since string concatenation in C# treats null as empty.
            string name = String.Empty;
            if (IsCheckedPreamble)
            {
                name = Preamble;
            }
            // Only one separator applies, picked by priority: dash, then space, then underscore,
            // with comma as the fallback. For example, with both IsCheckedDash and
            // IsCheckedUnderline set, parts are joined with "-".
            string sep = ",";
            if (IsCheckedDash)
            {
                sep = "-";
            }
            else if (IsCheckedSpace)
            {
                sep = " ";
            }
            else if (IsCheckedUnderline)
            {
                sep = "_";
            }
            // NameOrderArray is walked by index, so a field's slot position is its place in the
            // name. Null slots and unchecked entries add nothing.
            for (int jj = 0; jj < NameOrderArray.Length; jj++)
            {
                if (NameOrderArray[jj] != null && NameOrderArray[jj].IsChecked == true)
                {
                    // Every value is requested with FliImageType.LowGainDummy, whatever frame is
                    // passed. The frame is null when the call comes from a check-box setter.
                    string val = GetNameValue(NameOrderArray[jj].NameEntry, frame, DiagSubName, FliFrame.FliImageType.LowGainDummy);
                    // A separator goes in only when the name so far and the new value are both
                    // non-empty. For example, with preamble "P", dash, and values "1x1", "" and
                    // "7992", the name becomes "P-1x1-7992", with no doubled separator for the
                    // empty value.
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(val))
                    {
                        name += sep;
                    }
                    name += val;
                }
            }
            // RawFileName keeps the name without the trailing underscore, while the return value
            // adds one. Continuing the example, RawFileName is "P-1x1-7992" and the method returns
            // "P-1x1-7992_".
            RawFileName = name;
            name += "_";
            return name;
        }

        /// <summary>
        /// Places one NameOrder per field at slot DEFAULT_ORDER_x - 1, so the DEFAULT_ORDER
        /// constants are 1-based positions. Thirteen entries are created, each carrying its current
        /// IsChecked value. Any slot not named by a constant stays null, and CalculateNameString
        /// skips null slots.
        /// </summary>
        public void InitializeOrderArray()
        {
            NameOrder NO = new NameOrder(NameEntryType.Binning, IsCheckedBinning);
            NameOrderArray[DEFAULT_ORDER_BINNING - 1] = NO;
            NO = new NameOrder(NameEntryType.CameraModel, IsCheckedCameraModel);
            NameOrderArray[DEFAULT_ORDER_CAMERA_MODEL - 1] = NO;
            NO = new NameOrder(NameEntryType.Date, IsCheckedDate);
            NameOrderArray[DEFAULT_ORDER_DATE - 1] = NO;
            NO = new NameOrder(NameEntryType.DiagRoutine, IsCheckedDiagRoutine);
            NameOrderArray[DEFAULT_ORDER_DIAG_ROUTINE - 1] = NO;
            NO = new NameOrder(NameEntryType.ExposureTime, IsCheckedExposureTime);
            NameOrderArray[DEFAULT_ORDER_EXPOSURE_TIME - 1] = NO;
            NO = new NameOrder(NameEntryType.ExposureTimeCamera, IsCheckedExposureTimeCamera);
            NameOrderArray[DEFAULT_ORDER_EXPOSURE_TIME_CAMERA - 1] = NO;
            NO = new NameOrder(NameEntryType.FrameNumber, IsCheckedFrameNumber);
            NameOrderArray[DEFAULT_ORDER_FRAME_NUMBER - 1] = NO;
            NO = new NameOrder(NameEntryType.Gain, IsCheckedGain);
            NameOrderArray[DEFAULT_ORDER_GAIN - 1] = NO;
            NO = new NameOrder(NameEntryType.FrameType, IsCheckedFrameType);
            NameOrderArray[DEFAULT_ORDER_FRAME_TYPE - 1] = NO;
            NO = new NameOrder(NameEntryType.Mean, IsCheckedMean);
            NameOrderArray[DEFAULT_ORDER_MEAN - 1] = NO;
            NO = new NameOrder(NameEntryType.Mode, IsCheckedMode);
            NameOrderArray[DEFAULT_ORDER_MODE - 1] = NO;
            NO = new NameOrder(NameEntryType.SensorTemperature, IsCheckedSensorTemperature);
            NameOrderArray[DEFAULT_ORDER_SENSOR_TEMPERATURE - 1] = NO;
            NO = new NameOrder(NameEntryType.SerialNumber, IsCheckedSerialNumber);
            NameOrderArray[DEFAULT_ORDER_SERIAL_NUMBER - 1] = NO;
        }

        /// <summary>
        /// Copies saved file-name settings from ToolSettings into the properties, then applies the
        /// order positions. It uses slot 0 being null as the sign that NameOrderArray was never
        /// filled.
        /// </summary>
        public void PopulateFileNameArrayWithToolSettings()
        {
            if (NameOrderArray[0] == null)
                InitializeOrderArray();
            // While RecursiveSet is true, the order setters store values without calling SetOrder.
            // This prevents SetOrder from running against a mix of old and new positions while
            // properties are assigned one by one.
            RecursiveSet = true;            
            // A stored order of 0 counts as unset and is replaced with the default position. For
            // example, ToolSettings.BinningOrder = 0 gives DEFAULT_ORDER_BINNING, while 4 stays 4.
            BinningOrder = ToolSettings.BinningOrder == 0 ? DEFAULT_ORDER_BINNING : ToolSettings.BinningOrder;
            CameraModelOrder = ToolSettings.CameraModelOrder == 0 ? DEFAULT_ORDER_CAMERA_MODEL : ToolSettings.CameraModelOrder;
            DateOrder = ToolSettings.DateOrder == 0 ? DEFAULT_ORDER_DATE : ToolSettings.DateOrder;
            DiagRoutineOrder = ToolSettings.DiagRoutineOrder == 0 ? DEFAULT_ORDER_DIAG_ROUTINE : ToolSettings.DiagRoutineOrder;
            ExposureTimeOrder = ToolSettings.ExposureTimeOrder == 0 ? DEFAULT_ORDER_EXPOSURE_TIME : ToolSettings.ExposureTimeOrder;
            ExposureTimeCameraOrder = ToolSettings.ExposureTimeCameraOrder == 0 ? DEFAULT_ORDER_EXPOSURE_TIME_CAMERA : ToolSettings.ExposureTimeCameraOrder;
            FrameNumberOrder = ToolSettings.FrameNumberOrder == 0 ? DEFAULT_ORDER_FRAME_NUMBER : ToolSettings.FrameNumberOrder;
            GainOrder = ToolSettings.GainOrder == 0 ? DEFAULT_ORDER_GAIN : ToolSettings.GainOrder;
            // FrameTypeOrder is read from ToolSettings.GrabTypeOrder; the two names refer to the
            // same setting here.
            FrameTypeOrder = ToolSettings.GrabTypeOrder == 0 ? DEFAULT_ORDER_FRAME_TYPE : ToolSettings.GrabTypeOrder;
            // These check-box setters still run SetIsCheckedFlag or CalculateNameString as each
            // value changes, because RecursiveSet does not gate them.
            IsCheckedBinning = ToolSettings.IsCheckedBinning;
            IsCheckedCameraModel = ToolSettings.IsCheckedCameraModel;
            IsCheckedComma = ToolSettings.IsCheckedComma;
            IsCheckedDash = ToolSettings.IsCheckedDash;
            IsCheckedDate = ToolSettings.IsCheckedDate;
            IsCheckedExposureTime = ToolSettings.IsCheckedExposureTime;
            IsCheckedExposureTimeCamera = ToolSettings.IsCheckedExposureTimeCamera;
            IsCheckedFrameNumber = ToolSettings.IsCheckedFrameNumber;
            IsCheckedGain = ToolSettings.IsCheckedGain;
            IsCheckedMean = ToolSettings.IsCheckedMean;
            IsCheckedMode = ToolSettings.IsCheckedMode;
            IsCheckedPreamble = ToolSettings.IsCheckedPreamble;
            IsCheckedSensorTemperature = ToolSettings.IsCheckedSensorTemperature;
            IsCheckedSerialNumber = ToolSettings.IsCheckedSerialNumber;
            IsCheckedSpace = ToolSettings.IsCheckedSpace;
            IsCheckedUnderline = ToolSettings.IsCheckedUnderline;
            MeanOrder = ToolSettings.MeanOrder == 0 ? DEFAULT_ORDER_MEAN : ToolSettings.MeanOrder;
            ModeOrder = ToolSettings.ModeOrder == 0 ? DEFAULT_ORDER_MODE : ToolSettings.ModeOrder;
            // Preamble is assigned after IsCheckedPreamble. A non-empty saved preamble therefore
            // ends up checked even if ToolSettings.IsCheckedPreamble was false.
            Preamble = ToolSettings.Preamble;
            // This comes after all the setters that call CalculateNameString, so the saved
            // RawFileName replaces whatever name those calls produced.
            RawFileName = ToolSettings.RawFileName;
            SaveDirectCameraDataAsFile = ToolSettings.SaveDirectCameraDataAsFile;
            SensorTemperatureOrder = ToolSettings.SensorTemperatureOrder == 0 ? DEFAULT_ORDER_SENSOR_TEMPERATURE : ToolSettings.SensorTemperatureOrder;
            SerialNumberOrder = ToolSettings.SerialNumberOrder == 0 ? DEFAULT_ORDER_SERIAL_NUMBER : ToolSettings.SerialNumberOrder;
            RecursiveSet = false;
            // With every order value now final, SetOrder runs once per field in this fixed
            // sequence. Each call sees the loaded positions of all the other fields.
            SetOrder(NameEntryType.Binning, BinningOrder);
            SetOrder(NameEntryType.CameraModel, CameraModelOrder);
            SetOrder(NameEntryType.Date, DateOrder);
            SetOrder(NameEntryType.DiagRoutine, DiagRoutineOrder);
            SetOrder(NameEntryType.ExposureTime, ExposureTimeOrder);
            SetOrder(NameEntryType.ExposureTimeCamera, ExposureTimeCameraOrder);
            SetOrder(NameEntryType.FrameNumber, FrameNumberOrder);
            SetOrder(NameEntryType.Gain, GainOrder);
            SetOrder(NameEntryType.FrameType, FrameTypeOrder);
            SetOrder(NameEntryType.Mean, MeanOrder);
            SetOrder(NameEntryType.Mode, ModeOrder);
            SetOrder(NameEntryType.SensorTemperature, SensorTemperatureOrder);
            SetOrder(NameEntryType.SerialNumber, SerialNumberOrder);
        }

        /// <summary>
        /// Populate the full sized arrays from the user selected files.
        /// </summary>
        public bool PopulateFrameArrays(ref ushort[] targetHighArray, ref ushort[] targetLowArray, string HighFile, string LowFile)
        {
            // The three processing flags are saved and then cleared through their backing fields,
            // so no setters run and no frame is reprocessed while the files are read. The flags
            // are written back through the fields at the end.
            bool savedIsUseAPIForMerge = IsUseAPIForMerge;
            bool savedSubtractReferenceFiles = SubtractReferenceFiles;
            bool savedApplyFlatFieldCorrection = ApplyFlatFieldCorrection;
            bool ret = true;
            _ApplyFlatFieldCorrection = false;
            _SubtractReferenceFiles = false;
            _IsUseAPIForMerge = false;

            // An image area of 1 by 1 is treated as not yet known. The size is taken from the
            // display camera's current frame, and if no frame exists the 1 by 1 area stays.
            if (DisplayCamera.ImageAreaWH.W == 1 && DisplayCamera.ImageAreaWH.H == 1)
            {
                FliFrame frame = DisplayCamera.GetCurrentFrame(true);
                if (frame != null)
                    DisplayCamera.ImageAreaWH = frame.FrameAreaWHTotal;
            }

            // An existing array is kept only when its length equals width times height of the
            // image area. For example, a 2048 by 2048 area needs 4,194,304 elements; any other
            // length, or null, reloads from HighFile.
            if (targetHighArray == null || targetHighArray.Length != DisplayCamera.ImageAreaWH.W * DisplayCamera.ImageAreaWH.H)
            {
                // If GetFileFrame returns null, the array stays as it was and the method still
                // goes on to the low file.
                FliFrame fileFrameHigh = GetFileFrame(HighFile);
                if (fileFrameHigh != null)
                {
                    // The file frame must be at least as wide and as tall as the image area. A
                    // smaller file shows a message and returns false right away, before the low
                    // file is looked at.
                    if (fileFrameHigh.FrameAreaWHTotal.W < DisplayCamera.ImageAreaWH.W ||
                        fileFrameHigh.FrameAreaWHTotal.H < DisplayCamera.ImageAreaWH.H)
                    {
                        MessageBox.Show("The selected file is not large enough to cover the requested region:\n" +
                            HighFile);
                        return false;
                    }
                    // High gain data is preferred; a file with no high-gain image falls back to
                    // its low-gain image, so a single-gain file can fill the high array.
                    targetHighArray = fileFrameHigh.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                    if (targetHighArray == null)
                        targetHighArray = fileFrameHigh.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                    // The full-size file array is cut down to DisplayCamera.ImageAreaWH, so the
                    // result matches the length test above.
                    targetHighArray = GetCroppedFrame(DisplayCamera.ImageAreaWH, fileFrameHigh, targetHighArray);
                }
            }

            // The low array uses the same reuse test, loading and size check as the high array,
            // but with LowFile.
            if (targetLowArray == null || targetLowArray.Length != DisplayCamera.ImageAreaWH.W * DisplayCamera.ImageAreaWH.H)
            {
                FliFrame fileFrameLow = GetFileFrame(LowFile);
                if (fileFrameLow != null)
                {
                    if(fileFrameLow.FrameAreaWHTotal.W < DisplayCamera.ImageAreaWH.W ||
                        fileFrameLow.FrameAreaWHTotal.H < DisplayCamera.ImageAreaWH.H)
                    {
                        MessageBox.Show("The selected file is not large enough to cover the requested region:\n" +
                            LowFile);
                        return false;
                    }
                    // Low gain data is preferred here, falling back to high gain. When the
                    // low-gain image exists but the high array is still null, the high array is
                    // taken from this same file's HighGainDummy image. This lets one file holding
                    // both gains supply both arrays.
                    targetLowArray = fileFrameLow.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                    if (targetLowArray == null)
                        targetLowArray = fileFrameLow.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                    else if(targetHighArray == null)
                    {
                        targetHighArray = fileFrameLow.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        targetHighArray = GetCroppedFrame(DisplayCamera.ImageAreaWH, fileFrameLow, targetHighArray);
                    }
                    // The low array is cropped to the image area the same way as the high array.
                    targetLowArray = GetCroppedFrame(DisplayCamera.ImageAreaWH, fileFrameLow, targetLowArray);
                }
            }

            // The saved flags go back through the fields, without setters, so restoring them does
            // not trigger reprocessing either.
            _ApplyFlatFieldCorrection = savedApplyFlatFieldCorrection;
            _SubtractReferenceFiles = savedSubtractReferenceFiles;
            _IsUseAPIForMerge = savedIsUseAPIForMerge;

            // The method returns true unless a file was too small. A file that fails to load
            // leaves its array unchanged and still returns true.
            return ret;
        }

        #endregion
    }
}
