/*
 * Keeps a camera's merge calibration in memory and writes it to non-volatile storage, builds gain
 * and line-offset grids from that calibration, starts and stops frame capture, and polls
 * temperatures on a timer. Merge entries live in MergeLineOffsetList and the factory lists, keyed
 * by a high/low gain index pair. The lookup methods copy a matching entry into the camera's active
 * gain, black-level, temperature and line-offset properties, while clear and delete rewrite the
 * whole NV image from offset 0. Capture state is shared through IsCapturing, which
 * SetIsCapturingLocked, the timer handler and ImageCaptureActive access under ImageCaptureLock.
 * The timer handler and OnConnectBase dereference fliProCameraManager, which
 * SetForcePropertyChange fills in.
 */
using System;
using System.Threading;
using System.Timers;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace DrataNo
{
    public partial class FliProCamera : FliPro
    {
        /// <summary>
        /// NV-prefixed values mirror the stored non-volatile merge image;
        /// GetCurrentMergeSettingsClass copies the length, version, ratio and count values into its
        /// snapshot.
        /// </summary>
        public int NVLength { get; set; }
        public int NVVersion { get; set; }
        /// <summary>
        /// NVADUsPerElectron is what GetMergeLineOffsetIndex puts in ADUsPerElectron;
        /// NVFactoryADUsPerElectron is what GetFactoryMergeLineOffsetIndex uses instead.
        /// </summary>
        public double NVADUsPerElectron { get; set; }
        public double NVFactoryADUsPerElectron { get; set; }
        public double NVGainRatio { get; set; }
        public double NVFactoryGainRatio { get; set; }
        public int NVNumberOfElectronsPerCountHighGains { get; set; }
        public int NVNumberOfElectronsPerCountLowGains { get; set; }
        /// <summary>
        /// Must stay equal to MergeLineOffsetList.Count: clear and delete reset it to the list
        /// length, and GetCurrentMergeSettingsClass copies exactly this many entries, so a larger
        /// value would index past the list's end.
        /// </summary>
        public int NVNumberOfMergeLineOffsets { get; set; }
        /// <summary>
        /// Likewise bounds how many FactoryMergeLineOffsetList entries the snapshot copies.
        /// </summary>
        public int NVNumberOfFactoryMergeLineOffsets { get; set; }
        /// <summary>
        /// The subframe values are not part of the snapshot built by GetCurrentMergeSettingsClass.
        /// </summary>
        public bool NVSubframeSaved { get; set; }
        public int NVSubframeXOffset { get; set; }
        public int NVSubframeYOffset { get; set; }
        public int NVSubframeWidth { get; set; }
        public int NVSubframeHeight { get; set; }
        /// <summary>
        /// User merge entries keyed by a HighGainIndex/LowGainIndex pair; every lookup takes the
        /// first entry matching a pair, so a later duplicate for the same pair is never read.
        /// </summary>
        public List<MergeLineOffsetClass> MergeLineOffsetList { get; set; }
        public List<MergeLineOffsetClass> FactoryMergeLineOffsetList { get; set; }
        /// <summary>
        /// Factory electrons-per-count tables keyed by gain index; both the user and factory merge
        /// lookups take their active electrons-per-count values from these lists.
        /// </summary>
        public List<ElectronsPerCountClass> FactoryElectronsPerCountHighGainList { get; set; }
        public List<ElectronsPerCountClass> FactoryElectronsPerCountLowGainList { get; set; }


        /// <summary>
        /// Empties the user merge entries and writes the resulting image back from offset 0; the
        /// factory lists are left untouched.
        /// </summary>
        public void ClearAllMergeSettings()
        {
            MergeLineOffsetList.Clear(); // Reset list count to zero
            // The count is brought in step with the now empty list before the image is built.
            NVNumberOfMergeLineOffsets = 0;
            // In this class WriteNVStorage is an empty virtual, so the write reaches the device
            // only when a subclass overrides it.
            byte[] newBytes = GetByteArray();
            WriteNVStorage(0, newBytes, (uint)newBytes.Length);
        }

        /// <summary>
        /// Position of the factory high-gain entry whose Index equals the argument, or -1 from
        /// List.FindIndex when none does; this is a list position, not the gain index itself.
        /// </summary>
        public int GetFactoryElectronsPerCountHighIndex(int highGainIndex)
        {
            return FactoryElectronsPerCountHighGainList.FindIndex(p => p.Index == highGainIndex);
        }

        /// <summary>
        /// Low-gain counterpart of GetFactoryElectronsPerCountHighIndex, returning -1 when no entry
        /// matches.
        /// </summary>
        public int GetFactoryElectronsPerCountLowIndex(int lowGainIndex)
        {
            return FactoryElectronsPerCountLowGainList.FindIndex(p => p.Index == lowGainIndex);
        }

        /// <summary>
        /// Finds the first user merge entry for the gain pair and, as a side effect, makes it the
        /// active calibration; returns its list position, or -1, in which case every active
        /// property is left unchanged.
        /// </summary>
        public int GetMergeLineOffsetIndex(int highGainIndex, int lowGainIndex)
        {
            int foundIndex = MergeLineOffsetList.FindIndex(p => p.HighGainIndex == highGainIndex && p.LowGainIndex == lowGainIndex);
            if (foundIndex >= 0)
            {
                // The conversion factor comes from the user NV value, not from the entry.
                ADUsPerElectron = NVADUsPerElectron;
                GainRatio = MergeLineOffsetList[foundIndex].GainRatio;
                HighLowThreshold = MergeLineOffsetList[foundIndex].HighLowThreshold;
                BlackLevelHigh = MergeLineOffsetList[foundIndex].BlackLevelHigh;
                BlackLevelLow = MergeLineOffsetList[foundIndex].BlackLevelLow;
                Temperature1 = MergeLineOffsetList[foundIndex].Temperature1;
                Temperature2 = MergeLineOffsetList[foundIndex].Temperature2;
                Temperature3 = MergeLineOffsetList[foundIndex].Temperature3;
                LineOffset1 = MergeLineOffsetList[foundIndex].LineOffset1;
                LineOffset2 = MergeLineOffsetList[foundIndex].LineOffset2;
                LineOffset3 = MergeLineOffsetList[foundIndex].LineOffset3;

                // Electrons-per-count always come from the factory tables, even for a user entry;
                // when a gain index has no factory entry the previous active value is kept, so the
                // active pair can mix values from different selections.
                int factoryElectronsPerCountHighIndex = GetFactoryElectronsPerCountHighIndex(highGainIndex);
                if (factoryElectronsPerCountHighIndex >= 0)
                {
                    ActiveElectronsPerCountHigh = FactoryElectronsPerCountHighGainList[factoryElectronsPerCountHighIndex].ElectronsPerCount;
                }
                int factoryElectronsPerCountLowIndex = GetFactoryElectronsPerCountLowIndex(lowGainIndex);
                if (factoryElectronsPerCountLowIndex >= 0)
                {
                    ActiveElectronsPerCountLow = FactoryElectronsPerCountLowGainList[factoryElectronsPerCountLowIndex].ElectronsPerCount;
                }

            }
            return foundIndex;
        }

        /// <summary>
        /// Same as GetMergeLineOffsetIndex but searches the factory merge list and sets
        /// ADUsPerElectron from NVFactoryADUsPerElectron.
        /// </summary>
        public int GetFactoryMergeLineOffsetIndex(int highGainIndex, int lowGainIndex)
        {
            int foundIndex = FactoryMergeLineOffsetList.FindIndex(p => p.HighGainIndex == highGainIndex && p.LowGainIndex == lowGainIndex);
            if (foundIndex >= 0)
            {
                ADUsPerElectron = NVFactoryADUsPerElectron;
                GainRatio = FactoryMergeLineOffsetList[foundIndex].GainRatio;
                HighLowThreshold = FactoryMergeLineOffsetList[foundIndex].HighLowThreshold;
                BlackLevelHigh = FactoryMergeLineOffsetList[foundIndex].BlackLevelHigh;
                BlackLevelLow = FactoryMergeLineOffsetList[foundIndex].BlackLevelLow;
                Temperature1 = FactoryMergeLineOffsetList[foundIndex].Temperature1;
                Temperature2 = FactoryMergeLineOffsetList[foundIndex].Temperature2;
                Temperature3 = FactoryMergeLineOffsetList[foundIndex].Temperature3;
                LineOffset1 = FactoryMergeLineOffsetList[foundIndex].LineOffset1;
                LineOffset2 = FactoryMergeLineOffsetList[foundIndex].LineOffset2;
                LineOffset3 = FactoryMergeLineOffsetList[foundIndex].LineOffset3;

                int factoryElectronsPerCountHighIndex = GetFactoryElectronsPerCountHighIndex(highGainIndex);
                if (factoryElectronsPerCountHighIndex >= 0)
                {
                    ActiveElectronsPerCountHigh = FactoryElectronsPerCountHighGainList[factoryElectronsPerCountHighIndex].ElectronsPerCount;
                }
                int factoryElectronsPerCountLowIndex = GetFactoryElectronsPerCountLowIndex(lowGainIndex);
                if (factoryElectronsPerCountLowIndex >= 0)
                {
                    ActiveElectronsPerCountLow = FactoryElectronsPerCountLowGainList[factoryElectronsPerCountLowIndex].ElectronsPerCount;
                }
                
            }
            return foundIndex;
        }

        /// <summary>
        /// Deletes an entry associated with a specified high and low gain index
        /// </summary>
        /// <param name="highGainIndex">The high gain index</param>
        /// <param name="lowGainIndex">The low gain index</param>
        public void DeleteMergeSettings(int highGainIndex, int lowGainIndex)
        {
            // Only the first entry matching both indexes is removed; a duplicate for the same pair
            // stays and is what the next lookup finds.
            int foundIndex = -1;
            for (int i = 0; i < MergeLineOffsetList.Count; i++)
                if (MergeLineOffsetList[i].HighGainIndex == highGainIndex && MergeLineOffsetList[i].LowGainIndex == lowGainIndex)
                {
                    foundIndex = i;
                    break;
                }

            // When no entry matches, nothing is removed and no NV write happens.
            if (foundIndex >= 0)
            {
                MergeLineOffsetList.RemoveAt(foundIndex);
                // The count is resynced before the image is built; deleting one of 5 entries
                // leaves NVNumberOfMergeLineOffsets at 4.
                NVNumberOfMergeLineOffsets = MergeLineOffsetList.Count;
                byte[] newBytes = GetByteArray();
                WriteNVStorage(0, newBytes, (uint)newBytes.Length);
            }
        }

        /// <summary>
        /// Builds fresh low- and high-gain tables for gain indexes 0 to 63, reloads merge settings
        /// from factory defaults, then fills a 64 by 64 grid of gain ratios and
        /// temperature/line-offset pairs, plus a manufacturer's copy of it.
        /// </summary>
        public void UpdateDefaultGainTablesKepler4040()
        {
            // The working tables are replaced on each call, but the factory tables below are
            // appended to, so each call adds another 64 entries to each of them.
            DNETableLG = new ObservableCollection<SensorGain>();
            DNETableHG = new ObservableCollection<SensorGain>();
            for (int i = 0; i <= 63; i++)
            {
                // Each entry starts from index i and the current active electrons-per-count; its
                // Gain is overwritten below wherever the factory list has an entry for that index.
                DNETableLG.Add(new SensorGain(i, ActiveElectronsPerCountLow, i));
                DNETableHG.Add(new SensorGain(i, ActiveElectronsPerCountHigh, i));

                DNETableLGFactory.Add(new SensorGain(i, ActiveElectronsPerCountLow, i));
                DNETableHGFactory.Add(new SensorGain(i, ActiveElectronsPerCountHigh, i));
            }

            // Runs before the grid loop so the merge lookups below see the restored
            // MergeLineOffsetList.
            RestoreMergeSettingsFromFactoryDefaults();

            // Setup gain offset entries for supported gains
            // Start with the generic/default fastest line offsets and then walk the Merge list
            // and see if a more specific Merge entry is found.

            GainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
            // Both grids are indexed by the entries' Index values, which here equal positions 0 to
            // 63; an Index of 64 or more would throw IndexOutOfRangeException.
            ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
            // The outer loop walks low gains (rows), the inner loop high gains (columns).
            for (int lowGainIndex = 0; lowGainIndex < DNETableLG.Count; lowGainIndex++)
            {
                // Update the e/count values
                int lgIndex = GetFactoryElectronsPerCountLowIndex(DNETableLG[lowGainIndex].Index);
                // Without a factory entry, the seeded active value stays as this row's gain.
                if (lgIndex >= 0)
                    DNETableLG[lowGainIndex].Gain = FactoryElectronsPerCountLowGainList[lgIndex].ElectronsPerCount;

                for (int highGainIndex = 0; highGainIndex < DNETableHG.Count; highGainIndex++)
                {
                    // High-gain Gains are updated only during the first row; because the update
                    // comes before that cell's ratio, every row, row 0 included, divides by the
                    // already corrected high-gain value.
                    if (lowGainIndex == 0)
                    {
                        int hgIndex = GetFactoryElectronsPerCountHighIndex(DNETableHG[highGainIndex].Index);
                        if (hgIndex >= 0)
                            DNETableHG[highGainIndex].Gain = FactoryElectronsPerCountHighGainList[hgIndex].ElectronsPerCount;
                    }

                    #region Set Gain Offset Pair Array entries

                    // A plain lookup, so the camera's active gain, black level, temperature and
                    // line-offset properties keep the values of the selected pair.
                    int foundMergeOffsetListIndex = MergeLineOffsetList.FindIndex(p => p.HighGainIndex == DNETableHG[highGainIndex].Index && p.LowGainIndex == DNETableLG[lowGainIndex].Index); // Get the DNET index
                    // With no merge entry for the pair, gainRatio is high gain over low gain, and
                    // the three line offsets are that ratio times 120, 125 and 130, truncated, at
                    // -10, 5 and 20; a ratio of 4 gives offsets 480, 500 and 520.
                    if (foundMergeOffsetListIndex < 0)
                    {
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].gainRatio = DNETableHG[highGainIndex].Gain / DNETableLG[lowGainIndex].Gain;
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature1 = -10;
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset1 = (int)(GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].gainRatio * 120);
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature2 = 5;
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset2 = (int)(GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].gainRatio * 125);
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature3 = 20;
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset3 = (int)(GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].gainRatio * 130);
                    }
                    else // Here we found a line offset for the specified HG and LG index.
                    {
                        // A merge entry supplies its ratio and its three temperature/offset pairs
                        // unchanged; its threshold and black levels are not stored in the grid.
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].gainRatio = MergeLineOffsetList[foundMergeOffsetListIndex].GainRatio;
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature1 = MergeLineOffsetList[foundMergeOffsetListIndex].Temperature1;
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset1 = MergeLineOffsetList[foundMergeOffsetListIndex].LineOffset1;
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature2 = MergeLineOffsetList[foundMergeOffsetListIndex].Temperature2;
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset2 = MergeLineOffsetList[foundMergeOffsetListIndex].LineOffset2;
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature3 = MergeLineOffsetList[foundMergeOffsetListIndex].Temperature3;
                        GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset3 = MergeLineOffsetList[foundMergeOffsetListIndex].LineOffset3;
                    }
                    // stdDev is zeroed in both branches.
                    GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].stdDev = 0;
                    #endregion

                    #region Set Manufacturer's Defaults Gain Offset Pair Array entries

                    // The manufacturer's grid copies each just-computed cell field by field, so
                    // right after this method the two grids hold the same values.
                    ManufacturersDefaultGainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].gainRatio = GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].gainRatio;
                    ManufacturersDefaultGainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature1 = GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature1;
                    ManufacturersDefaultGainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset1 = GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset1;
                    ManufacturersDefaultGainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature2 = GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature2;
                    ManufacturersDefaultGainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset2 = GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset2;
                    ManufacturersDefaultGainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature3 = GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].temperature3;
                    ManufacturersDefaultGainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset3 = GainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].lineOffset3;
                    ManufacturersDefaultGainOffsetPairArray[DNETableLG[lowGainIndex].Index, DNETableHG[highGainIndex].Index].stdDev = 0;

                    #endregion
                }
            }


        }

        /// <summary>
        /// Builds a detached snapshot: every merge and electrons-per-count entry is reconstructed
        /// as a new object, so later edits to the live lists do not alter it.
        /// </summary>
        public MergeSettingsClass GetCurrentMergeSettingsClass()
        {
            MergeSettingsClass mergeSettings = new MergeSettingsClass();

            mergeSettings.MagicNumber = MagicNumber;
            mergeSettings.NVLength = NVLength;
            mergeSettings.NVVersion = NVVersion;
            mergeSettings.NVADUsPerElectron = NVADUsPerElectron;
            mergeSettings.NVFactoryADUsPerElectron = NVFactoryADUsPerElectron;
            mergeSettings.NVGainRatio = NVGainRatio;
            mergeSettings.NVFactoryGainRatio = NVFactoryGainRatio;
            mergeSettings.NVNumberOfElectronsPerCountHighGains = NVNumberOfElectronsPerCountHighGains;
            mergeSettings.NVNumberOfElectronsPerCountLowGains = NVNumberOfElectronsPerCountLowGains;
            mergeSettings.NVNumberOfMergeLineOffsets = NVNumberOfMergeLineOffsets;
            mergeSettings.NVNumberOfFactoryMergeLineOffsets = NVNumberOfFactoryMergeLineOffsets;

            // Array sizes and loop bounds come from the NV counts, not the list lengths; a list
            // shorter than its count makes List indexing throw ArgumentOutOfRangeException, and
            // entries beyond the count are left out.
            mergeSettings.MergeLineOffsetList = new MergeLineOffsetClass[NVNumberOfMergeLineOffsets];
            for (int i = 0; i < NVNumberOfMergeLineOffsets; i++)
            {
                mergeSettings.MergeLineOffsetList[i] =
                    new MergeLineOffsetClass(MergeLineOffsetList[i].HighLowThreshold,
                        MergeLineOffsetList[i].BlackLevelHigh, MergeLineOffsetList[i].BlackLevelLow,
                        MergeLineOffsetList[i].HighGainIndex, MergeLineOffsetList[i].LowGainIndex,
                        MergeLineOffsetList[i].GainRatio,
                        MergeLineOffsetList[i].Temperature1, MergeLineOffsetList[i].LineOffset1,
                        MergeLineOffsetList[i].Temperature2, MergeLineOffsetList[i].LineOffset2,
                        MergeLineOffsetList[i].Temperature3, MergeLineOffsetList[i].LineOffset3);
            }
            mergeSettings.FactoryMergeLineOffsetList = new MergeLineOffsetClass[NVNumberOfFactoryMergeLineOffsets];
            for (int i = 0; i < NVNumberOfFactoryMergeLineOffsets; i++)
            {
                mergeSettings.FactoryMergeLineOffsetList[i] =
                    new MergeLineOffsetClass(FactoryMergeLineOffsetList[i].HighLowThreshold,
                        FactoryMergeLineOffsetList[i].BlackLevelHigh, FactoryMergeLineOffsetList[i].BlackLevelLow,
                        FactoryMergeLineOffsetList[i].HighGainIndex, FactoryMergeLineOffsetList[i].LowGainIndex,
                        FactoryMergeLineOffsetList[i].GainRatio,
                        FactoryMergeLineOffsetList[i].Temperature1, FactoryMergeLineOffsetList[i].LineOffset1,
                        FactoryMergeLineOffsetList[i].Temperature2, FactoryMergeLineOffsetList[i].LineOffset2,
                        FactoryMergeLineOffsetList[i].Temperature3, FactoryMergeLineOffsetList[i].LineOffset3);
            }

            // Electrons-per-count entries carry only their gain Index and value.
            mergeSettings.FactoryElectronsPerCountHighGainList = new ElectronsPerCountClass[NVNumberOfElectronsPerCountHighGains];
            for (int i = 0; i < NVNumberOfElectronsPerCountHighGains; i++)
            {
                mergeSettings.FactoryElectronsPerCountHighGainList[i] = new ElectronsPerCountClass(FactoryElectronsPerCountHighGainList[i].Index, FactoryElectronsPerCountHighGainList[i].ElectronsPerCount);
            }
            mergeSettings.FactoryElectronsPerCountLowGainList = new ElectronsPerCountClass[NVNumberOfElectronsPerCountLowGains];
            for (int i = 0; i < NVNumberOfElectronsPerCountLowGains; i++)
            {
                mergeSettings.FactoryElectronsPerCountLowGainList[i] = new ElectronsPerCountClass(FactoryElectronsPerCountLowGainList[i].Index, FactoryElectronsPerCountLowGainList[i].ElectronsPerCount);
            }

            return mergeSettings;
        }

        /// <summary>
        /// Adds one bin ratio and selects SupportedBinRatios[0]; the list is not cleared first, so
        /// when it already has entries the first existing one is selected rather than the new one.
        /// </summary>
        public void SetDefaultSupportedBinRatios()
        {
            SupportedBinRatios.Add(new BinRatio(0, 1, 1));
            BinRatioValue = SupportedBinRatios[0];
        }

        public virtual void SetDefaultSupportedPixelFormats()
        {
            // Clearing first leaves the one PFORMAT_MONO12_PACKED pair as the only format, so
            // index 0 is always that pair.
            SupportedPixelFormats.Clear();
            SupportedPixelFormats.Add(new PixelFormatPair("Mono 12", FPRO_PIXEL_FORMAT.PFORMAT_MONO12_PACKED));
            PixelFormat = SupportedPixelFormats[0].Format;
        }

        public void SetDefaultSupportedModes()
        {
            SupportedModes = new ObservableCollection<NameValuePair>();
            SupportedModes.Add(new NameValuePair("Rolling LDR - LDC", 1));
            SupportedModes.Add(new NameValuePair("Rolling HDR - LDC", 3));
            SupportedModes.Add(new NameValuePair("Rolling LDR", 0));
            SupportedModes.Add(new NameValuePair("Rolling HDR", 2));
            // Mode is used as a position in the list, not matched against Value: Mode 0 selects
            // the first pair, whose Name becomes CameraMode although its Value is 1, while the
            // pair valued 0 sits at position 2.
            Mode = 0;
            CameraMode = SupportedModes[Mode].Name;
        }

        public void SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
        }

        public void SetForcePropertyChange(bool isForce)
        {
            // Fetches the manager singleton on first use; the timer handler and OnConnectBase
            // dereference fliProCameraManager without a null check.
            if (fliProCameraManager == null)
            {
                fliProCameraManager = FliProCameraManager.Instance;
            }
            ForcePropertyChange = isForce;
        }

        public virtual void SetupOverScan(int overScanLength)
        {
        }

        /// <summary>
        /// The frame count types that stream their frames rather than run the capture job.
        /// </summary>
        public bool IsStreamFrameCountType
        {
            // True for the three STREAM_ frame-count types; StartCapture sends these to
            // StartStreaming instead of the capture job.
            get { return FrameCountType == FliFrameCount.STREAM_SINGLE || FrameCountType == FliFrameCount.STREAM_MULTIPLE || FrameCountType == FliFrameCount.STREAM_CONTINUOUS; }
        }

        public bool IsBypassCameraContinuous()
        {
            // Four device types always count as bypassing; any other type falls back to the
            // BypassCameraContinuous setting. A true result lets StartCapture skip its wait and
            // restart capture even while IsCapturing is set.
            if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() ||
                    DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() ||
                    DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode() ||
                    DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode())
                return true;

            return BypassCameraContinuous;
        }

        /// <summary>
        /// Starts a capture and returns whether it started; with wait set to true it also blocks
        /// until the capture job finishes, checking once per second.
        /// </summary>
        public bool StartCapture(bool wait=false)
        {
            bool start = true;

            LogEvent("Entering StartCapture");

            DateTime waitStart = DateTime.Now;

            // Polls every 2 ms until the previous capture ends, the device bypasses, or an abort
            // is flagged; there is no timeout.
            while (IsCapturing && !IsBypassCameraContinuous() && !IsAborted)
            {
                Thread.Sleep(2);
            }

            TimeSpan span = (DateTime.Now - waitStart);
            // Hours are dropped from the logged span: a 1.5 s wait logs 00:01.500.
            LogEvent("StartCapture had to wait for IsCapturing flag this long: " + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00") + "." + span.Milliseconds.ToString("000"));


            // If the wait ended only because IsAborted was set while IsCapturing stayed true on a
            // non-bypass device, this block is skipped, nothing starts, and true is still
            // returned.
            if (!IsCapturing || IsBypassCameraContinuous())
            {
                LogEvent("Calling StopCapture");
                // StopCapture runs before IsCapturing is raised, because it only stops the job
                // while IsCapturing is false or the device bypasses.
                StopCapture();
                LogEvent("Finished StopCapture");
                // The flag is raised under ImageCaptureLock before the job starts, so unless
                // ReadDuringExposureOn is set the temperature timer skips its device reads during
                // the capture.
                SetIsCapturingLocked(true);
                IsAborted = false;

                if (IsStreamFrameCountType)
                {
                    // In this class StartStreaming returns false, so without an override a stream
                    // request ends with IsCapturing false and false returned.
                    start = StartStreaming();
                }
                else
                {
                        // Add a little extra frames to the pool
                        MinimumFramePoolCount = MaximumFrameStorage * 2;

                        LogEvent("Calling ReplenishFramePool");
                        // The pool is refilled before FramesCaptured is reset and the job is
                        // started.
                        int frameCount = ReplenishFramePool(true, false);
                        LogEvent("Returned from  ReplenishFramePool. FrameCount = " + frameCount.ToString());

                        // The tracking pool is refilled only when tracking frames are requested.
                        if (TrackingFrameCount > 0)
                        {
                            ReplenishTrackingFramePool(false);
                        }

                        FramesCaptured = 0;
                        LogEvent("Start frame capture");
                        if (start)
                        {
                            try
                            {
                                FrameCaptureJob.Start();
                                if (wait)
                                {
                                    // Wait returns false on each 1 s timeout, so the loop keeps
                                    // waiting until the job finishes.
                                    while (!FrameCaptureJob.Wait(TimeSpan.FromSeconds(1)))
                                    {
                                        //NOP
                                    }
                                }
                            }
                            catch
                            {
                                // Any exception from starting or waiting yields false, which also
                                // clears IsCapturing below.
                                start = false;
                            }
                        }
                }
                LogEvent("Start frame capture Complete");
                // Written without taking ImageCaptureLock, unlike SetIsCapturingLocked.
                IsCapturing = start;
            }
            return start;
        }

        public virtual void StartConfigCapture(String originalConfigFile, String workingConfigFile)
        {
        }

        public virtual int UpdateConfigCapture(String workingConfigFile)
        {
            return 0;
        }

        public virtual void WriteConfig(String originalConfigFile)
        {
        }

        public virtual bool StartStreaming()
        {
            return false;
        }
        /// <summary>
        /// Stops the capture job only when no capture is flagged or the device bypasses, so an
        /// ordinary capture in progress is left running; exceptions from Stop are discarded.
        /// </summary>
        public void StopCapture()
        {
            if (!IsCapturing || IsBypassCameraContinuous())
                try
                {
                        FrameCaptureJob.Stop();
                }
                catch
                {
                }
        }


        /// <summary>
        /// Reads temperatures, may call ForceTraining, and composes TemperatureStatusText, all
        /// while holding ImageCaptureLock so a tick never overlaps a locked capture-state change.
        /// </summary>
        void TemperatureStatusTimerEvent(object source, ElapsedEventArgs e)
        {
            int retVal = 0;
            string status = string.Empty;

            FliProCameraManager.NameThread("TemperatureStatusTimerEvent");
            lock (ImageCaptureLock)
            {
                try
                {
                    // Skips the tick while capturing or disabled unless ReadDuringExposureOn is
                    // set; the early return leaves TemperatureStatusText as it was.
                    if ((IsCapturing || IsEnabled == false) && ReadDuringExposureOn == false)
                        return;

                    if (!IsConnected || ReadErrorEncountered)
                    {
                        status = "Temp: N/A";
                    }
                    else
                    {
                        double bt = 0;
                        double ht = 0;
                        // xt starts as the board reading and is passed by ref, so GetTemperatures
                        // may replace it before it is used below.
                        double xt = ReadBoardTemp();

                        retVal = GetTemperatures(ref xt, ref bt, ref ht);

                        tempCounter++;

                        // Readings below int.MinValue are replaced by -1000 before display.
                        if (ht < int.MinValue)
                        {
                            ht = -1000;
                        }
                        Temperature = ht;
                        TemperatureText = Temperature.ToString("#0.0");

                        // Training checks, the cooler read and the status text run only when
                        // GetTemperatures returns a non-negative code; otherwise status stays
                        // empty.
                        if (retVal >= 0)
                        {
                            if (fliProCameraManager.IsCheckedAutoForceTraining && !FirstTraining)
                            {
                                // Within 0.2 of the target, for example -20.19 to -19.81 for a -20
                                // target, records the target and the Xilinx reading and trains;
                                // AutoForceTrainingTargetReached keeps this from firing again
                                // until the drift branch resets it.
                                if (!fliProCameraManager.AutoForceTrainingTargetReached &&
                                    (Temperature > TargetTemperature - 0.2 && Temperature < TargetTemperature + 0.2))
                                {
                                    fliProCameraManager.AutoForceTrainingTargetReached = true;
                                    fliProCameraManager.AutoForceTrainingLastTargetTemperature = TargetTemperature;
                                    PreviousXilinxTemperature = xt;
                                    ForceTraining(this);
                                }
                                else if (!fliProCameraManager.AutoForceTrainingTargetReached &&
                                    (Temperature > fliProCameraManager.AutoForceTrainingLastTargetTemperature - fliProCameraManager.AutoForceRangeTemperature &&
                                    Temperature < fliProCameraManager.AutoForceTrainingLastTargetTemperature + fliProCameraManager.AutoForceRangeTemperature))
                                {
                                    // Still settling near the last trained temperature: only an
                                    // empty or Force Training status is cleared.
                                    if (String.IsNullOrEmpty(CameraStatusText) || CameraStatusText.Contains("Force Training"))
                                    {
                                        PublishStatus("", false);
                                    }
                                }
                                else if (Temperature < fliProCameraManager.AutoForceTrainingLastTargetTemperature - fliProCameraManager.AutoForceRangeTemperature ||
                                    Temperature > fliProCameraManager.AutoForceTrainingLastTargetTemperature + fliProCameraManager.AutoForceRangeTemperature)
                                {
                                    // Drifted beyond AutoForceRangeTemperature from the last
                                    // trained temperature: the current reading becomes the new
                                    // reference and training runs; with reference -20 and range 1,
                                    // a reading of -18.5 retrains and makes -18.5 the reference.
                                    fliProCameraManager.AutoForceTrainingTargetReached = false;
                                    fliProCameraManager.AutoForceTrainingLastTargetTemperature = Temperature;
                                    PreviousXilinxTemperature = xt;
                                    ForceTraining(this);
                                }
                                else
                                {
                                    // Target reached and still in range: a lingering Force
                                    // Training message is cleared.
                                    if (!String.IsNullOrEmpty(CameraStatusText) && CameraStatusText.Contains("Force Training"))
                                    {
                                        PublishStatus("", false);
                                    }
                                }
                            }

                            // Independent of the checks above, so one tick can call ForceTraining
                            // more than once.
                            if (fliProCameraManager.IsCheckedForceTrainOnXilinx && !FirstTraining)
                            {
                                // Retrains when the Xilinx reading moves more than
                                // AutoForceTrainOnXilinxTemperature either way from the value
                                // recorded at the last temperature- or Xilinx-triggered training.
                                if (xt < PreviousXilinxTemperature - fliProCameraManager.AutoForceTrainOnXilinxTemperature ||
                                    xt > PreviousXilinxTemperature + fliProCameraManager.AutoForceTrainOnXilinxTemperature)
                                {
                                    PreviousXilinxTemperature = xt;
                                    ForceTraining(this);
                                }
                            }

                            if (fliProCameraManager.IsCheckedAutoForceTrainingMinutes && !FirstTraining)
                            {
                                // Time-based retraining compares against the manager's
                                // LastForceTrainingTime; this branch does not update
                                // PreviousXilinxTemperature.
                                if ((DateTime.Now - fliProCameraManager.LastForceTrainingTime).TotalMinutes > fliProCameraManager.AutoForceTrainingMinutes)
                                {
                                    ForceTraining(this);
                                }
                            }

                            // FirstTraining is cleared only after the checks, so the first
                            // successful read never triggers training.
                            FirstTraining = false;
                            int coolerPower = 0;
                            retVal = GetCoolerDutyCycle(ref coolerPower);
                            if (retVal == 0)
                            {
                                // A base reading above -100 is shown as C/B with the cooler
                                // percent; in the other branch Convert.ToUInt16 throws on a
                                // negative duty cycle, which the catch turns into Temp: N/A.
                                if (bt > -100)
                                    status = "C/B: " + TemperatureText + " / " + bt.ToString("#0.0") + "(" + Convert.ToInt16(coolerPower) + "%)";
                                else
                                    status = "CCD: " + TemperatureText + "(" + Convert.ToUInt16(coolerPower) + "%)";
                            }
                            else
                            {
                                // The duty-cycle read failed, so the raw base value is appended
                                // without formatting.
                                status = "CCD: " + TemperatureText + " BASE: " + bt;
                            }

                            if (EngineeringBuild)
                            {
                                double xilinxPCIe = 0;
                                double primaryPCIe = 0;

                                // Engineering builds add the Xilinx reading, plus the PCIe
                                // temperatures when that read succeeds.
                                retVal = GetTemperaturesPCIe(ref xilinxPCIe, ref primaryPCIe);
                                if (retVal < 0)
                                {
                                    status = status + ", X: " + xt.ToString("#0.0");
                                }
                                else
                                {
                                    status = status + ", X: " + xt.ToString("#0.0") + ", P: " + xilinxPCIe.ToString("#0.0") + ", F: " + primaryPCIe.ToString("#0.0");
                                }

                                int linkStatus = 0;
                                retVal = GetStatusPCIe(ref linkStatus);
                                if (retVal >= 0)
                                {
                                    // Link status is shown as eight hex digits in the manager's
                                    // exposure status text.
                                    fliProCameraManager.ExposureStatusText = "QSFP: 0x" + linkStatus.ToString("X8") ;
                                }

                            }
                        }

                        // GPS properties refresh on every connected tick, even when the
                        // temperature read failed.
                        if(CheckGPS()) {
                          RefreshGPSDisplay();
                        }
                    }
                }
                catch
                {
                    // Any exception in the tick reports N/A instead of propagating out of the
                    // timer.
                    status = "Temp: N/A";
                    if (EngineeringBuild)
                    {
                        status = status + ", X: N/A";
                    }
                }

                // Set on both the connected and disconnected paths, but not on the skipped-tick
                // return.
                TemperatureStatusText = status;
            }
        }

        /// <summary>
        /// Reads IsCapturing under ImageCaptureLock, so it waits while a temperature tick holds the
        /// lock.
        /// </summary>
        private bool ImageCaptureActive()
        {
            bool isCapturing = false;
            lock (ImageCaptureLock)
            {
                isCapturing = IsCapturing;
            }
            return isCapturing;
        }

        #region public overide Tostring
        public override string ToString()
        {
            // The serial number and Speed are appended only when a serial number is set; OnConnect
            // resets it to empty.
            if (SerialNumber.Length > 0)
                return Model + GetDeviceType() + ", " + SerialNumber + Speed;
            else
                return Model + GetDeviceType();
        }

        public virtual int GetBypassCameraBuffering(ref bool bypassCameraBuffering)
        {
            return 0;
        }
        #endregion

        public virtual string GetCameraModeString(int mode)
        {
            return "";
        }

        public void RefreshGPSDisplay()
        {
          OnPropertyChanged("GPSUnlockedVisibility");
          OnPropertyChanged("GPSLockedVisibility");
          OnPropertyChanged("GPSConnectedToolTip");
          OnPropertyChanged("GPSConnectedVisibility");
          OnPropertyChanged("GPSLockWidth");
          OnPropertyChanged("GPSWidth");
        }
        /// <summary>
        /// Stops the status monitor job if one exists, disconnects, then lets the base class finish
        /// disposing.
        /// </summary>
        protected override void OnDispose()
        {
          if (StatusMonitorJob != null)
          {
            StatusMonitorJob.Stop();
          }
          Disconnect();
          base.OnDispose();
        }

        /// <summary>
        /// Called on connect; the temperature timer is enabled or disabled to match the manager's
        /// TemperatureTimerActive setting.
        /// </summary>
        protected void OnConnectBase()
        {
            Shutter = FliShutterControl.CLOSE;
            ReadErrorEncountered = false;
            TemperatureStatusTimer.Enabled = fliProCameraManager.TemperatureTimerActive;
        }

        /// <summary>
        /// The base returns the rectangle unchanged, as SetupOverScan does nothing here.
        /// </summary>
        public virtual FliRectangle OverScanData(FliRectangle rec)
        {
            return rec;
        }

        /// <summary>
        /// Writes IsCapturing under the same lock that the timer handler and ImageCaptureActive
        /// take.
        /// </summary>
        public void SetIsCapturingLocked(bool isCapturing)
        {
            lock (ImageCaptureLock)
            {
                IsCapturing = isCapturing;
            }
        }

        /// <summary>
        /// Runs UpdateStatus under DeviceLock only while connected; StatusUpdateCount rises only
        /// when UpdateStatus returns without throwing, and exceptions are swallowed.
        /// </summary>
        protected void UpdateCameraStatus()
        {
            try
            {
                lock (DeviceLock)
                {
                    if (IsConnected)
                    {
                        UpdateStatus();
                        StatusUpdateCount++;
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        protected virtual void Initialize()
        {
        }

        protected virtual int OpenDevice()
        {
            return 0;
        }

        /// <summary>
        /// Application-defined function used to close the device interface
        /// </summary>
        protected virtual void CloseDevice()
        {
        }

        /// <summary>
        /// The NV storage, open, close, status and initialize members are empty hooks here;
        /// subclasses supply the device access.
        /// </summary>
        protected virtual void ReadNVStorage(uint uiOffset, byte[] pData, uint uiLength)
        {
        }

        /// <summary>
        /// Write size bytes of data to camera {offSet} from {pData}
        /// </summary>
        /// <param name="uiOffset">Start point for data written to camera</param>
        /// <param name="pData">Data written to Camera</param>
        /// <param name="uiLength">Length of the data</param>
        protected virtual void WriteNVStorage(uint uiOffset, byte[] pData, uint uiLength)
        {
        }


        protected virtual void UpdateStatus()
        {
        }

        /// <summary>
        /// Resets identity, geometry and exposure settings to neutral defaults: empty model and
        /// serial, closed shutter, 1x1 binning, a single normal frame and one flush.
        /// </summary>
        protected virtual void OnConnect()
        {
            SerialNumber = "";
            HwVersion = 0;
            FwVersion = 0;
            Model = "";
            ArrayArea = new FliRectangle();
            VisibleArea = new FliRectangle();
            // ImageArea is assigned from VisibleArea rather than getting its own new rectangle.
            ImageArea = VisibleArea;
            PixelSize = new FliPixelSize();
            ColorPattern = FliBayerPattern.NONE;
            Shutter = FliShutterControl.CLOSE;
            TDIRate = 0;
            HBin = 1;
            VBin = 1;
            FrameCountType = FliFrameCount.SINGLE;
            FrameType = FliFrameType.NORMAL;
            NFlushes = 1;
            VideoModeEnabled = false;
        }
        

        /// <summary>
        /// Sends a raw command and parses the reply's first four bytes as a big-endian hex number
        /// divided by GAIN_SCALE_FACTOR; returns 0 when no reply comes back.
        /// </summary>
        public double ReadBoardTemp()
        {
            long command = 117;
            int numBytes = 0;
            string tempX = string.Empty;
            double doubleTemp = 0;

            byte[] payload = new byte[8];

            // Only the first two payload bytes are sent, since numBytes is 2.
            payload[0] = 99;
            payload[1] = (byte)command;
            numBytes = 2;

            byte[] buffer = SendRecvRaw(payload, numBytes);

            if (buffer == null)
            {
                return doubleTemp;
            }

            tempX = "0x";
            // Bytes are joined most significant first; 00 00 01 2C makes 0x0000012C, or 300,
            // before scaling. A reply shorter than four bytes yields fewer digits, and a leading
            // byte of 0x80 or more gives a negative Int32.
            for (int i = 0, n = Math.Min(4, buffer.Length); i < n; ++i)
            {
                tempX += String.Format("{0:X2}", buffer[i]);
            }

            doubleTemp = Convert.ToInt32(tempX, 16);

            doubleTemp /= GAIN_SCALE_FACTOR;

            return doubleTemp;
        }

        /// <summary>
        /// Each raiser copies the delegate to a local before the null check, so a handler removed
        /// between the check and the call does not cause a null invocation.
        /// </summary>
        public event EventHandler<EventArgs> ADUsPerElectronChangeAction;
        protected virtual void OnADUsPerElectronChangeAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = ADUsPerElectronChangeAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raised through OnCaptureCompleteAction, which is protected virtual so a subclass can add
        /// work around the notification.
        /// </summary>
        public event EventHandler<EventArgs> CaptureCompleteAction;
        protected virtual void OnCaptureCompleteAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = CaptureCompleteAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler<EventArgs> GainRatioChangeAction;
        protected virtual void OnGainRatioChangeAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = GainRatioChangeAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler<EventArgs> LEDAction;
        /// <summary>
        /// Unlike the other raisers, OnLEDAction is public, so code outside the class can raise
        /// LEDAction.
        /// </summary>
        public virtual void OnLEDAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = LEDAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler<EventArgs> MergeRangeChangeAction;
        protected virtual void OnMergeRangeChangeAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = MergeRangeChangeAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler<EventArgs> LineOffsetChangeAction;
        protected virtual void OnLineOffsetChangeAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = LineOffsetChangeAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
