/*
 * Checks two MainWindowViewModel members: SaveBINFile writes a frame's raw bytes only into a file
 * that does not exist yet, and GetValidFilename picks the lowest free numbered name in a folder.
 */
using System;
using System.IO;
using DraroTec.ViewModel;
using Xunit;

namespace GalroLor.Tests
{
    public class DraroTecTests
    {
        // The sample joins folder and name with a Windows separator; on Linux that names a file beside the folder.
        static string Folder(out string prefix)
        {
            // A fresh folder per call, so files left by other runs cannot change the chosen name.
            string folder = Path.Combine(Path.GetTempPath(), "rcd" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            prefix = folder + "\\";
            return folder;
        }

        [Fact]
        public void RcdFileGetsFrameBytesAndIsNeverOverwritten()
        {
            var vm = new MainWindowViewModel();
            string folder = Folder(out string prefix);
            // In an empty folder the unnumbered name comes first.
            Assert.Equal(prefix + "RCDData_.rcd", vm.GetValidFilename(folder, "RCDData_", ".rcd"));

            var frame = new MainWindowViewModel.FliFrame(4) { IsValid = true };
            frame.RawData = new byte[] { 1, 2, 3, 4 };
            string name = Path.Combine(folder, "RCDData_.rcd");
            vm.SaveBINFile(frame, name);
            Assert.Equal(frame.RawData, File.ReadAllBytes(name));

            vm.SaveBINFile(new MainWindowViewModel.FliFrame(2), name);   // CreateNew: an existing file is kept
            Assert.Equal(frame.RawData, File.ReadAllBytes(name));
        }

        [Fact]
        public void ValidFilenameTakesLowestFreeNumberAndSkipsUnnumberedNames()
        {
            var vm = new MainWindowViewModel();
            string folder = Folder(out string prefix);
            foreach (string f in new[] { "RCDData_.rcd", "RCDData_1.rcd", "RCDData_3.rcd", "RCDData_x.rcd" })
                File.WriteAllText(Path.Combine(folder, f), "");
            // The unnumbered name, 1 and 3 are taken, so 2 is the lowest free number; the x name
            // carries no number and fills no slot.
            Assert.Equal(prefix + "RCDData_2.rcd", vm.GetValidFilename(folder, "RCDData_", ".rcd"));
        }
    }
}
