/*
 * Exercises the camera class through xUnit facts: conversions between exposure units and clock
 * strings, picking a free numbered file name, and round trips of merge and gain settings through
 * an in-memory NV storage subclass. Those storage tests build bytes with one camera's GetByteArray
 * and hand them to a second camera as its NV array, so the write and read paths check each other.
 * Further facts cover rebuilding gain tables, copying save options, moving the image area through
 * a custom ROI, and private native-to-managed conversions reached by reflection.
 */
using System;
using System.IO;
using System.Linq;
using DrataNo;
using Xunit;
using Units = DrataNo.FliProCamera.ExposureUnits_Enum;

namespace GalroLor.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// A camera whose NV storage is a byte array, so merge settings can be stored and read back.
        /// </summary>
        class MemoryNVCamera : FliProCamera
        {
            /// <summary>
            /// Reads copy at most the bytes between the offset and the end of this array, so a
            /// request running past the end returns fewer bytes and leaves the rest of pData as the
            /// caller supplied it.
            /// </summary>
            public byte[] NV = new byte[0];
            /// <summary>
            /// When set, every read throws, so a test can watch how the camera handles a failed NV
            /// read.
            /// </summary>
            public bool ReadFails;

            protected override void ReadNVStorage(uint uiOffset, byte[] pData, uint uiLength)
            {
                if (ReadFails) throw new IOException("read failed");
                Array.Copy(NV, uiOffset, pData, 0, Math.Min(uiLength, NV.Length - uiOffset));
            }

            protected override void WriteNVStorage(uint uiOffset, byte[] pData, uint uiLength)
            {
                // Each write replaces the whole array with one sized offset plus length, so bytes
                // before the offset become zero and nothing past the written range survives; tests
                // compare NV against exactly the bytes last written.
                NV = new byte[uiOffset + uiLength];
                Array.Copy(pData, 0, NV, uiOffset, uiLength);
            }
        }

        [Fact]
        public void ExposureTimesConvertBetweenUnitsAndClock()
        {
            // Three seconds become 3000000, so one second is 1000000 time units; one minute plus
            // thirty seconds gives 90000000.
            Assert.Equal(3000000, FliProCamera.GetTimeFromUnits(3, Units.units_secs));
            Assert.Equal(90000000, FliProCamera.GetTimeFromUnits(1, Units.units_mins) + FliProCamera.GetTimeFromUnits(30, Units.units_secs));
            // 1999999 units give 1 second, not 2, so conversion truncates instead of rounding.
            Assert.Equal(1, FliProCamera.ConvertTimeToUnits(1999999, Units.units_secs));
            Assert.Equal(1500, FliProCamera.ConvertTimeToUnits(1500000, Units.units_mSecs));
            // Clock strings carry three fractional digits for milliseconds and seconds but six for
            // microseconds.
            Assert.Equal("00:00:00.600", FliProCamera.GetClockFromTime(600, Units.units_mSecs));
            // 3723 s is 1 h, 2 min and 3 s.
            Assert.Equal("01:02:03.000", FliProCamera.GetClockFromTime(3723, Units.units_secs));
            Assert.Equal("00:00:00.000250", FliProCamera.GetClockFromTime(250, Units.units_uSecs));
        }

        [Fact]
        public void ValidFilenameTakesLowestFreeNumber()
        {
            // A GUID-named directory keeps files from other runs from shifting the chosen number;
            // the finally block removes it recursively.
            string dir = Path.Combine(Path.GetTempPath(), "camtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Expected paths are joined with a backslash, so these asserts hold only with
                // Windows separators.
                Assert.Equal(dir + "\\img1.raw", FliProCamera.GetValidFilename(dir, "img", ".raw"));
                // img1, img2 and img4 take numbers, while imgX.raw has no number and img3.bin
                // another extension, so neither blocks 3 and the lowest free number is 3.
                foreach (string name in new[] { "img1.raw", "img2.raw", "img4.raw", "imgX.raw", "img3.bin" })
                {
                    File.WriteAllText(Path.Combine(dir, name), "");
                }
                Assert.Equal(dir + "\\img3.raw", FliProCamera.GetValidFilename(dir, "img", ".raw"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void MergeSettingsSurviveNVStorageRoundTrip()
        {
            // Every list gets one entry and each NV count is set to match, so the byte image
            // carries each kind of record once.
            var source = new MemoryNVCamera();
            source.NVADUsPerElectron = 2.5;
            source.NVGainRatio = 16.25;
            source.FactoryElectronsPerCountHighGainList.Add(new FliProCamera.ElectronsPerCountClass(0, 0.125));
            source.FactoryElectronsPerCountLowGainList.Add(new FliProCamera.ElectronsPerCountClass(0, 1.75));
            source.MergeLineOffsetList.Add(new FliProCamera.MergeLineOffsetClass(3800, 120, 90, 0, 0, 14.32, -10, 1900, 5, 2000, 20.5, 2100));
            source.FactoryMergeLineOffsetList.Add(new FliProCamera.MergeLineOffsetClass(3000, 100, 80, 0, 0, 12.5, -12.25, 1800, 4, 1850, 19, 1990));
            source.NVNumberOfElectronsPerCountHighGains = 1;
            source.NVNumberOfElectronsPerCountLowGains = 1;
            source.NVNumberOfMergeLineOffsets = 1;
            source.NVNumberOfFactoryMergeLineOffsets = 1;
            source.NVSubframeSaved = true;
            source.NVSubframeXOffset = 16;
            source.NVSubframeWidth = 1024;
            byte[] bytes = source.GetByteArray();

            // header: magic number, total length and version 4, most significant byte first
            Assert.Equal(new byte[] { 0x4D, 0x65, 0x74, 0x61 }, bytes[0..4]);
            // Bytes 4 and 5 hold the total length high byte first; a 300-byte image would read
            // 0x01, 0x2C.
            Assert.Equal(bytes.Length, (bytes[4] << 8) | bytes[5]);
            Assert.Equal(new byte[] { 0, 4 }, bytes[6..8]);
            Assert.Equal(new byte[] { 0, 0, 0x3F, 0x7A }, bytes[16..20]); // 16.25 * 1000 = 16250

            var target = new MemoryNVCamera { NV = bytes };
            // Gain tables are built before the stored settings are read, in the order the asserts
            // below rely on.
            target.SetDefaultGainTables();
            target.ReadDefaultMergeSettings();

            Assert.Equal(2.5, target.NVADUsPerElectron);
            Assert.Equal(0.125, target.ActiveElectronsPerCountHigh);
            Assert.Equal(1.75, target.ActiveElectronsPerCountLow);
            FliProCamera.MergeLineOffsetClass user = Assert.Single(target.MergeLineOffsetList);
            Assert.Equal(3800, user.HighLowThreshold);
            Assert.Equal(120u, user.BlackLevelHigh);
            Assert.Equal(14.32, user.GainRatio);
            Assert.Equal(20.5, user.Temperature3);
            Assert.Equal(2100, user.LineOffset3);
            Assert.Equal(-12.25, Assert.Single(target.FactoryMergeLineOffsetList).Temperature1);
            // With a user line-offset entry present, GainRatio takes that entry's 14.32 rather
            // than the stored 16.25; the next fact shows 16.25 when only factory entries exist.
            Assert.Equal(14.32, target.GainRatio);
            Assert.True(target.NVSubframeSaved);
            Assert.Equal(16, target.NVSubframeXOffset);
            Assert.Equal(1024, target.NVSubframeWidth);
        }

        [Fact]
        public void StorageWithOnlyFactoryLineOffsetsIsReadAndKept()
        {
            var source = new MemoryNVCamera();
            source.NVGainRatio = 16.25;
            source.FactoryMergeLineOffsetList.Add(new FliProCamera.MergeLineOffsetClass(3000, 100, 80, 0, 0, 12.5, -12.25, 1800, 4, 1850, 19, 1990));
            source.NVNumberOfFactoryMergeLineOffsets = 1;
            byte[] bytes = source.GetByteArray();

            var target = new MemoryNVCamera { NV = bytes };
            target.SetDefaultGainTables();
            target.ReadDefaultMergeSettings();

            // Reading storage that holds only factory offsets must leave NV byte for byte as
            // written, so it is not rewritten.
            Assert.Equal(bytes, target.NV);
            Assert.Single(target.FactoryMergeLineOffsetList);
            Assert.Equal(16.25, target.GainRatio);
        }

        [Fact]
        public void AFailedNVReadLeavesTheStoredCalibration()
        {
            // The bytes of a default camera serve as the stored calibration.
            byte[] stored = new MemoryNVCamera().GetByteArray();
            var camera = new MemoryNVCamera { NV = stored, ReadFails = true };

            // The test does not catch, so neither this read nor the factory restore lets the read
            // failure escape, and NV stays unchanged after both.
            camera.ReadDefaultMergeSettings();
            Assert.Equal(stored, camera.NV);
            camera.RestoreMergeSettingsFromFactoryDefaults();
            Assert.Equal(stored, camera.NV);
        }

        [Fact]
        public void RebuildingGainTablesKeepsTheSelectedPairsMergeValues()
        {
            var source = new MemoryNVCamera();
            // The factory pair sits at indices 5,5 with gain ratio 12.5 and line offset 1800; the
            // user pair at 7,7 carries 14.32.
            source.FactoryMergeLineOffsetList.Add(new FliProCamera.MergeLineOffsetClass(3000, 100, 80, 5, 5, 12.5, -10, 1800, 5, 1850, 20, 1990));
            source.MergeLineOffsetList.Add(new FliProCamera.MergeLineOffsetClass(3800, 120, 90, 7, 7, 14.32, -10, 1900, 5, 2000, 20, 2100));
            source.NVNumberOfFactoryMergeLineOffsets = 1;
            source.NVNumberOfMergeLineOffsets = 1;

            var camera = new MemoryNVCamera { NV = source.GetByteArray() };
            // After the rebuild, the selected indices and active values come from the factory
            // entry, while the user entry's ratio lands only in table cell [7,7].
            camera.UpdateDefaultGainTablesKepler4040();

            Assert.Equal(new[] { 5, 5 }, new[] { camera.HighGainIndex, camera.LowGainIndex });
            Assert.Equal(12.5, camera.GainRatio);
            Assert.Equal(1800, camera.LineOffset1);
            Assert.Equal(14.32, camera.GainOffsetPairArray[7, 7].gainRatio);
        }

        [Fact]
        public void EveryCameraOffersItsGrabChoicesAndAnOpenedFileKeepsTheSaveFormats()
        {
            // The grab title looks the frame type up in FliFrameTypeList; a camera without the
            // lists stopped the program on its first Grab.
            var camera = new FliProCamera();
            Assert.Contains(camera.FliFrameTypeList, x => x.Value == camera.FrameType);
            // Exactly three count choices, in this order.
            Assert.Equal(new[] { FliPro.FliFrameCount.SINGLE, FliPro.FliFrameCount.MULTIPLE, FliPro.FliFrameCount.CONTINUOUS },
                camera.FliFrameCountList.Select(x => x.Value));

            camera.IsSaveExposureToFITFileChecked = true;
            camera.UseMergedImageChecked = true;
            var fromFile = new FliProCamera();
            // Save-format flags follow the source camera, including TIFF staying false as it was
            // there.
            fromFile.CopyCameraProperties(camera);
            Assert.True(fromFile.IsSaveExposureToFITFileChecked);
            Assert.True(fromFile.UseMergedImageChecked);
            Assert.False(fromFile.IsSaveExposureToTIFFFileChecked);
        }

        [Fact]
        public void CustomROIIsTheImageAreaAndGetSaveMoveIt()
        {
            var camera = new MemoryNVCamera();
            // FliRectangleWH takes x, y, width, height.
            camera.ImageAreaWH = new FliPro.FliRectangleWH(10, 20, 300, 400);
            Assert.Equal(new[] { 10, 20, 300, 400 }, new[] { camera.ImageUpperLeftX, camera.ImageUpperLeftY, camera.ImageWidth, camera.ImageHeight });
            camera.ImageWidth = 100;
            // FliRectangle holds inclusive corners: 10 + 100 - 1 = 109 and 20 + 400 - 1 = 419.
            Assert.Equal(new FliPro.FliRectangle(10, 20, 109, 419), camera.ImageArea);

            // The saved ROI, with the width already cut to 100, comes back after the area is
            // overwritten with 2048 by 2048.
            camera.SaveCustomROI();
            camera.ImageAreaWH = new FliPro.FliRectangleWH(0, 0, 2048, 2048);
            camera.GetCustomROI();
            Assert.Equal(new FliPro.FliRectangleWH(10, 20, 100, 400), camera.ImageAreaWH);
        }

        [Fact]
        public void FactoryStartupWithNoOtherRegistersGetsAnEmptyArray()
        {
            // The conversion is private and static in NativeMethods, so it is looked up with
            // NonPublic and Static flags.
            var marshal = typeof(FliPro).Assembly.GetType("DrataNo.NativeMethods").GetMethod("MarshalStartupToManaged",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            object[] args = { new FliPro.MFENG_CAMSTARTUP(), new FliPro.CSFENG_CAMSTARTUP() };
            // Invoke writes by-reference arguments back into args, which is why args[1] is read
            // afterwards; a default startup with no other registers yields an empty array, not
            // null.
            marshal.Invoke(null, args);
            Assert.Empty(((FliPro.CSFENG_CAMSTARTUP)args[1]).pOtherRegs);
        }

        [Fact]
        public void FactoryModeReadBeforeTheCapabilitiesConvertsWithoutADACGrid()
        {
            var marshal = typeof(FliPro).Assembly.GetType("DrataNo.NativeMethods").GetMethod("MarshalModeToManaged",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // Unmanaged memory for one DAC entry whose pointer goes into the native mode
            // structure.
            IntPtr dac = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
            try
            {
                System.Runtime.InteropServices.Marshal.StructureToPtr(new FliPro.MFENG_CFGIMAGEDAC { uiChannel = 0, uiValue = 300 }, dac, false);
                var mode = new FliPro.MFENG_CFGMODES { iLowGainIndex = 2, uiNumDACImage1 = 1, dacImage1 = dac };
                object[] args = { mode, new FliPro.CSFENG_CFGMODES() };
                marshal.Invoke(null, args);
                var converted = (FliPro.CSFENG_CFGMODES)args[1];
                Assert.Equal(2, converted.iLowGainIndex);
                Assert.Equal(1u, converted.uiNumDACImage1);
                // Converted before the capabilities are read, the count 1 passes through but no
                // managed DAC array is built.
                Assert.Null(converted.dacImage1);
            }
            finally
            {
                // Unmanaged memory is not collected, so it is freed in finally even when an assert
                // fails.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(dac);
            }
        }
    }
}
