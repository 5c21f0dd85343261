using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using DrataNo;
using Xunit;

namespace GalroLor.Tests
{
    public class ManagerTests
    {
        /// <summary>
        /// The manager's constructor stops at the USB monitor here (WMI is Windows only); what it
        /// sets up before that - tool settings, device lists, a camera that is not connected - is
        /// in place, on an object that is not the singleton.
        /// </summary>
        private static FliProCameraManager NewManager()
        {
            // Running the constructor on an object made without it keeps every field it set before
            // throwing. The exception arrives wrapped in TargetInvocationException.
            var manager = (FliProCameraManager)RuntimeHelpers.GetUninitializedObject(typeof(FliProCameraManager));
            ConstructorInfo ctor = typeof(FliProCameraManager).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            var e = Assert.Throws<TargetInvocationException>(() => ctor.Invoke(manager, null));
            Assert.IsType<PlatformNotSupportedException>(e.InnerException);
            return manager;
        }

        private static int[] Orders(FliProCameraManager m)
        {
            // The orders are listed alphabetically by part. The expected arrays below follow this
            // sequence, so adding a part changes every one of them.
            return new[] { m.BinningOrder, m.CameraModelOrder, m.DateOrder, m.DiagRoutineOrder, m.ExposureTimeOrder,
                m.ExposureTimeCameraOrder, m.FrameNumberOrder, m.FrameTypeOrder, m.GainOrder, m.MeanOrder, m.ModeOrder,
                m.SensorTemperatureOrder, m.SerialNumberOrder };
        }

        [Fact]
        public void FileNameOrderComesFromSettingsAndShiftsWhenAPartMoves()
        {
            var m = NewManager();
            m.ToolSettings.GainOrder = 1; // every other order is 0 in the file: its default place
            m.PopulateFileNameArrayWithToolSettings();
            // Gain takes place 1, and the twelve parts left at 0 fill places 2 to 13 in the listed
            // sequence.
            Assert.Equal(new[] { 2, 3, 4, 5, 6, 7, 8, 9, 1, 10, 11, 12, 13 }, Orders(m));

            m.BinningOrder = 5; // moving later pulls the parts in between one place forward
            Assert.Equal(new[] { 5, 2, 3, 4, 6, 7, 8, 9, 1, 10, 11, 12, 13 }, Orders(m));
            // Moving a part earlier pushes every part between its new and old place back by one:
            // Gain goes from 1 to 2, Binning from 5 to 6.
            m.SerialNumberOrder = 1;
            Assert.Equal(new[] { 6, 3, 4, 5, 7, 8, 9, 10, 2, 11, 12, 13, 1 }, Orders(m));
        }

        [Fact]
        public void ExposureSliderSnapsFinerForShortTimes()
        {
            var m = NewManager();
            long[] times = { 7, 55, 57, 95, 100, 999, 1000, 9999, 12500, 500000 };
            // Positions are not linear in time. 55 and 57 share position 19, 999 to 1000 moves one
            // position, and 9999 to 12500 moves only three.
            Assert.Equal(new long[] { 7, 19, 19, 27, 29, 118, 119, 208, 211, 299 }, times.Select(m.UpdateExposureTimeSlider));
        }

        [Fact]
        public void ProgressBarHidesAtItsMaximumUnlessAContinuousRoutineRuns()
        {
            var m = NewManager();
            m.SetStatusProgress(2);
            m.StatusProgressIncrement(true);
            Assert.True(m.StatusProgressVisible);
            // These two increments go past the maximum of 2. The value stays at 2 and the bar
            // hides.
            m.StatusProgressIncrement(true);
            m.StatusProgressIncrement(true);
            Assert.False(m.StatusProgressVisible);
            Assert.Equal(2, m.StatusProgressValue);
            Assert.Equal(2, m.ActualStatusProgressValue);

            // While a continuous routine runs, reaching the maximum of 1 leaves the bar shown.
            m.TestRoutineActive = true;
            m.TestRoutineActiveContinuous = true;
            m.SetStatusProgress(1);
            m.StatusProgressIncrement(true);
            Assert.True(m.StatusProgressVisible);
        }

        [Fact]
        public void GeneratedCamerasAreListedOnceAndChosenByIndex()
        {
            var m = NewManager();
            FliProCamera ramp = m.CreateGeneratedCamera("Ramp");
            // Asking again for the same name returns the listed camera instead of adding another.
            Assert.Same(ramp, m.CreateGeneratedCamera("Ramp"));
            FliProCamera bars = m.CreateGeneratedCamera("Bars");
            Assert.Equal(2, m.AvailableCameraCount);
            Assert.True(m.AvailableCameras[1].IsGeneratedBitmap);

            Assert.Same(bars, m.GetFliProCamera("Bars"));
            Assert.Same(bars, m.FindCamera(FliPro.CameraType.GENERATED, false, 2));
            Assert.Null(m.FindCamera(FliPro.CameraType.GENERATED, true));

            // ActiveIndex points into AvailableCameras, and the display camera follows the active
            // one.
            m.ActiveIndex = 1;
            Assert.Same(bars, m.ActiveCamera);
            Assert.Same(bars, m.DisplayCamera);
        }

        [Fact]
        public void SettingsFileKeepsChangesAndDefaultsWhatItLacks()
        {
            var serializer = new XmlSerializer(typeof(FliProToolSettings));
            // StopOnError is set to false, against the true that the older file below gets. The
            // round trip therefore shows that written values win over defaults.
            var settings = new FliProToolSettings { RawFilePath = @"C:\Frames", HighGainIndex = 7, MainWindowState = 0, StopOnError = false };
            var file = new StringWriter();
            serializer.Serialize(file, settings);
            var back = (FliProToolSettings)serializer.Deserialize(new StringReader(file.ToString()));
            Assert.Equal(@"C:\Frames", back.RawFilePath);
            Assert.Equal(7, back.HighGainIndex);
            Assert.Equal(0, back.MainWindowState);
            Assert.False(back.StopOnError);

            // XmlSerializer sets only the elements present, so everything else keeps the value the
            // parameterless constructor gives.
            var older = (FliProToolSettings)serializer.Deserialize(new StringReader(
                "<FliProToolSettings><RawFilePath>D:\\Old</RawFilePath></FliProToolSettings>"));
            Assert.Equal("D:\\Old", older.RawFilePath);
            Assert.True(older.StopOnError);
            // Comparing against a fresh instance keeps the test from hard-coding the default
            // width.
            Assert.Equal(new FliProToolSettings().MainWindowWidth, older.MainWindowWidth);
        }
    }
}
