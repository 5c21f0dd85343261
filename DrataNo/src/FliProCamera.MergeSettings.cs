using System;
using System.Collections.Generic;
using System.Windows;

namespace DrataNo
{
    /// <summary>
    /// FliProCamera - Base class for FliMaxCamera and FliMineCamera
    /// Handles all logic and functionality common to all Pro cameras including:
    ///     1. The NVStorage MAGIC_NUMBER.
    ///     2. The NVStorage Version numbers.
    ///     3. ADU's per Electron.
    ///     4. Gain Ratio.
    ///     5. High/Low Gain Threshold.
    ///     6. Line Offset 1.
    ///     7. Line Offset 2.
    ///     8. Line Offset 3.
    ///     9. Temperature 1.
    ///     10. Temperature 2.
    ///     11. Temperature 3.
    ///     12. Number of Electrons per Count (High Gains).
    ///         For the FLI Pro cameras with more than one High Gain (FliMaxCamera),
    ///         a List will be used since there can be more than one High Gain, whereas,
    ///         there is only one Low Gain for any camera. A single variable can
    ///         represent the Number of Electrons per Count for the Low Gain.
    /// </summary>
    public partial class FliProCamera : FliPro
    {
        /// <summary>
        /// Description: Setup default values with NVStorage values - if PRO camera has been configured,
        /// or, setup values to default uninitialized values.
        /// </summary>
        public void ReadDefaultMergeSettings()
        {
            // The first read takes only the 32-byte header, because the full length is not known
            // until the length field in that header has been decoded.
            byte[] tmp2Bytes = new byte[2], tmp4Bytes = new byte[4];
            int ndx = 0;
            const int NV_LENGTH = 32;
            byte[] nvStorage = new byte[NV_LENGTH];

            // Avoid executing OnMergeValueChangeAction() from updating values overwritten below.
            RestoringMergeSettings = true;

            try
            {
                // The header is 4 magic bytes, a 2-byte total length and a 2-byte version,
                // followed by other header fields, 32 bytes in all.
                ReadNVStorage(0, nvStorage, NV_LENGTH);
                Array.Copy(nvStorage, ndx, tmp4Bytes, 0, 4);
                // Multi-byte fields are stored most significant byte first, so on a little-endian
                // host the bytes are reversed before BitConverter reads them.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(tmp4Bytes);
                MagicNumber = BitConverter.ToInt32(tmp4Bytes, 0);
                ndx += 4;

                // A wrong magic number means the storage was never written in this format, so the
                // defaults are used and nothing else is read.
                if (MagicNumber == MAGIC_NUMBER)
                {
                    Array.Copy(nvStorage, ndx, tmp2Bytes, 0, 2);
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(tmp2Bytes);
                    NVLength = BitConverter.ToInt16(tmp2Bytes, 0);

                    // A stored length of 32 or less means only a header and no records, so the
                    // defaults are applied the same way as for an unconfigured camera.
                    if (NVLength <= NV_LENGTH)
                    {
                        // Default Values: PRO Camera NOT configured (never stored NVStorage)
                        // 1. AduPerElectron
                        ADUsPerElectron = 0;
                        GainRatio = 0; // Factory Default  = 0
                        Temperature1 = -10;
                        Temperature2 = 5;
                        Temperature3 = 20;
                        LineOffset1 = 0;
                        LineOffset2 = 0;
                        LineOffset3 = 0;
                        // 8. Active Electrons per Count - Low
                        ActiveElectronsPerCountLow = 0;
                        // 9. Active Electrons per Count - High
                        ActiveElectronsPerCountHigh = 0;

                        // Reset List used for Get/Update/New
                        MergeLineOffsetList = new List<MergeLineOffsetClass>();

                        // Reset List used for Default (Factory) values
                        FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();

                        // Reset the list used for Default (Factory) ElectronsPerCount values
                        FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();

                        // Reset the list used for Default (Factory) ElectronsPerCount values
                        FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();

                        // Merge Settings are no longer being restored - this will release blocking OnMergeValueChange()
                        RestoringMergeSettings = false;

                        // RestoringMergeSettings was cleared just above, because this early return
                        // skips the reset at the end of the method.
                        return;
                    }
                }
                else
                {
                    // Default Values: PRO Camera NOT configured (never stored NVStorage)
                    ADUsPerElectron = 0;
                    GainRatio = 0; // Factory Default 0
                    Temperature1 = -10;
                    Temperature2 = 5;
                    Temperature3 = 20;
                    LineOffset1 = 0;
                    LineOffset2 = 0;
                    LineOffset3 = 0;
                    // 8. Active Electrons per Count - Low
                    ActiveElectronsPerCountLow = 0;
                    // 9. Active Electrons per Count - High
                    ActiveElectronsPerCountHigh = 0;

                    // Reset List used for Get/Update/New
                    MergeLineOffsetList = new List<MergeLineOffsetClass>();

                    // Reset List used for Default (Factory) values
                    FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();

                    // Reset the list used for Default (Factory) ElectronsPerCount values
                    FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();

                    // Reset the list used for Default (Factory) ElectronsPerCount values
                    FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();

                    // Merge Settings are no longer being restored - this will release blocking OnMergeValueChange()
                    RestoringMergeSettings = false;

                    return;
                }
                // The second read fetches exactly the number of bytes the header declared, so
                // every record is included in the parse.
                nvStorage = new byte[NVLength];
                ReadNVStorage(0, nvStorage, (uint)NVLength);

                // ParseNVStorage fills the NV fields and lists, and for versions 1 to 3 it also
                // writes the data back to the camera in the version 4 layout.
                ParseNVStorage(nvStorage);

                // These values are taken from the user fields, not the factory fields, so a reload
                // shows what was last stored.
                ADUsPerElectron = NVADUsPerElectron;
                GainRatio = NVGainRatio;

                // Offset to first LineOffsetData record
                if (MergeLineOffsetList != null && MergeLineOffsetList.Count > 0)
                {
                    HighGainIndex = MergeLineOffsetList[0].HighGainIndex;
                    LowGainIndex = MergeLineOffsetList[0].LowGainIndex;

                    Temperature1 = MergeLineOffsetList[0].Temperature1;
                    Temperature2 = MergeLineOffsetList[0].Temperature2;
                    Temperature3 = MergeLineOffsetList[0].Temperature3;
                    LineOffset1 = MergeLineOffsetList[0].LineOffset1;
                    LineOffset2 = MergeLineOffsetList[0].LineOffset2;
                    LineOffset3 = MergeLineOffsetList[0].LineOffset3;
                    GainRatio = MergeLineOffsetList[0].GainRatio;
                }
                // Offset to first FactoryElectronsPerCountData record
                if (FactoryElectronsPerCountLowGainList != null && FactoryElectronsPerCountLowGainList.Count > 0)
                {
                    ActiveElectronsPerCountLow = FactoryElectronsPerCountLowGainList[0].ElectronsPerCount;
                }
                if (FactoryElectronsPerCountHighGainList != null && FactoryElectronsPerCountHighGainList.Count > 0)
                {
                    ActiveElectronsPerCountHigh = FactoryElectronsPerCountHighGainList[0].ElectronsPerCount;
                }
            }
            catch
            {
                // Any failure while reading or parsing falls back to the defaults in memory only;
                // the stored calibration is left as it is, so a later read can still find it.
                ADUsPerElectron = 0;
                GainRatio = 0;
                Temperature1 = -10;
                Temperature2 = 5;
                Temperature3 = 20;
                LineOffset1 = 0;
                LineOffset2 = 0;
                LineOffset3 = 0;
                ActiveElectronsPerCountLow = 0;
                ActiveElectronsPerCountHigh = 0;

                // Reset List used for Get/Update/New
                MergeLineOffsetList = new List<MergeLineOffsetClass>();

                // Reset List used for Default (Factory) values
                FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();

                // Reset the list used for Default (Factory) ElectronsPerCount values
                FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();

                // Reset the list used for Default (Factory) ElectronsPerCount values
                FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();
            }

            // Merge Settings are no longer being restored - this will release blocking OnMergeValueChange()
            RestoringMergeSettings = false;
        }

        /// <summary>
        /// Description: This will populate all the Camera/Gain text boxes with the factory
        /// defaults stored in the NVStorage of the camera. If there are no defaults, then
        /// all values will be cleared to zero (0).
        /// </summary>
        public void RestoreMergeSettingsFromFactoryDefaults()
        {
            // This follows the same two-step header-then-body read as ReadDefaultMergeSettings,
            // but it loads the factory fields instead of the user fields.
            byte[] tmp2Bytes = new byte[2], tmp4Bytes = new byte[4];
            int ndx = 0;
            const int NV_LENGTH = 32;
            byte[] nvStorage = new byte[NV_LENGTH];

            // Avoid calling OnMergeValueChange() from overwriting the values being setup here.
            RestoringMergeSettings = true;

            try
            {
                ReadNVStorage(0, nvStorage, NV_LENGTH);
                Array.Copy(nvStorage, ndx, tmp4Bytes, 0, 4);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(tmp4Bytes);
                MagicNumber = BitConverter.ToInt32(tmp4Bytes, 0);
                ndx += 4;

                if (MagicNumber == MAGIC_NUMBER)
                {
                    Array.Copy(nvStorage, ndx, tmp2Bytes, 0, 2);
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(tmp2Bytes);
                    NVLength = BitConverter.ToInt16(tmp2Bytes, 0);

                    // Here only a length strictly below 32 is treated as unconfigured, so a length
                    // of exactly 32 goes on to the full read and parse.
                    if (NVLength < NV_LENGTH)
                    {
                        // Default Values: PRO Camera NOT configured (never stored NVStorage)
                        // 1. AduPerElectron
                        ADUsPerElectron = 0;
                        GainRatio = 0; // Factory Default  = 0
                        Temperature1 = -10;
                        Temperature2 = 5;
                        Temperature3 = 20;
                        LineOffset1 = 0;
                        LineOffset2 = 0;
                        LineOffset3 = 0;
                        // 8. Active Electrons per Count - Low
                        ActiveElectronsPerCountLow = 0;
                        // 9. Active Electrons per Count - High
                        ActiveElectronsPerCountHigh = 0;

                        // Reset List used for Get/Update/New
                        MergeLineOffsetList = new List<MergeLineOffsetClass>();

                        // Reset List used for Default (Factory) values
                        FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();

                        // Reset the list used for Default (Factory) ElectronsPerCount values
                        FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();

                        // Reset the list used for Default (Factory) ElectronsPerCount values
                        FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();

                        // Merge Settings are no longer being restored - this will release blocking OnMergeValueChange()
                        RestoringMergeSettings = false;

                        return;
                    }
                }
                else
                {
                    // Reset List used for Get/Update/New
                    MergeLineOffsetList = new List<MergeLineOffsetClass>();

                    // Reset List used for Default (Factory) values
                    FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();

                    // Reset the list used for Default (Factory) ElectronsPerCount values
                    FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();

                    // Reset the list used for Default (Factory) ElectronsPerCount values
                    FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();

                    // Merge Settings are no longer being restored - this will release blocking OnMergeValueChange()
                    RestoringMergeSettings = false;

                    return;
                }
                nvStorage = new byte[NVLength];
                ReadNVStorage(0, nvStorage, (uint)NVLength);

                ParseNVStorage(nvStorage);

                // The factory values are shown in the controls, while the user values stored in
                // NVStorage are left as they are.
                ADUsPerElectron = NVFactoryADUsPerElectron;
                GainRatio = NVFactoryGainRatio;

                // A saved subframe is part of the stored data, so it is reapplied together with
                // the factory merge values.
                if (NVSubframeSaved)
                {
                    GetCustomROI();
                }

                // Offset to first FactoryLineOffsetData record
                if (FactoryMergeLineOffsetList != null && FactoryMergeLineOffsetList.Count > 0)
                {
                    // Unlike the user reload, this also restores the threshold and both black
                    // levels from the first factory record.
                    HighLowThreshold = FactoryMergeLineOffsetList[0].HighLowThreshold;
                    BlackLevelHigh = FactoryMergeLineOffsetList[0].BlackLevelHigh;
                    BlackLevelLow = FactoryMergeLineOffsetList[0].BlackLevelLow;
                    HighGainIndex = FactoryMergeLineOffsetList[0].HighGainIndex;
                    LowGainIndex = FactoryMergeLineOffsetList[0].LowGainIndex;

                    Temperature1 = FactoryMergeLineOffsetList[0].Temperature1;
                    Temperature2 = FactoryMergeLineOffsetList[0].Temperature2;
                    Temperature3 = FactoryMergeLineOffsetList[0].Temperature3;
                    LineOffset1 = FactoryMergeLineOffsetList[0].LineOffset1;
                    LineOffset2 = FactoryMergeLineOffsetList[0].LineOffset2;
                    LineOffset3 = FactoryMergeLineOffsetList[0].LineOffset3;
                    GainRatio = FactoryMergeLineOffsetList[0].GainRatio;

                }
                // Offset to first FactoryElectronsPerCountData record
                if (FactoryElectronsPerCountLowGainList != null && FactoryElectronsPerCountLowGainList.Count > 0)
                {
                    ActiveElectronsPerCountLow = FactoryElectronsPerCountLowGainList[0].ElectronsPerCount;
                }
                if (FactoryElectronsPerCountHighGainList != null && FactoryElectronsPerCountHighGainList.Count > 0)
                {
                    ActiveElectronsPerCountHigh = FactoryElectronsPerCountHighGainList[0].ElectronsPerCount;
                }
                // Listeners are told about the change once, after every value has been set, while
                // RestoringMergeSettings still blocks per-field updates.
                OnMergeValuesChangeAction(new EventArgs());
            }
            catch
            {
                // A failed restore shows the unconfigured defaults but leaves the stored
                // calibration on the camera as it is.
                ADUsPerElectron = 0;
                GainRatio = 0;
                Temperature1 = -10;
                Temperature2 = 5;
                Temperature3 = 20;
                LineOffset1 = 0;
                LineOffset2 = 0;
                LineOffset3 = 0;
                ActiveElectronsPerCountLow = 0;
                ActiveElectronsPerCountHigh = 0;

                // Reset List used for Get/Update/New
                MergeLineOffsetList = new List<MergeLineOffsetClass>();

                // Reset List used for Default (Factory) values
                FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();

                // Reset the list used for Default (Factory) ElectronsPerCount values
                FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();

                // Reset the list used for Default (Factory) ElectronsPerCount values
                FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();
            }

            // Merge Settings are no longer being restored - this will release blocking OnMergeValueChange()
            RestoringMergeSettings = false;
        }

        /// <summary>
        /// The file is applied only when each array length equals its declared count, so the counts
        /// written into the header always describe the records that follow them.
        /// </summary>
        public bool SaveMergeSettingsFromFile(MergeSettingsClass mergeSettingsClass)
        {
            bool success = (mergeSettingsClass.MergeLineOffsetList.Length == mergeSettingsClass.NVNumberOfMergeLineOffsets) &&
                (mergeSettingsClass.FactoryMergeLineOffsetList.Length == mergeSettingsClass.NVNumberOfFactoryMergeLineOffsets) &&
                (mergeSettingsClass.FactoryElectronsPerCountHighGainList.Length == mergeSettingsClass.NVNumberOfElectronsPerCountHighGains) &&
                (mergeSettingsClass.FactoryElectronsPerCountLowGainList.Length == mergeSettingsClass.NVNumberOfElectronsPerCountLowGains);
            if (success)
            {
                MagicNumber = mergeSettingsClass.MagicNumber;
                // The NVLength and NVVersion taken from the file are kept in the fields, but
                // GetByteArray recomputes the length and always writes version 4.
                NVLength = mergeSettingsClass.NVLength;
                NVVersion = mergeSettingsClass.NVVersion;
                NVADUsPerElectron = mergeSettingsClass.NVADUsPerElectron;
                NVFactoryADUsPerElectron = mergeSettingsClass.NVFactoryADUsPerElectron;
                NVGainRatio = mergeSettingsClass.NVGainRatio;
                NVFactoryGainRatio = mergeSettingsClass.NVFactoryGainRatio;
                NVNumberOfElectronsPerCountHighGains = mergeSettingsClass.NVNumberOfElectronsPerCountHighGains;
                NVNumberOfElectronsPerCountLowGains = mergeSettingsClass.NVNumberOfElectronsPerCountLowGains;
                NVNumberOfMergeLineOffsets = mergeSettingsClass.NVNumberOfMergeLineOffsets;
                NVNumberOfFactoryMergeLineOffsets = mergeSettingsClass.NVNumberOfFactoryMergeLineOffsets;
                // Each record is built anew from the file values instead of reusing the file
                // objects, so the camera lists hold their own instances.
                MergeLineOffsetList = new List<MergeLineOffsetClass>();

                for (int i = 0; i < mergeSettingsClass.MergeLineOffsetList.Length; i++)
                {
                    MergeLineOffsetClass mergeLineOffsetClass = new MergeLineOffsetClass(
                        mergeSettingsClass.MergeLineOffsetList[i].HighLowThreshold,
                        mergeSettingsClass.MergeLineOffsetList[i].BlackLevelHigh,
                        mergeSettingsClass.MergeLineOffsetList[i].BlackLevelLow,
                        mergeSettingsClass.MergeLineOffsetList[i].HighGainIndex,
                        mergeSettingsClass.MergeLineOffsetList[i].LowGainIndex,
                        mergeSettingsClass.MergeLineOffsetList[i].GainRatio,
                        mergeSettingsClass.MergeLineOffsetList[i].Temperature1,
                        mergeSettingsClass.MergeLineOffsetList[i].LineOffset1,
                        mergeSettingsClass.MergeLineOffsetList[i].Temperature2,
                        mergeSettingsClass.MergeLineOffsetList[i].LineOffset2,
                        mergeSettingsClass.MergeLineOffsetList[i].Temperature3,
                        mergeSettingsClass.MergeLineOffsetList[i].LineOffset3
                        );
                    MergeLineOffsetList.Add(mergeLineOffsetClass);
                }

                FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();

                for (int i = 0; i < mergeSettingsClass.FactoryMergeLineOffsetList.Length; i++)
                {
                    MergeLineOffsetClass mergeLineOffsetClass = new MergeLineOffsetClass(
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].HighLowThreshold,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].BlackLevelHigh,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].BlackLevelLow,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].HighGainIndex,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].LowGainIndex,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].GainRatio,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].Temperature1,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].LineOffset1,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].Temperature2,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].LineOffset2,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].Temperature3,
                        mergeSettingsClass.FactoryMergeLineOffsetList[i].LineOffset3
                        );
                    FactoryMergeLineOffsetList.Add(mergeLineOffsetClass);
                }

                FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();
                // Looping up to the NV count is the same as looping up to the array length,
                // because the check above made the two equal.
                for (int i = 0; i < NVNumberOfElectronsPerCountHighGains; i++)
                {
                    ElectronsPerCountClass electronsPerCountClass = new ElectronsPerCountClass(
                        mergeSettingsClass.FactoryElectronsPerCountHighGainList[i].Index,
                        mergeSettingsClass.FactoryElectronsPerCountHighGainList[i].ElectronsPerCount
                        );
                    FactoryElectronsPerCountHighGainList.Add(electronsPerCountClass);
                }

                FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();
                for (int i = 0; i < mergeSettingsClass.FactoryElectronsPerCountLowGainList.Length; i++)
                {
                    ElectronsPerCountClass electronsPerCountClass = new ElectronsPerCountClass(
                        mergeSettingsClass.FactoryElectronsPerCountLowGainList[i].Index,
                        mergeSettingsClass.FactoryElectronsPerCountLowGainList[i].ElectronsPerCount
                        );
                    FactoryElectronsPerCountLowGainList.Add(electronsPerCountClass);
                }
                // The merged data is written only after every list has been rebuilt, so a
                // mismatched file leaves both the camera storage and the fields unchanged.
                byte[] data = GetByteArray();

                WriteNVStorage(0, data, (uint)data.Length);
            }
            return success;
        }

        /// <summary>
        ///  Description: Stores the current user merge data settings (including ADUsPerElectron) to
        ///  the NVStorage of the camera as the new factory defaults.
        /// </summary>
        public void SaveMergeSettingsAsFactorDefaults()
        {
            // The current value becomes both the user value and the factory value, so a later
            // factory restore returns exactly these settings.
            NVADUsPerElectron = ADUsPerElectron;
            NVFactoryADUsPerElectron = ADUsPerElectron;

            // The gain ratio is rounded to 4 decimal places before it is stored, for example
            // 1.23456 becomes 1.2346, so the saved value and the value on screen stay the same.
            GainRatio = Math.Round(GainRatio, 4);
            NVGainRatio = GainRatio;
            NVFactoryGainRatio = GainRatio;

            // Both the user list and the factory list receive the entry for the current High/Low
            // gain pair, and each count is refreshed right after its list so the header matches
            // the records.
            UpdateMergeLineOffsetList(MergeLineOffsetList, HighLowThreshold, BlackLevelHigh, BlackLevelLow,
                HighGainIndex, LowGainIndex, GainRatio, Temperature1, LineOffset1,
                Temperature2, LineOffset2, Temperature3, LineOffset3);
            NVNumberOfMergeLineOffsets = MergeLineOffsetList.Count;

            UpdateMergeLineOffsetList(FactoryMergeLineOffsetList, HighLowThreshold, BlackLevelHigh, BlackLevelLow,
                HighGainIndex, LowGainIndex, GainRatio, Temperature1, LineOffset1,
                Temperature2, LineOffset2, Temperature3, LineOffset3);
            NVNumberOfFactoryMergeLineOffsets = FactoryMergeLineOffsetList.Count;

            // Electrons-per-count values are stored per gain index, so the high gain and the low
            // gain each update their own factory list.
            UpdateElectronsPerCountList(FactoryElectronsPerCountHighGainList, HighGainIndex, ActiveElectronsPerCountHigh);
            NVNumberOfElectronsPerCountHighGains = FactoryElectronsPerCountHighGainList.Count;

            UpdateElectronsPerCountList(FactoryElectronsPerCountLowGainList, LowGainIndex, ActiveElectronsPerCountLow);
            NVNumberOfElectronsPerCountLowGains = FactoryElectronsPerCountLowGainList.Count;


            byte[] entireBuffer = GetByteArray();

            WriteNVStorage(0, entireBuffer, (uint)entireBuffer.Length);
        }

        /// <summary>
        /// Only the subframe fields change here, but the whole buffer is rewritten, so all merge
        /// data currently held in memory is stored with it.
        /// </summary>
        public void SaveSubframeToCamera(int xOffset, int yOffset, int width, int height)
        {
            NVSubframeSaved = true;
            NVSubframeXOffset = xOffset;
            NVSubframeYOffset = yOffset;
            NVSubframeWidth = width;
            NVSubframeHeight = height;

            byte[] entireBuffer = GetByteArray();

            WriteNVStorage(0, entireBuffer, (uint)entireBuffer.Length);
        }

        /// <summary>
        /// Store all the current NV Data to the camera for the current High and Low
        /// gains in use. This data is put into the NVStorage and then we write this
        /// data so that is stays with the camera.
        /// </summary>
        public void StoreNVDataToCamera()
        {
            // Length in bytes of all NV storage currently saved for all gains + current mergeControl values
            int nvLength = 32 + (FactoryElectronsPerCountHighGainList.Count * 6)
                + (FactoryElectronsPerCountLowGainList.Count * 6) 
                + (MergeLineOffsetList.Count * 26) + (FactoryMergeLineOffsetList.Count * 26);

            // This holds -1 when no record exists for the current High/Low gain pair, which means
            // a new 26-byte record would have to be added.
            int mergeLineOffsetExists = -1;

            // See if the list already has an entry
            for (int i = 0; i < MergeLineOffsetList.Count; ++i)
            {
                // Records are matched on both gain indices, so each High/Low pair has at most one
                // user entry.
                if (MergeLineOffsetList[i].HighGainIndex == HighGainIndex && MergeLineOffsetList[i].LowGainIndex == LowGainIndex)
                {
                    mergeLineOffsetExists = i;
                    break;
                }
            }
            // See if we need to (and can) add additional items to the MergeLineOffsetList
            if (mergeLineOffsetExists < 0 && ((nvLength + 26) >= 1024))
            {
                // An existing entry is overwritten in place and needs no extra room, so only a new
                // entry can be refused for lack of space.
                MessageBox.Show("There is not enough room to store this entry.\nPlease Clear All saved values or\nDelete the saved settings for a different High/Low Gain pair.");
                return;
            }

            // Setup values into variables to store later
            NVADUsPerElectron = ADUsPerElectron;

            // The gain ratio is rounded to 4 decimal places so the stored value and the shown
            // value stay the same.
            GainRatio = Math.Round(GainRatio, 4);
            NVGainRatio = GainRatio;

            // Only the user list and user values are updated here, and the factory records are
            // written back unchanged from memory.
            UpdateMergeLineOffsetList(MergeLineOffsetList, HighLowThreshold, BlackLevelHigh, BlackLevelLow,
                HighGainIndex, LowGainIndex, GainRatio, Temperature1, LineOffset1,
                Temperature2, LineOffset2, Temperature3, LineOffset3);
            NVNumberOfMergeLineOffsets = MergeLineOffsetList.Count;

            // Remember to setup the FactoryMergeLineOffsetList values or they will be cleared when we write out the data
            byte[] entireBuffer = GetByteArray();

            // Write out buffer to the camera's NVStorage
            WriteNVStorage(0, entireBuffer, (uint)entireBuffer.Length);
        }

        /// <summary>
        /// All 32 header bytes, including the magic number, are overwritten with one repeated byte
        /// value, so the next read takes the unconfigured path.
        /// </summary>
        public void EraseNVStorage()
        {
            const int NV_LENGTH = 32;

            byte[] nvStorage = new byte[NV_LENGTH];

            // 8 Bit Unsigned value setting for register
            for (int i = 0; i < nvStorage.Length; i++)
                nvStorage[i] = MAX_LEGACY_SENSOR_BINNING_AVAILABLE;

            // Only the line offset lists are cleared here, and the electrons-per-count lists stay
            // in memory.
            MergeLineOffsetList.Clear();
            FactoryMergeLineOffsetList.Clear();

            WriteNVStorage(0, nvStorage, (uint)nvStorage.Length);
        }

        /// <summary>
        /// Description: This puts all the essential data onto a byte array and returns
        /// the Array to the caller for writing to the camera.
        /// Format: Camera->Byte Array->NVStorage->(back on)Camera
        /// </summary>
        /// <returns>Type: Returns the byte array to be stored.</returns>
        public byte[] GetByteArray()
        {
            int tmpNdx = 0;

            // Worked size: a 32-byte header (4+2+2+4×4+4×2), 6 bytes for each electrons-per-count
            // record (2+4), 26 bytes for each line offset record (5×2+4+6×2), and 9 bytes for the
            // subframe (1+4×2). For example, one high, one low, one user and one factory record
            // give 32+6+6+26+26+9 = 105 bytes.
            int length = 32 + (FactoryElectronsPerCountHighGainList.Count * 6) + (FactoryElectronsPerCountLowGainList.Count * 6) + (MergeLineOffsetList.Count * 26) + (FactoryMergeLineOffsetList.Count * 26) + (5 + 4);

            byte[] readData = new byte[length];

            StoreValue(MAGIC_NUMBER, readData, ref tmpNdx, 4);
            // The length written here is the whole buffer, including the trailing subframe bytes,
            // and the read path uses it to size the second read.
            StoreValue(length, readData, ref tmpNdx, 2);
            // The version is always written as 4, so any older layout that has been parsed is
            // saved back in the current layout.
            StoreValue((short)4, readData, ref tmpNdx, 2);

            // The fractional values are stored as scaled integers in 4 bytes, and the read path
            // has to divide by the same GAIN_SCALE_FACTOR.
            StoreValue((NVADUsPerElectron * GAIN_SCALE_FACTOR), readData, ref tmpNdx, 4);
            StoreValue((NVFactoryADUsPerElectron * GAIN_SCALE_FACTOR), readData, ref tmpNdx, 4);
            StoreValue((NVGainRatio * GAIN_SCALE_FACTOR), readData, ref tmpNdx, 4);
            StoreValue((NVFactoryGainRatio * GAIN_SCALE_FACTOR), readData, ref tmpNdx, 4);

            // The counts must be written in this order, high, low, user, factory, because the
            // records that follow use the same order.
            StoreValue(NVNumberOfElectronsPerCountHighGains, readData, ref tmpNdx, 2);
            StoreValue(NVNumberOfElectronsPerCountLowGains, readData, ref tmpNdx, 2);
            StoreValue(NVNumberOfMergeLineOffsets, readData, ref tmpNdx, 2);
            StoreValue(NVNumberOfFactoryMergeLineOffsets, readData, ref tmpNdx, 2);

            for (int i = 0; i < FactoryElectronsPerCountHighGainList.Count; ++i)
            {
                StoreValue(FactoryElectronsPerCountHighGainList[i].Index, readData, ref tmpNdx, 2);
                // Electrons per count is stored multiplied by 10000, for example 0.5 is written as
                // 5000.
                StoreValue((FactoryElectronsPerCountHighGainList[i].ElectronsPerCount * 10000), readData, ref tmpNdx, 4);
            }
            for (int i = 0; i < FactoryElectronsPerCountLowGainList.Count; ++i)
            {
                StoreValue(FactoryElectronsPerCountLowGainList[i].Index, readData, ref tmpNdx, 2);
                StoreValue((FactoryElectronsPerCountLowGainList[i].ElectronsPerCount * 10000), readData, ref tmpNdx, 4);
            }
            for (int i = 0; i < MergeLineOffsetList.Count; ++i)
            {
                StoreValue(MergeLineOffsetList[i].HighLowThreshold, readData, ref tmpNdx, 2);
                // The black levels are written through the unsigned helper, while the other 2-byte
                // fields use StoreValue.
                StoreValueUInt(MergeLineOffsetList[i].BlackLevelHigh, readData, ref tmpNdx, 2);
                StoreValueUInt(MergeLineOffsetList[i].BlackLevelLow, readData, ref tmpNdx, 2);
                StoreValue(MergeLineOffsetList[i].HighGainIndex, readData, ref tmpNdx, 2);
                StoreValue(MergeLineOffsetList[i].LowGainIndex, readData, ref tmpNdx, 2);

                StoreValue((MergeLineOffsetList[i].GainRatio * GAIN_SCALE_FACTOR), readData, ref tmpNdx, 4);

                // Temperatures are stored in hundredths in 2 bytes, for example -10 is written as
                // -1000.
                StoreValue((MergeLineOffsetList[i].Temperature1 * 100), readData, ref tmpNdx, 2);
                StoreValue(MergeLineOffsetList[i].LineOffset1, readData, ref tmpNdx, 2);

                StoreValue((MergeLineOffsetList[i].Temperature2 * 100), readData, ref tmpNdx, 2);
                StoreValue(MergeLineOffsetList[i].LineOffset2, readData, ref tmpNdx, 2);

                StoreValue((MergeLineOffsetList[i].Temperature3 * 100), readData, ref tmpNdx, 2);
                StoreValue(MergeLineOffsetList[i].LineOffset3, readData, ref tmpNdx, 2);
            }
            for (int i = 0; i < FactoryMergeLineOffsetList.Count; ++i)
            {
                StoreValue(FactoryMergeLineOffsetList[i].HighLowThreshold, readData, ref tmpNdx, 2);
                StoreValueUInt(FactoryMergeLineOffsetList[i].BlackLevelHigh, readData, ref tmpNdx, 2);
                StoreValueUInt(FactoryMergeLineOffsetList[i].BlackLevelLow, readData, ref tmpNdx, 2);
                StoreValue(FactoryMergeLineOffsetList[i].HighGainIndex, readData, ref tmpNdx, 2);
                StoreValue(FactoryMergeLineOffsetList[i].LowGainIndex, readData, ref tmpNdx, 2);

                StoreValue((FactoryMergeLineOffsetList[i].GainRatio * GAIN_SCALE_FACTOR), readData, ref tmpNdx, 4);

                StoreValue((FactoryMergeLineOffsetList[i].Temperature1 * 100), readData, ref tmpNdx, 2);
                StoreValue(FactoryMergeLineOffsetList[i].LineOffset1, readData, ref tmpNdx, 2);

                StoreValue((FactoryMergeLineOffsetList[i].Temperature2 * 100), readData, ref tmpNdx, 2);
                StoreValue(FactoryMergeLineOffsetList[i].LineOffset2, readData, ref tmpNdx, 2);

                StoreValue((FactoryMergeLineOffsetList[i].Temperature3 * 100), readData, ref tmpNdx, 2);
                StoreValue(FactoryMergeLineOffsetList[i].LineOffset3, readData, ref tmpNdx, 2);
            }
            // The subframe block comes last: a 1-byte flag followed by four 2-byte values, the 9
            // bytes counted as (5 + 4) in the length.
            StoreValue(NVSubframeSaved, readData, ref tmpNdx, 1);
            StoreValue(NVSubframeXOffset, readData, ref tmpNdx, 2);
            StoreValue(NVSubframeYOffset, readData, ref tmpNdx, 2);
            StoreValue(NVSubframeWidth, readData, ref tmpNdx, 2);
            StoreValue(NVSubframeHeight, readData, ref tmpNdx, 2);

            return readData;
        }

        /// <summary>
        /// Description: Read the NVStorage and setup appropriate class variables for re-reading NVStorage.
        /// </summary>
        private void ParseNVStorage(byte[] data)
        {
            byte[] tmp2Bytes = new byte[2], tmp4Bytes = new byte[4];
            int ndx = 0;

            Array.Copy(data, ndx, tmp4Bytes, 0, 4);

            if (BitConverter.IsLittleEndian)
                Array.Reverse(tmp4Bytes);

            MagicNumber = BitConverter.ToInt32(tmp4Bytes, 0);
            ndx += 4;

            Array.Copy(data, ndx, tmp2Bytes, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(tmp2Bytes);
            // Here the length is read as unsigned 16 bits, while the header check in the read
            // methods reads it as signed.
            NVLength = BitConverter.ToUInt16(tmp2Bytes, 0);
            ndx += 2;

            Array.Copy(data, ndx, tmp2Bytes, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(tmp2Bytes);
            NVVersion = BitConverter.ToUInt16(tmp2Bytes, 0);
            ndx += 2;

            // Versions 1 to 3 are parsed with their own layouts and then written back at once as
            // version 4, so the upgrade happens on the first read.
            if (NVVersion == 1)
            {
                ParseNVStorageVersion1(data, ndx);

                byte[] readData = GetByteArray();

                // Write new data set back to NV defaults (including loaded from current NV and WORD aligned)
                WriteNVStorage(0, readData, (uint)readData.Length);
            }
            else if (NVVersion == 2)
            {
                ParseNVStorageVersion2(data, ndx);

                byte[] readData = GetByteArray();

                // Write new data set back to NV defaults (including loaded from current NV and WORD aligned)
                WriteNVStorage(0, readData, (uint)readData.Length);
            }
            else if (NVVersion == 3)
            {
                ParseNVStorageVersion3(data, ndx);
                byte[] readData = GetByteArray();

                // Write new data set back to NV defaults (including loaded from current NV and WORD aligned)
                WriteNVStorage(0, readData, (uint)readData.Length);
            }
            else if (NVVersion == 4)
            {
                // Version 4 is already the current layout, so nothing is written back, and any
                // other version leaves the fields unparsed.
                ParseNVStorageVersion4(data, ndx);
            }
        }
    }
}
