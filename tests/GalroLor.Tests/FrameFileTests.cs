using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using DrataNo;
using Xunit;

namespace GalroLor.Tests
{
    public class FrameFileTests
    {
        /// <summary>
        /// Frame metadata takes the camera manager singleton when it is built; here that is a manager
        /// whose constructor did not run (its USB monitor needs WMI), put in place for the call only.
        /// </summary>
        private static T WithManager<T>(Func<T> call)
        {
            FieldInfo instance = typeof(FliProCameraManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
            instance.SetValue(null, RuntimeHelpers.GetUninitializedObject(typeof(FliProCameraManager)));
            try
            {
                return call();
            }
            finally
            {
                instance.SetValue(null, null);
            }
        }

        [Fact]
        public void Version1MetadataKeepsEachFilterWheelFlagThroughSaveAndLoad()
        {
            // a version 1 block as a camera sends it: magic number, length 156, version 1
            byte[] block = new byte[FliProFrameMetadata.META_DATA_LENGTH_VERSION_1];
            new byte[] { 0x4D, 0x65, 0x74, 0x61, 0x00, 0x9C, 0x00, 0x01 }.CopyTo(block, 0);

            FliProFrameMetadata loaded = WithManager(() =>
            {
                var metadata = new FliProFrameMetadata(block, FliPro.CameraType.FILE);
                metadata.IsCorrectedFrame = false;
                metadata.IsFilterWheel1Used = false;
                metadata.IsFilterWheel2Used = true;
                return new FliProFrameMetadata(metadata.GetByteArray(), FliPro.CameraType.FILE);
            });

            Assert.Equal(1, loaded.MetadataVersion);
            Assert.False(loaded.IsFilterWheel1Used);
            Assert.True(loaded.IsFilterWheel2Used);
            Assert.False(loaded.IsCorrectedFrame);
        }

        [Fact]
        public void FitsFileStoresTheImageModeAsTheNumberItIsReadBackAs()
        {
            var camera = new FliProCamera { SerialNumber = "SN1" };
            camera.SetDefaultGainTables();
            var frame = (FliFrame)RuntimeHelpers.GetUninitializedObject(typeof(FliFrame));
            typeof(FliFrame).GetProperty("Camera").SetValue(frame, camera);
            frame.CameraID = "SN1";
            frame.ImageMode = FliFrame.FliImageMode.HDR;
            frame.FrameAreaWHTotal = new FliPro.FliRectangleWH(0, 0, 2, 2);
            frame.LowGainDummyPixelArray = new ushort[4];
            frame.FrameMetaData = (FliProFrameMetadata)RuntimeHelpers.GetUninitializedObject(typeof(FliProFrameMetadata));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".fits");
            try
            {
                WithManager(() =>
                {
                    typeof(FliProCameraManager).GetProperty("AvailableCameras").SetValue(FliProCameraManager.Instance,
                        new ObservableCollection<FliProCameraManager.FliProCameraListEntry> { new FliProCameraManager.FliProCameraListEntry(camera) });
                    FITSImageProcessing.SaveFitsFile(path, frame, FliFrame.FliImageType.LowGain);
                    return 0;
                });
                using (FileStream stream = File.OpenRead(path))
                {
                    Assert.Equal((int)FliFrame.FliImageMode.HDR, new nom.tam.fits.Fits(stream).ReadHDU().Header.GetIntValue("CAM-MODE"));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
