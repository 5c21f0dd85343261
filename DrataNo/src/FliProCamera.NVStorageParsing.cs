/*
 * Decodes a big-endian calibration block from a byte buffer into camera properties and four lists,
 * using one of two record layouts. Each parse method first reads a 24-byte header: four scaled
 * 32-bit gain values, then four 16-bit entry counts. It then moves a running offset through four
 * variable-length sections whose lengths come from those counts: two lists of index/value pairs
 * and two lists of merge line offset records. The two methods differ only in the merge records.
 * Version 1 gives every record the header's NVGainRatio, while version 2 stores a 4-byte gain
 * ratio inside each record.
 */
using System;
using System.Collections.Generic;



namespace DrataNo
{
    public partial class FliProCamera : FliPro
    {
        /// <summary>
        /// Each parse copies this value into every merge line offset record it builds. Because it
        /// is an int, it is copied by value, so setting it later does not change records already in
        /// MergeLineOffsetList or FactoryMergeLineOffsetList. It must be set before parsing.
        /// </summary>
        public int HighLowThreshold { get; set; }
        /// <summary>
        /// Reads the version 1 layout starting at currentIndex and sets the header properties and
        /// all four lists. Merge records here are 16 bytes each and carry no gain ratio of their
        /// own. Nothing is returned, and the offset after the block is not reported back to the
        /// caller.
        /// </summary>
        private void ParseNVStorageVersion1(byte[] data, int currentIndex)
        {
            // Two scratch buffers are reused for every field. Each Array.Copy overwrites the whole
            // buffer before it is reversed, so no bytes carry over from the previous field.
            var tmpInt16 = new byte[2];
            var tmp = new byte[4];
            // If fewer than 4 bytes remain, Array.Copy throws ArgumentException. Properties
            // assigned before that point keep their new values, and lists not yet rebuilt keep
            // their old entries.
            Array.Copy(data, currentIndex, tmp, 0, 4);
            // The block stores multi-byte values most significant byte first. On a little-endian
            // host the bytes are reversed before conversion, so 00 00 61 A8 becomes the value
            // 25000. On a big-endian host they are used as stored.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }
            // The raw unsigned 32-bit value is divided by GAIN_SCALE_FACTOR. The same scaling is
            // applied to all four header gain values.
            NVADUsPerElectron = BitConverter.ToUInt32(tmp, 0) / GAIN_SCALE_FACTOR;
            // Each read must be followed by an advance of exactly its field width. Skipping or
            // changing an advance shifts every later field and list.
            currentIndex += 4;
            Array.Copy(data, currentIndex, tmp, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }
            NVFactoryADUsPerElectron = BitConverter.ToUInt32(tmp, 0) / GAIN_SCALE_FACTOR;
            currentIndex += 4;
            Array.Copy(data, currentIndex, tmp, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }
            NVGainRatio = BitConverter.ToUInt32(tmp, 0) / GAIN_SCALE_FACTOR;
            currentIndex += 4;
            Array.Copy(data, currentIndex, tmp, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }
            NVFactoryGainRatio = BitConverter.ToUInt32(tmp, 0) / GAIN_SCALE_FACTOR;
            currentIndex += 4;
            // Counts are 2-byte fields, so the reads switch to the 2-byte buffer and use the
            // signed ToInt16 conversion.
            Array.Copy(data, currentIndex, tmpInt16, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmpInt16);
            }
            // This signed count sets how many high-gain entries are read later. Stored bytes FF FF
            // give -1, so the loop body never runs, the list stays empty and that section takes up
            // no bytes.
            NVNumberOfElectronsPerCountHighGains = BitConverter.ToInt16(tmpInt16, 0);
            currentIndex += 2;
            Array.Copy(data, currentIndex, tmpInt16, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmpInt16);
            }
            NVNumberOfElectronsPerCountLowGains = BitConverter.ToInt16(tmpInt16, 0);
            currentIndex += 2;
            Array.Copy(data, currentIndex, tmpInt16, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmpInt16);
            }
            NVNumberOfMergeLineOffsets = BitConverter.ToInt16(tmpInt16, 0);
            currentIndex += 2;
            Array.Copy(data, currentIndex, tmpInt16, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmpInt16);
            }
            NVNumberOfFactoryMergeLineOffsets = BitConverter.ToInt16(tmpInt16, 0);
            // The header is now complete: 4×4 + 4×2 = 24 bytes past the starting index. The
            // sections that follow appear in the same order as their counts.
            currentIndex += 2;

            // A new list replaces the previous one on every parse, so entries from an earlier call
            // are dropped. Code still holding the old list object does not see the new entries.
            FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();
            // Each entry is 6 bytes: a signed 2-byte index followed by an unsigned 4-byte value.
            for (int i = 0; i < NVNumberOfElectronsPerCountHighGains; i++)
            {
                var electronsPerCount = new ElectronsPerCountClass();
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                electronsPerCount.Index = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmp, 0, 4);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmp);
                }
                // The value is divided by 10000.0 in floating point, so a raw 25000 gives 2.5. The
                // largest unsigned value, 4294967295, gives 429496.7295.
                electronsPerCount.ElectronsPerCount = BitConverter.ToUInt32(tmp, 0) / 10000.0;
                currentIndex += 4;
                FactoryElectronsPerCountHighGainList.Add(electronsPerCount);
            }
            // Low-gain entries use the same 6-byte layout and start right after the high-gain
            // entries. With 2 high-gain entries, they begin 24 + 12 = 36 bytes past the start.
            FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();
            for (int i = 0; i < NVNumberOfElectronsPerCountLowGains; i++)
            {
                var electronsPerCount = new ElectronsPerCountClass();
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                electronsPerCount.Index = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmp, 0, 4);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmp);
                }
                electronsPerCount.ElectronsPerCount = BitConverter.ToUInt32(tmp, 0) / 10000.0;
                currentIndex += 4;
                FactoryElectronsPerCountLowGainList.Add(electronsPerCount);
            }

            // Each record here takes 16 bytes: two 2-byte indexes plus three temperature/offset
            // pairs of 2 bytes each. For example, with counts 2, 1, 3 and 0 starting at s, merge
            // records begin at s+42 and the block ends at s+90.
            MergeLineOffsetList = new List<MergeLineOffsetClass>();
            for (int i = 0; i < NVNumberOfMergeLineOffsets; i++)
            {
                var mergeLineOffset = new MergeLineOffsetClass();
                // These three values come from the object's current state, not from the buffer, so
                // they must hold the intended settings before this method runs.
                mergeLineOffset.HighLowThreshold = HighLowThreshold;
                mergeLineOffset.BlackLevelHigh = BlackLevelHigh;
                mergeLineOffset.BlackLevelLow = BlackLevelLow;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.HighGainIndex = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LowGainIndex = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                // No bytes are consumed here, so currentIndex does not advance. Every record
                // receives the single header value NVGainRatio.
                mergeLineOffset.GainRatio = NVGainRatio;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                // The temperature is a signed 2-byte value in hundredths. A raw -1250 becomes
                // -12.5.
                mergeLineOffset.Temperature1 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                // Line offsets are kept as raw signed 16-bit values with no scaling. Only the
                // temperatures are divided by 100.0.
                mergeLineOffset.LineOffset1 = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.Temperature2 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset2 = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.Temperature3 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset3 = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                MergeLineOffsetList.Add(mergeLineOffset);
            }
            // Factory records use the same 16-byte layout and start directly after the last merge
            // record. A count of zero or less leaves this list empty.
            FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();
            for (int i = 0; i < NVNumberOfFactoryMergeLineOffsets; i++)
            {
                var mergeLineOffset = new MergeLineOffsetClass();
                mergeLineOffset.HighLowThreshold = HighLowThreshold;
                mergeLineOffset.BlackLevelHigh = BlackLevelHigh;
                mergeLineOffset.BlackLevelLow = BlackLevelLow;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.HighGainIndex = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LowGainIndex = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                // As in the list above, no gain ratio is read from the buffer. NVGainRatio is
                // assigned to each factory record as well.
                mergeLineOffset.GainRatio = NVGainRatio;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.Temperature1 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset1 = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.Temperature2 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset2 = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.Temperature3 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset3 = BitConverter.ToInt16(tmpInt16, 0);
                // After the last record, currentIndex points just past the block. Because it is a
                // by-value parameter, the advanced position is lost when the method returns.
                currentIndex += 2;
                FactoryMergeLineOffsetList.Add(mergeLineOffset);
            }
        }
        /// <summary>
        /// Reads the version 2 layout. The header and the two electrons-per-count sections are
        /// identical to version 1. Each merge record adds its own 4-byte gain ratio, making it 20
        /// bytes instead of 16.
        /// </summary>
        private void ParseNVStorageVersion2(byte[] data, int currentIndex)
        {
            var tmpInt16 = new byte[2];
            var tmp = new byte[4];
            Array.Copy(data, currentIndex, tmp, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }
            NVADUsPerElectron = BitConverter.ToUInt32(tmp, 0) / GAIN_SCALE_FACTOR;
            currentIndex += 4;
            Array.Copy(data, currentIndex, tmp, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }
            NVFactoryADUsPerElectron = BitConverter.ToUInt32(tmp, 0) / GAIN_SCALE_FACTOR;
            currentIndex += 4;
            Array.Copy(data, currentIndex, tmp, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }
            NVGainRatio = BitConverter.ToUInt32(tmp, 0) / GAIN_SCALE_FACTOR;
            currentIndex += 4;
            Array.Copy(data, currentIndex, tmp, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }
            NVFactoryGainRatio = BitConverter.ToUInt32(tmp, 0) / GAIN_SCALE_FACTOR;
            currentIndex += 4;
            Array.Copy(data, currentIndex, tmpInt16, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmpInt16);
            }
            NVNumberOfElectronsPerCountHighGains = BitConverter.ToInt16(tmpInt16, 0);
            currentIndex += 2;
            Array.Copy(data, currentIndex, tmpInt16, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmpInt16);
            }
            NVNumberOfElectronsPerCountLowGains = BitConverter.ToInt16(tmpInt16, 0);
            currentIndex += 2;
            Array.Copy(data, currentIndex, tmpInt16, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmpInt16);
            }
            NVNumberOfMergeLineOffsets = BitConverter.ToInt16(tmpInt16, 0);
            currentIndex += 2;
            Array.Copy(data, currentIndex, tmpInt16, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmpInt16);
            }
            NVNumberOfFactoryMergeLineOffsets = BitConverter.ToInt16(tmpInt16, 0);
            currentIndex += 2;

            // As in version 1, each entry takes 6 bytes, and the count read from the header
            // controls how many are read.
            FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();
            for (int i = 0; i < NVNumberOfElectronsPerCountHighGains; i++)
            {
                var electronsPerCount = new ElectronsPerCountClass();
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                electronsPerCount.Index = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmp, 0, 4);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmp);
                }
                electronsPerCount.ElectronsPerCount = BitConverter.ToUInt32(tmp, 0) / 10000.0;
                currentIndex += 4;
                FactoryElectronsPerCountHighGainList.Add(electronsPerCount);
            }
            FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();
            for (int i = 0; i < NVNumberOfElectronsPerCountLowGains; i++)
            {
                var electronsPerCount = new ElectronsPerCountClass();
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                electronsPerCount.Index = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmp, 0, 4);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmp);
                }
                electronsPerCount.ElectronsPerCount = BitConverter.ToUInt32(tmp, 0) / 10000.0;
                currentIndex += 4;
                FactoryElectronsPerCountLowGainList.Add(electronsPerCount);
            }

            // Each record here takes 20 bytes. With counts 2, 1, 3 and 0 starting at s, merge
            // records begin at s+42 and the block ends at s+102, compared with s+90 for version 1.
            MergeLineOffsetList = new List<MergeLineOffsetClass>();
            for (int i = 0; i < NVNumberOfMergeLineOffsets; i++)
            {
                var mergeLineOffset = new MergeLineOffsetClass();
                // These values are copied from the object's current state as the records are
                // built, just as in version 1.
                mergeLineOffset.HighLowThreshold = HighLowThreshold;
                mergeLineOffset.BlackLevelHigh = BlackLevelHigh;
                mergeLineOffset.BlackLevelLow = BlackLevelLow;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.HighGainIndex = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LowGainIndex = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                // The per-record gain ratio sits between the low-gain index and the first
                // temperature. It is read through the 4-byte buffer.
                Array.Copy(data, currentIndex, tmp, 0, 4);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmp);
                }
                // The gain ratio is scaled by GAIN_SCALE_FACTOR in the same way as the header
                // gains. NVGainRatio is still set from the header but is not used for these
                // records.
                mergeLineOffset.GainRatio = BitConverter.ToUInt32(tmp, 0) / GAIN_SCALE_FACTOR;
                // This 4-byte advance is the only layout difference from version 1. Leaving it out
                // would make every later temperature and line offset read from the wrong bytes.
                currentIndex += 4;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                // Signed hundredths as in version 1, so a raw 2350 gives 23.5.
                mergeLineOffset.Temperature1 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset1 = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.Temperature2 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset2 = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.Temperature3 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset3 = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                MergeLineOffsetList.Add(mergeLineOffset);
            }
            // Factory records in this layout are also 20 bytes each, with an embedded gain ratio,
            // and start right after the last merge record.
            FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();
            for (int i = 0; i < NVNumberOfFactoryMergeLineOffsets; i++)
            {
                var mergeLineOffset = new MergeLineOffsetClass();
                mergeLineOffset.HighLowThreshold = HighLowThreshold;
                mergeLineOffset.BlackLevelHigh = BlackLevelHigh;
                mergeLineOffset.BlackLevelLow = BlackLevelLow;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.HighGainIndex = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LowGainIndex = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmp, 0, 4);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmp);
                }
                // Each factory record takes its gain ratio from its own 4 bytes, scaled by
                // GAIN_SCALE_FACTOR, rather than from NVGainRatio.
                mergeLineOffset.GainRatio = BitConverter.ToUInt32(tmp, 0) / GAIN_SCALE_FACTOR;
                currentIndex += 4;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.Temperature1 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset1 = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.Temperature2 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset2 = BitConverter.ToInt16(tmpInt16, 0);
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.Temperature3 = BitConverter.ToInt16(tmpInt16, 0) / 100.0;
                currentIndex += 2;
                Array.Copy(data, currentIndex, tmpInt16, 0, 2);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmpInt16);
                }
                mergeLineOffset.LineOffset3 = BitConverter.ToInt16(tmpInt16, 0);
                // The final advance leaves currentIndex past the last factory record. That
                // position is not returned, so the caller cannot learn where the block ended.
                currentIndex += 2;
                FactoryMergeLineOffsetList.Add(mergeLineOffset);
            }
        }
    }
}
