/*
 * Copies a connected camera's hardware settings into this object's properties and wraps the native
 * calls that drive the sensor, shutter, LED, illumination, capture and hardware merge. OnConnect
 * runs the setup: it reads the capability array and hands it to ParseCapabilities, which sizes
 * binning, pixel formats, image size, dummy pixels, metadata and the gain tables. It then
 * enumerates sensor modes and reads the pixel format, exposure-active pin and version data. Most
 * setters share one guard: act only when IsConnected, and on a negative Handle set IsAborted and
 * return. SetReferenceFrames keeps four pinned arrays in fields between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using CalteBex.Mvvm;

using LocalPixelFormatEnum = DrataNo.FliPro.FPRO_PIXEL_FORMAT;
using BinRatioClass = DrataNo.FliPro.BinRatio;
using RectangleClass = DrataNo.FliPro.FliRectangle;
using RectangleWHClass = DrataNo.FliPro.FliRectangleWH;
using PixelSizeClass = DrataNo.FliPro.FliPixelSize;
using GainValueStruct = DrataNo.FliPro.FliGainValue;

using GainTableType = DrataNo.FliPro.GainTable;
using FliBayerPattern = DrataNo.FliPro.FliBayerPattern;

using OrgSensorGain = DrataNo.FliPro.SensorGain;


using FPROAUXIO_EXPTYPE = DrataNo.FliPro.FPROAUXIO_EXPACTIVETYPE;



namespace DrataNo
{
    public partial class FliProCameraGen2 : FliProCamera
    {
        #region Methods

        #region FliProCamera region overrides

        /// <summary>
        /// Order matters here: ParseCapabilities must run before the binning ratio, gain tables and
        /// InitializeFactory use HBin, VBin and DeviceType. A failed capability read or a firmware
        /// mismatch ends setup early and leaves later properties untouched.
        /// </summary>
        protected override void OnConnect()
        {
            // Any exception from the native calls or helpers is caught at the bottom and shown in
            // a message box rather than passed to the caller.
            try
            {
                string errorString = String.Empty;
                bool errorEncoutnered = false;
                // Cleared so that only errors collected by helpers during this connect are merged
                // into errorString further down.
                gs_errorText = String.Empty;

                DateTime StartTime = DateTime.Now;

                // Kept true while properties are assigned during setup, and switched back to false
                // near the end of the method.
                ForcePropertyChange = true;

                // The enum member's integer value is used as the array length, so there is one
                // slot per capability index that ParseCapabilities reads.
                uint capNum = (uint)FliPro.FPROCAPS.FPROCAP_NUM.GetHashCode();
                uint[] caparray = new uint[capNum];

                // capNum is passed by ref, so the native call can report how many entries it
                // filled; a negative return means failure.
                int nFPROERR = NativeMethods.FPROSensor_GetCapabilityList(Handle, caparray, ref capNum);
                if (nFPROERR < 0)
                {
                    MessageBox.Show("Failed to get the Sensor Capabilities from the Camera.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                if(CameraFirmwareIncompatable())
                    return;

                // parse capabilities
                ParseCapabilities(caparray, capNum);

                // ParseCapabilities has just set HBin and VBin to 1, so the starting ratio is
                // always 1x1.
                BinRatioValue = new BinRatioClass(0, HBin, VBin);

                FrameCountType = FliFrameCount.SINGLE;
                FrameType = FliFrameType.NORMAL;

                ShutterOpen = false;
                LEDOn = false;


                uint modeCount = 0;
                uint Selected = 0;


                nFPROERR = NativeMethods.FPROSensor_GetModeCount(Handle, out modeCount, out Selected);
                ModeCount = modeCount;

                // SupportedModes is cleared through MvvmUtils.Invoke, the same route used for
                // every change made to it in the loop below.
                MvvmUtils.Invoke((Action)(() =>
                {
                    //Clear existing Supported Modes:
                    SupportedModes.Clear();
                }));

                //For each mode, get the Mode Name + mode ID and save it as a pair:
                //InitializeFactory() sets the SupportedModes displayed

                SENSEMODE syssenseMode = new SENSEMODE();

                // A failed mode read stops the loop and is logged at the end, so SupportedModes
                // holds only the modes read before the failure.
                for (uint i = 0; i < modeCount; i++)
                {
                    nFPROERR = NativeMethods.FPROSensor_GetMode(Handle, i, out syssenseMode);
                    if (nFPROERR < 0)
                    {
                        errorString += "\nGet Mode failed getting mode = " + i;
                        errorEncoutnered = true;
                        break;
                    }

                    // The mode whose Index matches the selected index reported by
                    // FPROSensor_GetModeCount becomes the displayed CameraMode.
                    if (syssenseMode.Index == Selected)
                    {
                        MvvmUtils.Invoke((Action)(() =>
                            {
                                CameraMode = syssenseMode.Name;
                            }));
                    }

                    MvvmUtils.Invoke((Action)(() =>
                             {
                                 SupportedModes.Add(new NameValuePair(syssenseMode.Name, (int)syssenseMode.Index));
                             }));

                }

                // The current flag is saved and restored around the Mode assignment, so the change
                // is pushed even if the flag had been cleared.
                bool ForceProp = ForcePropertyChange;
                ForcePropertyChange = true;
                Mode = (int)Selected;
                ForcePropertyChange = ForceProp;

                // Default gain tables are only set for the listed GSENSE device types; any other
                // DeviceType keeps whatever ParseCapabilities loaded.
                if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() || DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) //Device is 2k cam
                    SetDefaultGainTablesKepler0400(true);
                else if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE4040.GetHashCode())
                    SetDefaultGainTablesKepler4040(true);
                else if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode())
                    SetDefaultGainTablesKepler6060(true);

                //Check Use Full Memory flag:
                UseFullMemoryOn = GetUseFullMemory();
                // add the error messages
                errorString += gs_errorText;
                // Errors recorded by helpers through the shared gs_errorText and
                // gb_errorEncountered fields are folded in, then the fields are reset for the next
                // caller.
                errorEncoutnered = errorEncoutnered || gb_errorEncountered;
                gs_errorText = String.Empty;
                gb_errorEncountered = false;

                InitializeFactory();

                // Cooler and fan values are only queried on engineering builds. If the
                // duty-override read fails, the cooler DAC and fan reads are skipped and fixed
                // defaults are used instead.
                if (EngineeringBuild)
                {
                    //First check for CoolerDutyCycle support:
                    UInt32 dutyPower = 0;
                    UInt32 coolerDACPower = 0;
                    bool dutyEnable = false;

                    nFPROERR = NativeMethods.FENG8051_GetCoolerDutyOverride(Handle, out dutyEnable, out dutyPower);
                    CoolerDutyCycleIsEnabledOn = dutyEnable;
                    CoolerDutyCyclePower = dutyPower;

                    // Only when the duty-override read succeeds are the DAC and fan speed read;
                    // their own return codes are not checked.
                    if (nFPROERR >= 0)
                    {
                        nFPROERR = NativeMethods.FENG8051_GetCoolerDAC(Handle, out coolerDACPower);
                        CoolerDAC = coolerDACPower;
                        uint flag = 85;
                        NativeMethods.FENG_GetFanSpeed(Handle, out flag);
                        FanPower = flag;
                    }
                    else
                    {
                        CoolerDAC = 0;
                        FanPower = 85;
                    }
                }



                // do any other functions that are needed. These functions were in Camera.Connect in the C++
                //Get the readout area:
                ArrayArea = new RectangleClass();
                // VisibleArea is read before ImageArea so that ImageArea can be seeded from it
                // below.
                VisibleArea = GetVisibleArea();
                TrackingAreaWH =  new RectangleWHClass(0, 0, 0, 0);
                
                // This initial value is overwritten by the native call; if the call fails, the
                // else branch sets the same format explicitly.
                LocalPixelFormatEnum pf = LocalPixelFormatEnum.PFORMAT_MONO12_PACKED_MSFIRST;
                uint pixelLSB = 0;
                nFPROERR = NativeMethods.FPROFrame_GetPixelFormat(Handle, out pf, out pixelLSB);
               

                // On success, both format and LSB come from the camera; on failure they fall back
                // to packed mono 12 with PixelLSB 12.
                if(nFPROERR >= 0)
                {
                    PixelFormat = pf;
                    PixelLSB = pixelLSB;
                }
                else
                {
                    PixelFormat = LocalPixelFormatEnum.PFORMAT_MONO12_PACKED_MSFIRST;
                    PixelLSB = 12;
                }

                PixelSize = new PixelSizeClass(0, 0);
                DummyPixelsEnabled = false;
                PreFrameDummyRowsEnabled = false;
                PreFrameDummyRowCount = 0;
                PostFrameDummyRowsEnabled = false;
                PostFrameDummyRowCount = 0;

                // The current values are passed in by ref so GetExposureActiveType can keep or
                // replace them for ActiveAuxilaryPin before they are written back.
                FPROAUXIO_EXPTYPE expType = ExposureActiveType;
                bool expActiveHigh = ExposureActiveHigh;

                GetExposureActiveType(ActiveAuxilaryPin, ref expType, ref expActiveHigh);

                ExposureActiveType = expType;
                ExposureActiveHigh = expActiveHigh;

                TDIRate = 0;
                NFlushes = 1;

                // A subframe stored in non-volatile settings keeps its ImageArea; otherwise the
                // full visible area is used.
                if (!NVSubframeSaved)
                    ImageArea = VisibleArea;


                VideoModeEnabled = false;
                ColorPattern = FliBayerPattern.NONE;

                // From here on, property setters behave normally.
                ForcePropertyChange = false;

                GetDeviceVersion(ref FirmwareVersion, ref FPGAVersion, ref ControllerVersion, ref HostHardwareVersion);

                ForceTraining(this);


                if (errorEncoutnered)
                    LogEvent("Errors encountered communicating with the Camera:" + errorString);

                TimeSpan TimeInRoutine = DateTime.Now - StartTime;

                // Only the Seconds and Milliseconds parts of the span are printed. For example, a
                // connect taking 1.5 s logs "01.500".
                LogEvent("Time in OnConnect: " + TimeInRoutine.Seconds.ToString("00") + "." + TimeInRoutine.Milliseconds.ToString("000"));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in OnConnect:\n" + ex.Message + "\n\n" + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }

        }

        /// <summary>
        /// Builds a rectangle directly below ImageArea with rec's horizontal span and height. For
        /// example, with ImageArea.LR.Y = 2047 and rec spanning Y 0..15, the result spans Y
        /// 2048..2063.
        /// </summary>
        public override FliRectangle OverScanData(FliRectangle rec)
        {
            return new FliRectangle(rec.UL.X, ImageArea.LR.Y + 1, rec.LR.X, ImageArea.LR.Y + 1 + (rec.LR.Y - rec.UL.Y));
        }

        /// <summary>
        /// Maps each entry of a gain table to a fixed per-gain value chosen by table type. The
        /// third SensorGain argument is the entry's position in the input table.
        /// </summary>
        ObservableCollection<SensorGain> GetDNETable(GainTableType gainType, ObservableCollection<SensorGain> gainTable)
        {
            List<SensorGain> newList = new List<SensorGain>();
            if (gainType == GainTableType.LOW)
            {
                for (int i = 0; i < gainTable.Count; i++)
                {
                    // Matching uses exact double equality, so an entry is mapped only when its
                    // Gain equals one of these literals; unmatched entries are left out of the
                    // result. For example, a LOW entry with Gain 1.29 becomes 0.0401.
                    if (gainTable[i].Gain == 0.66)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, .0201, i));
                    }
                    else if (gainTable[i].Gain == 1.29)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.0401, i));
                    }
                    else if (gainTable[i].Gain == 1.85)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.0576, i));
                    }
                    else if (gainTable[i].Gain == 2.49)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.0788, i));
                    }
                    else if (gainTable[i].Gain == 3.68)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.1162, i));
                    }
                    else if (gainTable[i].Gain == 3.7)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.1128, i));
                    }
                    else if (gainTable[i].Gain == 4.95)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.1520, i));
                    }
                    else if (gainTable[i].Gain == 7.25)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.2060, i));
                    }
                }
            }
            else if (gainType == GainTableType.HIGH)
            {
                for (int i = 0; i < gainTable.Count; i++)
                {
                    // The HIGH table has the same gain keys as the LOW table but different mapped
                    // values. For example, Gain 1.29 becomes 0.2633 here.
                    if (gainTable[i].Gain == 0.66)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.1316, i));
                    }
                    else if (gainTable[i].Gain == 1.29)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.2633, i));
                    }
                    else if (gainTable[i].Gain == 1.85)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.3897, i));
                    }
                    else if (gainTable[i].Gain == 2.49)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.5717, i));
                    }
                    else if (gainTable[i].Gain == 3.68)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.9178, i));
                    }
                    else if (gainTable[i].Gain == 3.7)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 0.9088, i));
                    }
                    else if (gainTable[i].Gain == 4.95)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 1.2332, i));
                    }
                    else if (gainTable[i].Gain == 7.25)
                    {
                        newList.Add(new SensorGain(gainTable[i].Index, 1.8022, i));
                    }
                }
            }
            // Result order follows the input table, because entries are only filtered and mapped,
            // never sorted.
            return new ObservableCollection<SensorGain>(newList);
        }

        /// <summary>
        /// Reads up to count entries of one gain table from the camera and returns them sorted by
        /// gain. When not connected it returns an empty collection.
        /// </summary>
        protected ObservableCollection<SensorGain> GetSensorGainTable(GainTableType tabletype, uint count)
        {
            GainValueStruct[] g_values = new GainValueStruct[count];
            List<OrgSensorGain> newList = new List<OrgSensorGain>();
            if (IsConnected)
            {
                // count is passed by ref and may be changed by the native call, but the loop below
                // walks the whole allocated array.
                NativeMethods.FPROSensor_GetGainTableEx(Handle, tabletype, g_values, ref count);

                for (int i = 0; i < g_values.Length; i++)
                {
                    // GSENSE4040 entries are filtered through IsValid4040GainTableValue; other
                    // device types keep every entry. DeviceType must already be set, which is why
                    // ParseCapabilities assigns it before building the tables.
                    if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE4040.GetHashCode())
                    {
                        if (IsValid4040GainTableValue(tabletype, g_values[i]))
                        {
                            newList.Add(new OrgSensorGain(g_values[i].uiDeviceIndex, g_values[i].uiValue, i));
                        }
                    }
                    else
                    {
                        newList.Add(new OrgSensorGain(g_values[i].uiDeviceIndex, g_values[i].uiValue, i));
                    }
                }
                // Sorting happens after the index i is recorded, so each entry keeps its position
                // in the native array even though the list order changes.
                newList = newList.OrderBy(g => g.Gain).ToList();

            }
            return new ObservableCollection<SensorGain>(newList);

        }


        /// <summary>
        /// Accepts only the listed raw values for each table type, for example 5200 in LOW or 16500
        /// in HIGH. An engineering build accepts every value.
        /// </summary>
        protected bool IsValid4040GainTableValue(GainTableType tabletype, GainValueStruct gain)
        {
            return ((tabletype == GainTableType.LOW && gain.uiValue == 2800) ||
                  (tabletype == GainTableType.LOW && gain.uiValue == 5200) ||
                  (tabletype == GainTableType.LOW && gain.uiValue == 6600) ||
                  (tabletype == GainTableType.LOW && gain.uiValue == 14000) ||
                  (tabletype == GainTableType.HIGH && gain.uiValue == 13500) ||
                  (tabletype == GainTableType.HIGH && gain.uiValue == 16500)) || (fliProCameraManager.EngineeringBuild);


        }


        /// <summary>
        /// Copies capability words into properties, indexing cap by FPROCAPS members. It must run
        /// before DeviceType-dependent code because it sets DeviceType and then builds both gain
        /// tables from it. length is not used.
        /// </summary>
        protected void ParseCapabilities(uint[] cap, uint length)
        {
            //---------------------------First Parse all the Capabilities
            BinRatioCount = cap[FliPro.FPROCAPS.FPROCAP_BINNING_TABLE_SIZE.GetHashCode()] / 2;
            // The binning table size counts two values per ratio, so BinRatioCount is half of it;
            // for example, a size of 8 gives 4 ratios.
            SupportedBinRatios.Clear();
            // Whether the table is missing or reads back empty, the list falls back to a single
            // 1x1 ratio so it is never empty.
            if (BinRatioCount != 0)
            {
                SupportedBinRatios = GetBinningTable((int)cap[FliPro.FPROCAPS.FPROCAP_BINNING_TABLE_SIZE.GetHashCode()]);

                if (SupportedBinRatios.Count == 0)
                {
                    BinRatioCount = 1;
                    SupportedBinRatios.Add(new BinRatioClass(0, 1, 1));
                }
            }
            else
            {
                BinRatioCount = 1;
                SupportedBinRatios.Add(new BinRatioClass(0, 1, 1));
            }

            // Pixel formats are filled through MvvmUtils.Invoke, the same route this file uses for
            // SupportedModes.
            MvvmUtils.Invoke((Action)(() =>
            {
                FillSupportedPixelFormats(cap);
            }));

            // Set before the DC230, LSGEN and gain-table checks below, all of which branch on it.
            DeviceType = (int)cap[FliPro.FPROCAPS.FPROCAP_DEVICE_TYPE.GetHashCode()];

            // HBin, VBin and BinningSquared are reset to an unbinned square start after the
            // maximum binning is read.
            GetCameraMaxBinning();
            HBin = 1;
            VBin = 1;
            BinningSquared = true;

            // Do NOT assume they are the same
            MaxImageHeight = (int)cap[FliPro.FPROCAPS.FPROCAP_MAX_PIXEL_HEIGHT.GetHashCode()];
            // Height and width come from separate capability words.
            MaxImageWidth = (int)cap[FliPro.FPROCAPS.FPROCAP_MAX_PIXEL_WIDTH.GetHashCode()];

            // The black-level, black-sun and gain-table sizes are stored raw. LowGainCount and
            // HighGainCount later size the gain-table reads.
            MaxBlackLevel = cap[FliPro.FPROCAPS.FPROCAP_BLACK_LEVEL_MAX.GetHashCode()];
            MaxBlackSun = cap[FliPro.FPROCAPS.FPROCAP_BLACK_SUN_MAX.GetHashCode()];
            LowGainCount = cap[FliPro.FPROCAPS.FPROCAP_LOW_GAIN_TABLE_SIZE.GetHashCode()];
            HighGainCount = cap[FliPro.FPROCAPS.FPROCAP_HIGH_GAIN_TABLE_SIZE.GetHashCode()];
            RowScanTime = cap[(int)FliPro.FPROCAPS.FPROCAP_ROW_SCAN_TIME];

            // Each flag tests its own bit mask within the shared invertable word, so horizontal
            // and vertical support are independent.
            HInverseScanSupported = (cap[(int)FliPro.FPROCAPS.FPROCAP_IMAGE_INVERTABLE] & FPROCAP_IMAGE_HORIZONTAL_INVERTABLE) == FPROCAP_IMAGE_HORIZONTAL_INVERTABLE;
            // Vertical invertibility is read from the same invertable capability word used for
            // horizontal.
            VInverseScanSupported = (cap[(int)FliPro.FPROCAPS.FPROCAP_IMAGE_INVERTABLE] & FPROCAP_IMAGE_VERTICAL_INVERTABLE) == FPROCAP_IMAGE_VERTICAL_INVERTABLE;
                

            // Note: If PreDummyPixelNum is not 0, then one must utilize preDummyPixelNum + postDummyPixelNum + ImageAreaWidth for offset calculation and padding.
            PostDummyPixelNum = (int)cap[(int)FliPro.FPROCAPS.FPROCAP_ROW_REFERENCE_PIXELS] & 0xFFFF; //Lower 16 bits
            // The reference-pixel word packs two counts. For example, 0x00320032 gives
            // PreDummyPixelNum 50 from the upper half and PostDummyPixelNum 50 from the lower
            // half.
            PreDummyPixelNum = ((int)cap[(int)FliPro.FPROCAPS.FPROCAP_ROW_REFERENCE_PIXELS] >> 16) & 0xFFFF; //Upper 16 bits
            MetaDataSize = (int)cap[(int)FliPro.FPROCAPS.FPROCAP_META_DATA_SIZE];
            // Any nonzero value means merging reference frames is supported.
            MergeReferenceFramesSupported = (cap[(int)FliPro.FPROCAPS.FPROCAP_MERGE_REFERENCE_FRAMES_SUPPORTED] != 0);

            LogEvent("From Capabilities MetaDataSize = " + MetaDataSize);

            //Override MetaDataSize for these cameras:
            if ((DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode()) ||
                (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode()))
            {

                // For both DC230 types, the metadata size, pixel depth and dummy pixel counts are
                // forced, replacing the values read above, and MONO16 is added to the supported
                // formats.
                MetaDataSize = 384; // hardcoded as the camera will not give correct # of bytes meta data per frame
                MaxPixelDepth = 16;
                PostDummyPixelNum = 50;
                PreDummyPixelNum = 50;
                MvvmUtils.Invoke((Action)(() =>
                {
                    AddSupportedPixelFormats(LocalPixelFormatEnum.PFORMAT_MONO16);
                }));
            }
            // LSGEN switches the shared manager to API-based merging.
            if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode())//Slot Scan Supported
            {
                fliProCameraManager.IsUseAPIForMerge = true;
            }

            // A zero metadata size, whether reported or not overridden, falls back to 156.
            if (MetaDataSize == 0)
                MetaDataSize = 156;


            LogEvent("MetaDataSize Used = " + MetaDataSize);
            // Both tables are read last, once DeviceType and the gain counts are known.
            LowGainTable = GetSensorGainTable(GainTableType.LOW, LowGainCount);


            HighGainTable = GetSensorGainTable(GainTableType.HIGH, HighGainCount);

        }



        /// <summary>
        /// Returns -1 without reading when Handle is negative, leaving uiValue unchanged; otherwise
        /// returns the native result code.
        /// </summary>
        public override int Read8051Register8(uint uiRegister, ref uint uiValue)
        {
            int nreturn = -1;

            if (Handle < 0)
            {
                return nreturn;
            }

            nreturn = NativeMethods.FENG_Read8051Register8(Handle, uiRegister, out uiValue);

            return nreturn;
        }

        /// <summary>
        /// Works the same way as Read8051Register8, for a 16-bit register.
        /// </summary>
        public override int Read8051Register16(uint uiRegister, ref uint uiValue)
        {
            int nreturn = -1;

            if (Handle < 0)
            {
                return nreturn;
            }

            nreturn = NativeMethods.FENG_Read8051Register16(Handle, uiRegister, out uiValue);

            return nreturn;
        }

        /// <summary>
        /// Works the same way as Read8051Register8, for a 32-bit register.
        /// </summary>
        public override int Read8051Register32(uint uiRegister, ref uint uiValue)
        {
            int nreturn = -1;

            if (Handle < 0)
            {
                return nreturn;
            }

            nreturn = NativeMethods.FENG_Read8051Register32(Handle, uiRegister, out uiValue);

            return nreturn;
        }

        /// <summary>
        /// Returns -1 for a negative Handle.
        /// </summary>
        public override int ReadFTMRegister(uint uiRegister, ref ushort uiValue)
        {
            int nreturn = -1;

            if (Handle < 0)
            {
                return nreturn;
            }

            // Any exception from the native read is swallowed, and the method then returns -1
            // because nreturn was never reassigned.
            try
            {

                nreturn = NativeMethods.FENGFTM_ReadRegister(Handle, uiRegister, out uiValue);

            }

            catch
            {

            }

            return nreturn;
        }

        //Read a register of the passed Device
        //[param] deviceIDEnum - The device to read from.
        //[param] address - the device address to read
        public uint ReadRegister(DeviceID_Enum deviceIDEnum, long address)
        {
            // Builds an I2C read request whose address width depends on the device, sends it
            // through SendRecvRaw, and folds the reply into a uint. deviceSize is the number of
            // request bytes actually used out of the 8-byte buffer.
            int deviceSize = 0;

            Byte[] ReadData = new Byte[8];
            uint uiValue = 0;

            // The device ID is shifted left one bit and the low bit is set. For example, ID 0x20
            // becomes 0xA1... more precisely 0x41, since 0x20 << 1 is 0x40 and setting the low bit
            // gives 0x41.
            ReadData[0] = (Byte)((deviceIDEnum.GetHashCode() << 1) | (0x1)); //Takes the 7 bit device and converts it to 8 bit address

            // The 8051 takes a 2-byte address, most significant byte first. For example, address
            // 0x1234 sends 0x12 then 0x34.
            if (deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_8051)//Device requires a 2 byte address
            {
                ReadData[1] = (Byte)((address >> 8) & (0xFF));
                ReadData[2] = (Byte)((address) & (0xFF));
                deviceSize = 3;
            }
            else if (deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_QSFPHOSTIF)//Device requires a 6 byte address
            {
                // Only the low address byte is used here, followed by three zero bytes and 0x02,
                // for 6 bytes in total including the device byte.
                ReadData[1] = (Byte)(address & (0xFF));//LSB to MSB
                ReadData[2] = (Byte)0;
                ReadData[3] = (Byte)0;
                ReadData[4] = (Byte)0;
                ReadData[5] = (Byte)0x02;
                deviceSize = 6;
            }
            else //Device requires a 1 byte address
            {
                // All other devices take just the low byte of the address, so higher bits are
                // dropped.
                ReadData[1] = (Byte)((address) & (0xFF));
                deviceSize = 2;
            }

            //Send to the GUI thread (UI when calling from thread or Nothing if called from the GUI thread) and block about the send until it is complete.
            //The send will complete before continuing execution
            byte[] rbuf = SendRecvRaw(ReadData, deviceSize);

            // A null reply yields 0, which cannot be told apart from a register that really reads
            // 0.
            if (rbuf != null)
            {
                for (int i = 0; i < rbuf.Length; i++)
                {
                    // Bytes are combined most significant first. For example, a reply of {0x12,
                    // 0x34} gives 0x1234.
                    uiValue = (uiValue * 256) + rbuf[i];
                }
            }
            else
            { //Something went wrong with the readback
                uiValue = 0;
            }

            return uiValue;
        }

        /// <summary>
        /// Re-sends the current exposure settings, changing only the immediate flag.
        /// </summary>
        protected override void SetImmediate(bool value)
        {
            SetExposure(ExposureTime, ExposureDelayTime, ExposureUnits, ExposureDelayUnits, value);
        }

        /// <summary>
        /// Returns false when not connected or when the native call fails. A negative Handle also
        /// marks the camera aborted.
        /// </summary>
        public override bool SetFrameAcknowledgmentMode(bool value)
        {
            bool success = false;

            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return success;
                }

                int nreturn = NativeMethods.FPROFAck_SetEnable(Handle, value);

                success = (nreturn >= 0);
            }

            return success;
        }

        /// <summary>
        /// Returns -1 unless connected, the Handle is valid and the trigger mode is INTERNAL or
        /// DATE_TIME; otherwise it returns the native result.
        /// </summary>
        public override int SetHardwareMergeEnable(bool mergeEnable, bool generateTiff, bool correctedLowGainOnly, bool correctedHighGainOnly)
        {
            int nreturn = -1;
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return nreturn;
                }
                if (TriggerMode == FliPro.FliTriggerMode.INTERNAL || TriggerMode == FliPro.FliTriggerMode.DATE_TIME)
                {
                    FliPro.FPRO_HWMERGEENABLE sMergeEnable = new FliPro.FPRO_HWMERGEENABLE();

                    sMergeEnable.bMergeEnable = mergeEnable;

                    // File-format precedence is RCD, then FITS, then TIFF (when checked or when
                    // generateTiff is set), then none. A checked RCD option therefore gives
                    // IFORMAT_NONE even when generateTiff is true.
                    if (IsSaveExposureToRCDFileChecked)
                    {
                        sMergeEnable.eMergeFormat = FliPro.FPRO_IMAGE_FORMAT.IFORMAT_NONE;

                    }
                    else if (IsSaveExposureToFITFileChecked)
                    {
                        sMergeEnable.eMergeFormat = FliPro.FPRO_IMAGE_FORMAT.IFORMAT_FITS;
                    }
                    else if (IsSaveExposureToTIFFFileChecked | generateTiff)
                    {
                        sMergeEnable.eMergeFormat = FliPro.FPRO_IMAGE_FORMAT.IFORMAT_TIFF;
                    }
                    else
                    {
                        sMergeEnable.eMergeFormat = FliPro.FPRO_IMAGE_FORMAT.IFORMAT_NONE;
                    }

                    // correctedLowGainOnly wins if both flags are set; with neither flag, both
                    // frames are merged.
                    if (correctedLowGainOnly)
                    {
                        sMergeEnable.eMergeFrames = FliPro.FPRO_HWMERGEFRAMES.HWMERGE_FRAME_LOWONLY;
                    }
                    else if (correctedHighGainOnly)
                    {
                        sMergeEnable.eMergeFrames = FliPro.FPRO_HWMERGEFRAMES.HWMERGE_FRAME_HIGHONLY;
                    }
                    else
                    {
                        sMergeEnable.eMergeFrames = FliPro.FPRO_HWMERGEFRAMES.HWMERGE_FRAME_BOTH;
                    }

                    nreturn = NativeMethods.FPROAlgo_SetHardwareMergeEnables(Handle, sMergeEnable);
                }

            }
            return nreturn;
        }

        /// <summary>
        /// With an external trigger mode, nothing is started and true is returned. Otherwise
        /// success reflects only the FPROFrame_CaptureStart result.
        /// </summary>
        public override bool SetStartCapture(int frameCount)
        {
            bool success = false;

            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return success;
                }
                if (TriggerMode == FliPro.FliTriggerMode.INTERNAL || TriggerMode == FliPro.FliTriggerMode.DATE_TIME)
                {
                    int nreturn = NativeMethods.FPROFrame_CaptureStart(Handle, (uint)frameCount);
                    success = (nreturn >= 0);

                    //Check Device and Enable options as needed:
                    if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode() || DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode())
                    {
                        // For LSGEN and IMX183, black level and glow correction are applied after
                        // the capture start call, not before it.
                        if (PixelinkTurnOffBlackLevel)
                            SetPixelinkBlacklevel(PixelinkTurnOffBlackLevel, PixelinkBlackLevelValue);

                        if (PixelinkUseGlowCorrection)
                            StartGlowCorrection();
                    }
                }
                else
                {
                    success = true;
                }
            }
            return success;
        }


        /// <summary>
        /// Logs the serial number and handle before aborting; the abort's return code is ignored.
        /// </summary>
        public override void SetStopCapture()
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                LogEvent("SetStopCapture called. Camera = " + SerialNumber + ", Handle = " + Handle.ToString());
                NativeMethods.FPROFrame_CaptureAbort(Handle);

            }
        }

        /// <summary>
        /// The factory configuration is always updated, but the sensor is written only when the UI
        /// is not being populated, so loading the UI does not push values to hardware.
        /// </summary>
        protected override void SetHighGainIndex(int value)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                UpdateFactoryConfigWithHighGainIndex((uint)value);

                if (!fliProCameraManager.gb_PopulatingUI)
                    NativeMethods.FPROSensor_SetGainIndex(Handle, GainTable.HIGH, (uint)value);
            }
        }

        /// <summary>
        /// Follows the same pattern as SetHighGainIndex, for the LOW table.
        /// </summary>
        protected override void SetLowGainIndex(int value)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                UpdateFactoryConfigWithLowGainIndex((uint)value);
                if (!fliProCameraManager.gb_PopulatingUI)
                    NativeMethods.FPROSensor_SetGainIndex(Handle, GainTable.LOW, (uint)value);
            }
        }

        /// <summary>
        /// Turning on means an LED duration of uint.MaxValue, which SetLEDOnDuration treats as on.
        /// Turning off delegates to the test-routines instance, fetched lazily into trvm.
        /// OnLEDAction is raised in both cases.
        /// </summary>
        public override void SetLEDOn(bool on)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }

                if (on)
                    SetLEDOnDuration(uint.MaxValue);
                else
                {
                    if(trvm == null)
                        trvm = DalnoVel.TestRoutinesClass.Instance;    

                    trvm.SetLEDDuration();
                }
                    
                OnLEDAction(new EventArgs());
            }
        }

        /// <summary>
        /// The duration is written first; then a duration of 0 switches the LED off and any other
        /// value switches it on.
        /// </summary>
        protected override void SetLEDOnDuration(uint uiDuration)
        {

            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }

                NativeMethods.FPROCtrl_SetLEDDuration(Handle, uiDuration);

                if (uiDuration == 0)
                    NativeMethods.FPROCtrl_SetLED(Handle, false);
                else
                    NativeMethods.FPROCtrl_SetLED(Handle, true);
               
            }
        }

        /// <summary>
        /// Skipped while the UI is being populated, like the other setters guarded by
        /// gb_PopulatingUI.
        /// </summary>
        protected override void SetIlluminationOn(bool on)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }

                if (!fliProCameraManager.gb_PopulatingUI)
                {
                    NativeMethods.FPROCtrl_SetIlluminationOn(Handle, on);
                }
            }
        }

        /// <summary>
        /// Both delays are narrowed to ushort before sending, so callers should keep them within
        /// 0..65535.
        /// </summary>
        protected override void SetIlluminationDelay(int ondelay, int offdelay)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                if (!fliProCameraManager.gb_PopulatingUI)
                    NativeMethods.FPROCtrl_SetIlluminationDelay(Handle, (ushort)ondelay, (ushort)offdelay);
            }
        }

        /// <summary>
        /// Sends both inversion flags together in one native call and is skipped during UI
        /// population.
        /// </summary>
        protected override void SetScanDirection(bool hInverted, bool vInverted)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                if (!fliProCameraManager.gb_PopulatingUI)
                    NativeMethods.FPROSensor_SetScanDirection(Handle, hInverted, vInverted);
            }
        }

        /// <summary>
        /// Only engineering builds send shutter delays. The open delay is cast to uint, while
        /// closedelay is passed as an int.
        /// </summary>
        protected override void SetShutterDelay(int opendelay, int closedelay)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                if (EngineeringBuild)
                {
                    NativeMethods.FENG_SetShutterDelay(Handle, (uint)opendelay, closedelay);
                }
            }
        }

        /// <summary>
        /// The override state from ManualShutterControlEnabled is applied before the open or close
        /// command. Both return codes are ignored.
        /// </summary>
        public override void SetShutterOpen(bool open)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                int nreturn = NativeMethods.FPROCtrl_SetShutterOverride(Handle, ManualShutterControlEnabled);
                nreturn = NativeMethods.FPROCtrl_SetShutterOpen(Handle, open);
            }
        }

        /// <summary>
        /// Writes the override directly, without touching the shutter's open state.
        /// </summary>
        public override void SetShutterOverride(bool value)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }

                NativeMethods.FPROCtrl_SetShutterOverride(Handle, value);
            }
        }

        /// <summary>
        /// Maps this setting to the native sensor-temperature read enable and is skipped during UI
        /// population.
        /// </summary>
        protected override void SetReadDuringExposure(bool enable)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }

                if (!fliProCameraManager.gb_PopulatingUI)
                    NativeMethods.FPROCtrl_SetSensorTemperatureReadEnable(Handle, enable);
            }
        }

        /// <summary>
        /// Builds four full-sensor reference frames, pins them and hands their addresses to the
        /// native merge. Returns false for a negative Handle and true when not connected.
        /// </summary>
        public override bool SetReferenceFrames(ushort[] AdditiveHighGainFrame, ushort[] AdditiveLowGainFrame, ushort[] MultiplicativeHighGainFrame, ushort[] MultiplicativeLowGainFrame)
        {
            bool status = true;
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return false;
                }
                FliPro.FPRO_REFFRAMES sReferenceFrames = new FliPro.FPRO_REFFRAMES();
                int newWidth = MaxImageWidth;
                int newHeight = MaxImageHeight;
                // Every frame must hold MaxImageWidth x MaxImageHeight entries. For example, 2048
                // x 2048 gives 4,194,304 values.
                int arraySize = newWidth * newHeight;

                // Reloading from the flat files is only attempted when the camera was not
                // initialized from settings.
                if (!IsInitializedFromSettings)
                {
                    // A non-null pair with the wrong size is reloaded from the flat files. If both
                    // the additive and multiplicative pairs reload, status holds the result of the
                    // second call.
                    if ((AdditiveLowGainFrame != null && AdditiveLowGainFrame.Length != arraySize) || (AdditiveHighGainFrame != null && AdditiveHighGainFrame.Length != arraySize))
                        status = fliProCameraManager.PopulateFrameArrays(ref AdditiveHighGainFrame, ref AdditiveLowGainFrame, fliProCameraManager.HighFlatFile, fliProCameraManager.LowFlatFile);
                    if ((MultiplicativeLowGainFrame != null && MultiplicativeLowGainFrame.Length != arraySize) || (MultiplicativeHighGainFrame != null && MultiplicativeHighGainFrame.Length != arraySize))
                        status = fliProCameraManager.PopulateFrameArrays(ref MultiplicativeHighGainFrame, ref MultiplicativeLowGainFrame, fliProCameraManager.HighFlatFile, fliProCameraManager.LowFlatFile);
                }

                sReferenceFrames.uiWidth = (uint)newWidth;
                sReferenceFrames.uiHeight = (uint)newHeight;


                // A missing additive frame becomes all zeros.
                if (AdditiveLowGainFrame == null)
                {
                    AdditiveLowGainFrame = new ushort[arraySize];
                    Array.Clear(AdditiveLowGainFrame, 0, arraySize);
                }
                if (AdditiveHighGainFrame == null)
                {
                    AdditiveHighGainFrame = new ushort[arraySize];
                    Array.Clear(AdditiveHighGainFrame, 0, arraySize);
                }
                // A missing multiplicative low frame is filled with 1024 x GainRatio, truncated to
                // ushort. For example, GainRatio 1.5 gives 1536.
                if (MultiplicativeLowGainFrame == null)
                {
                    //The Gain Ratio is described more in the Gain User Manual
                    //It is now implemented into code in several design areas as a way to normalize the Multiplicative gain
                    //If no frame is supplied, use the Gain Ratio in continuing the above process as a way to create a compensation grid
                    ushort defaultGainLowRatioValue = (ushort)(Math.Pow(2, 10) * fliProCameraManager.ActiveCamera.GainRatio);

                    MultiplicativeLowGainFrame = new ushort[arraySize];
                    for (int i = 0; i < MultiplicativeLowGainFrame.Length; i++)
                    {
                        MultiplicativeLowGainFrame[i] = defaultGainLowRatioValue;
                    }
                }

                // A missing multiplicative high frame is filled with 1024.
                if (MultiplicativeHighGainFrame == null)
                {
                    //If there is no supplied High Gain Frame, fill it with values of 2^10 to normalize it
                    ushort defaultMultHighValue = (ushort)Math.Pow(2, 10);

                    MultiplicativeHighGainFrame = new ushort[arraySize];
                    for (int i = 0; i < MultiplicativeHighGainFrame.Length; i++)
                    {
                        MultiplicativeHighGainFrame[i] = defaultMultHighValue;
                    }
                }

                // Pins from the previous call are released before new ones are made, so only one
                // set of four arrays stays pinned at a time.
                if(bufPtrAdditiveHigh != IntPtr.Zero)
                {
                    bufGcAdditiveHigh.Free();
                    bufPtrAdditiveHigh = IntPtr.Zero;
                }
                if (bufPtrAdditiveLow != IntPtr.Zero)
                {
                    bufGcAdditiveLow.Free();
                    bufPtrAdditiveLow = IntPtr.Zero;
                }
                if (bufPtrMultiplicativeHigh != IntPtr.Zero)
                {
                    bufGcMultiplicativeHigh.Free();
                    bufPtrMultiplicativeHigh = IntPtr.Zero;
                }
                if (bufPtrMultiplicativeLow != IntPtr.Zero)
                {
                    bufGcMultiplicativeLow.Free();
                    bufPtrMultiplicativeLow = IntPtr.Zero;
                }

                // The arrays stay pinned after this method returns, held in the bufGc fields until
                // the next call frees them.
                bufGcAdditiveHigh = GCHandle.Alloc(AdditiveHighGainFrame, GCHandleType.Pinned); // pinned so we can get a nice
                bufPtrAdditiveHigh = bufGcAdditiveHigh.AddrOfPinnedObject();        // pointer to the memory

                bufGcAdditiveLow = GCHandle.Alloc(AdditiveLowGainFrame, GCHandleType.Pinned); // pinned so we can get a nice
                bufPtrAdditiveLow = bufGcAdditiveLow.AddrOfPinnedObject();        // pointer to the memory

                bufGcMultiplicativeHigh = GCHandle.Alloc(MultiplicativeHighGainFrame, GCHandleType.Pinned); // pinned so we can get a nice
                bufPtrMultiplicativeHigh = bufGcMultiplicativeHigh.AddrOfPinnedObject();        // pointer to the memory

                bufGcMultiplicativeLow = GCHandle.Alloc(MultiplicativeLowGainFrame, GCHandleType.Pinned); // pinned so we can get a nice
                bufPtrMultiplicativeLow = bufGcMultiplicativeLow.AddrOfPinnedObject();        // pointer to the memory

                
                sReferenceFrames.pAdditiveHighGain = bufPtrAdditiveHigh;
                sReferenceFrames.pAdditiveLowGain = bufPtrAdditiveLow;
                sReferenceFrames.pMultiplicativeHighGain = bufPtrMultiplicativeHigh;
                sReferenceFrames.pMultiplicativeLowGain = bufPtrMultiplicativeLow;

                // The native return code is ignored, so the returned status reflects only the
                // flat-file reloads.
                NativeMethods.FPROAlgo_SetHardwareMergeReferenceFrames(Handle, sReferenceFrames);
            }
            return status;
        }

        #endregion

        #endregion

    }

}
