/*
 * Lets the tester pick input files and output folders through Windows Forms dialogs. It builds
 * numbered file names that do not collide with files already on disk, runs a filter-wheel capture
 * sequence, and exposes bindable settings for the test routines. Each dialog takes its starting
 * folder from fliProCameraManager.ToolSettings. On an accepted choice it stores the result in a
 * view-model property, writes a directory derived from it back into ToolSettings, then calls
 * UpdateToolSettings(true). FilterWheelSequence drives the camera through GrabImage, which blocks
 * by polling until each frame is done, and it sets routineActive and FilterWheelContinuous at the
 * start and clears them at the end. The remaining properties wrap backing fields through SetValue,
 * and several also raise change notification for a matching tooltip property.
 */
using CalteBex.Mvvm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Builds a path in the given folder from the base name plus the lowest positive integer
        /// that no matching file already uses. For example, path "C:\out", filename "dark" and
        /// extension ".raw", with dark1.raw, dark2.raw and dark4.raw present, gives
        /// "C:\out\dark3.raw". The extension must include its dot because it is appended as is, and
        /// the folder is joined with a literal backslash.
        /// </summary>
        private string GetValidFilename(string path, string filename, string extension)
        {
            // The replaced name is used both in the search pattern and in the returned name, so an
            // input such as "run:1" is searched and numbered as "run_1".
            filename = filename.Replace(":", "_");

            string BaseFileName = filename;

            DirectoryInfo Dir = new DirectoryInfo(path);

            // The wildcard pattern matches files that start with the base name and end with the
            // extension, so the text between the two is the candidate number.
            FileInfo[] files = Dir.GetFiles(filename + "*" + extension); //Getting file which are relveant to this file name.

            List<int> FileNum = new List<int>();

            for (int i = 0; i < files.Length; i++)
            {
                // Slices out the text between base name and extension. For "dark12.raw" with base
                // "dark" (4 characters) and ".raw" (4 characters), the start is 4 and the length
                // is 10 - 8 = 2, giving "12".
                string FileNumString = files[i].Name.Substring(filename.Length, files[i].Name.Length - (filename.Length + extension.Length));

                // An exact match such as "dark.raw" leaves an empty middle and is skipped, so it
                // claims no number.
                if (!String.IsNullOrEmpty(FileNumString))
                {
                    try
                    {
                        // A non-numeric middle such as "_old" makes Convert.ToInt32 throw, and the
                        // empty catch drops that file so it never blocks a number. Leading zeros
                        // parse, so "dark007.raw" reserves 7.
                        FileNum.Add(Convert.ToInt32(FileNumString));
                    }
                    catch { }
                }
            }

            //Getting the next number available for the filename.
            int Number = 1;
            // Counts upward from 1 until it finds a number that is not in the list, so gaps are
            // reused. With dark1, dark2 and dark4 present, the result is 3, not 5. Parsed values
            // of zero or below never block anything, because the search starts at 1.
            while (FileNum.Contains(Number))
            {
                Number++;
            }

            return path + "\\" + BaseFileName + Number.ToString() + extension;
        }

        /// <summary>
        /// Uses the same numbering as GetValidFilename, but takes the folder and base name from a
        /// full path. For example, "C:\img\flat.fits" with ".fits" and no flat&lt;n&gt;.fits files
        /// present gives "C:\img\flat1.fits". The extension argument replaces the one in totalname
        /// for both the search and the result, and colons are not replaced here.
        /// </summary>
        private string GetValidImageFilename(string totalname, string extension)
        {
            string path = Path.GetDirectoryName(totalname);

            DirectoryInfo Dir = new DirectoryInfo(path);

            // Only the last extension is removed, so "a.b.fits" yields the base name "a.b", and
            // numbering continues as "a.b1.fits", "a.b2.fits" and so on.
            string filename = Path.GetFileNameWithoutExtension(totalname);

            FileInfo[] files = Dir.GetFiles(filename + "*" + extension); //Getting file which are relveant to this file name.

            List<int> FileNum = new List<int>();

            for (int i = 0; i < files.Length; i++)
            {
                // The number is read from the text after the base name and before the extension,
                // so "flat10.fits" reserves 10, while "flat.fits" and "flat_x.fits" reserve
                // nothing.
                string FileNumString = files[i].Name.Substring(filename.Length, files[i].Name.Length - (filename.Length + extension.Length));

                if (!String.IsNullOrEmpty(FileNumString))
                {
                    try
                    {
                        FileNum.Add(Convert.ToInt32(FileNumString));
                    }
                    catch { }
                }
            }

            //Getting the next number available for the filename.
            int Number = 1;
            while (FileNum.Contains(Number))
            {
                Number++;
            }

            return path + "\\" + filename + Number.ToString() + extension;
        }

        #region Browser Operations

        /// <summary>
        /// Lets the user pick one file, accepting any extension despite the "Raw files" label. On
        /// OK it sets BaseFile and records its folder as the shared open directory; on cancel
        /// neither changes.
        /// </summary>
        public void OpenBaseFile()
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Select Base File";
                ofd.CheckFileExists = true;
                ofd.Filter = "Raw files (*.*)|*.*";
                ofd.Multiselect = false;
                // OpenFileDirectory is shared with most other open dialogs here, so this dialog
                // starts in the folder last chosen through any of them. RestoreDirectory puts the
                // process working directory back after the dialog closes.
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    BaseFile = ofd.FileName;
                    fliProCameraManager.ToolSettings.OpenFileDirectory = System.IO.Path.GetDirectoryName(BaseFile);
                    // Saves the changed setting; every call in this file passes true.
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
        }

        /// <summary>
        /// Returns the chosen paths joined with ';', such as "C:\b\bias1.raw;C:\b\bias2.raw", or
        /// String.Empty if the dialog is cancelled. The remembered directory is taken from the
        /// first selected file only.
        /// </summary>
        public String OpenBiasFileList()
        {
            string filelist = String.Empty;

            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Bias Image File List";
                ofd.CheckFileExists = true;
                ofd.Filter = "All Files (*.*)|*.*";
                ofd.Multiselect = true;
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    filelist = string.Join(";", ofd.FileNames);
                    fliProCameraManager.ToolSettings.OpenFileDirectory = System.IO.Path.GetDirectoryName(ofd.FileNames[0]);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
            return filelist;
        }

        /// <summary>
        /// isFileA chooses both the title suffix and the target property: true fills ImageFileA and
        /// false fills ImageFileB. The other property is left as it was.
        /// </summary>
        public void OpenDarkFrameUniformityFile(bool isFileA)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Stacked Frame File " + (isFileA ? "A" : "B");
                ofd.CheckFileExists = true;
                ofd.Filter = "All Files (*.*)|*.*";
                ofd.Multiselect = false;
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (isFileA) ImageFileA = ofd.FileName; else ImageFileB = ofd.FileName;
                    fliProCameraManager.ToolSettings.OpenFileDirectory = System.IO.Path.GetDirectoryName(ofd.FileName);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
        }

        /// <summary>
        /// Works like OpenBiasFileList, but also requires at least one name before reading
        /// FileNames[0]. Here the directory is saved before the list is joined, and cancel returns
        /// String.Empty.
        /// </summary>
        public String OpenFileList()
        {
            string filelist = String.Empty;

            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Select File List";
                ofd.CheckFileExists = true;
                ofd.Filter = "All Files (*.*)|*.*";
                ofd.Multiselect = true;
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK && ofd.FileNames.Length > 0)
                {
                    fliProCameraManager.ToolSettings.OpenFileDirectory = System.IO.Path.GetDirectoryName(ofd.FileNames[0]);
                    fliProCameraManager.UpdateToolSettings(true);
                    filelist = string.Join(";", ofd.FileNames);
                }
            }
            return filelist;
        }

        /// <summary>
        /// Reopens the same dialog until exactly two files are chosen or the user cancels. One or
        /// three files show a warning and loop back. On success, HighFiles becomes "first;second",
        /// and its setter refreshes the tooltip.
        /// </summary>
        public void OpenHighFileList()
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                bool GoodSelection = false;

                ofd.Title = "High Image Files - Select Two";
                ofd.Filter = "All Files (*.*)|*.*";
                ofd.Multiselect = true;
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;

                // GoodSelection ends the loop only after a valid pair has been stored, and the
                // else branch below breaks out on cancel.
                while (!GoodSelection)
                {
                    if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        if (ofd.FileNames.Length != 2)
                        {
                            System.Windows.MessageBox.Show("Please select two High Image files.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                        }
                        else
                        {
                            fliProCameraManager.ToolSettings.OpenFileDirectory = System.IO.Path.GetDirectoryName(ofd.FileNames[0]);
                            fliProCameraManager.UpdateToolSettings(true);
                            // Only the first two names are joined, and the list has exactly two at
                            // this point because of the length check above.
                            this.HighFiles = ofd.FileNames[0] + ";" + ofd.FileNames[1];
                            GoodSelection = true;
                        }
                    }
                    else
                    {
                        // Cancelling leaves HighFiles and the settings unchanged, even after
                        // earlier invalid attempts.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// An empty or null title gives "Select File List", and "Dark" gives "Select Dark File
        /// List". Cancel or an empty selection returns String.Empty.
        /// </summary>
        public string OpenImageFileList(string title = "")
        {
            // returns ';' char delimited string of .NET style compatible file names
            string filelist = String.Empty;

            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = string.IsNullOrEmpty(title) ? "Select File List" : "Select " + title + " File List";
                ofd.Filter = "All Files (*.*)|*.*";
                ofd.CheckFileExists = true;
                ofd.Multiselect = true;
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK && ofd.FileNames.Length > 0)
                {
                    fliProCameraManager.ToolSettings.OpenFileDirectory = System.IO.Path.GetDirectoryName(ofd.FileNames[0]);
                    fliProCameraManager.UpdateToolSettings(true);
                    filelist = string.Join(";", ofd.FileNames);
                }
            }
            return filelist;
        }

        /// <summary>
        /// Uses the same two-file loop as OpenHighFileList, but fills NormalFiles, whose setter
        /// refreshes NormalFilePathTextBoxToolTip.
        /// </summary>
        public void OpenNormalFileList()
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                bool GoodSelection = false;

                ofd.Title = "Normal Image Files - Select Two";
                ofd.Filter = "All Files (*.*)|*.*";
                ofd.Multiselect = true;

                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;

                while (!GoodSelection)
                {
                    if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        if (ofd.FileNames.Length != 2)
                        {
                            System.Windows.MessageBox.Show("Please select two Normal Image files.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                        }
                        else
                        {
                            fliProCameraManager.ToolSettings.OpenFileDirectory = System.IO.Path.GetDirectoryName(ofd.FileNames[0]);
                            fliProCameraManager.UpdateToolSettings(true);
                            this.NormalFiles = ofd.FileNames[0] + ";" + ofd.FileNames[1];
                            GoodSelection = true;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// CheckFileExists is false, so a typed name for a file that does not exist yet is
        /// accepted. The csv filter is listed first, so it is the default. The dialog starts from
        /// OpenFileDirectory, but the chosen folder is written to ToolSettings.PixelCSVFile.
        /// </summary>
        public void OpenPixelCSVFile()
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Select Pixel File";
                ofd.CheckFileExists = false;
                ofd.Filter = "csv files (*.csv)|*.csv|All Files (*.*)|*.*";
                ofd.Multiselect = false;
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    PixelCSVFile = ofd.FileName;
                    fliProCameraManager.ToolSettings.PixelCSVFile = System.IO.Path.GetDirectoryName(PixelCSVFile);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
        }

        /// <summary>
        /// Uses its own remembered folder, RegionDefinitionFilePath, for both the start location
        /// and the saved directory, so it does not affect the shared open directory. Only .csv
        /// files are listed.
        /// </summary>
        public void OpenRegionDefinitionFile()
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Region Definition CSV File";
                ofd.CheckFileExists = true;
                ofd.Filter = "csv files (*.csv)|*.csv";
                ofd.Multiselect = false;
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.RegionDefinitionFilePath;
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The RegionDefinitionFile setter also raises
                    // RegionInputFilePathTextBoxToolTip when the value changes.
                    RegionDefinitionFile = ofd.FileName;
                    fliProCameraManager.ToolSettings.RegionDefinitionFilePath = System.IO.Path.GetDirectoryName(RegionDefinitionFile);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
        }

        /// <summary>
        /// General single-file picker. It returns the chosen path, or String.Empty on cancel, and
        /// updates the shared open directory only on OK.
        /// </summary>
        public String OpenSingleFile(string Title)
        {
            string filename = String.Empty;

            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = Title;
                ofd.CheckFileExists = true;
                ofd.Filter = "All Files (*.*)|*.*";
                ofd.Multiselect = false;
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    filename = ofd.FileName;
                    fliProCameraManager.ToolSettings.OpenFileDirectory = System.IO.Path.GetDirectoryName(filename);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
            return filename;
        }

        /// <summary>
        /// Fills StackedFrameSourceFile, whose setter refreshes StackedSourceFileTextBoxToolTip,
        /// and records the folder in the shared open directory.
        /// </summary>
        public void OpenStackedFrameSourceFile()
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Source File";
                ofd.CheckFileExists = true;
                ofd.Filter = "All Files (*.*)|*.*";
                ofd.Multiselect = false;
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    StackedFrameSourceFile = ofd.FileName;
                    fliProCameraManager.ToolSettings.OpenFileDirectory = System.IO.Path.GetDirectoryName(StackedFrameSourceFile);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
        }

        /// <summary>
        /// Same pattern as OpenBaseFile, but fills SubtractFile, whose setter refreshes
        /// SubtractFilePathTextBoxToolTip.
        /// </summary>
        public void OpenSubtractFile()
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Select Subtract File";
                ofd.CheckFileExists = true;
                ofd.Filter = "Raw files (*.*)|*.*";
                ofd.Multiselect = false;
                ofd.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SubtractFile = ofd.FileName;
                    fliProCameraManager.ToolSettings.OpenFileDirectory = System.IO.Path.GetDirectoryName(SubtractFile);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
        }

        /// <summary>
        /// Folder picker that starts at ToolSettings.CsvFilePath and lets the user create a new
        /// folder. On OK, CSVFilePath gets the selected folder and the setting is updated before
        /// saving; on cancel nothing changes.
        /// </summary>
        public void OpenTargetCSVFolder(string title = "Target CSV Folder")
        {
            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.Description = title;
                fbd.ShowNewFolderButton = true;
                fbd.SelectedPath = fliProCameraManager.ToolSettings.CsvFilePath;

                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    CSVFilePath = fbd.SelectedPath;
                    fliProCameraManager.ToolSettings.CsvFilePath = System.IO.Path.GetDirectoryName(CSVFilePath);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
        }

        /// <summary>
        /// Same as OpenTargetCSVFolder, but for the final-run folder. It starts from
        /// ToolSettings.CSVFilePathFinalRun, and its property setter refreshes
        /// CSVFilePathFinalRunTextBoxToolTip.
        /// </summary>
        public void OpenTargetCSVFolderFinalRun(string title = "Target Final Run Folder")
        {
            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.Description = title;
                fbd.ShowNewFolderButton = true;
                fbd.SelectedPath = fliProCameraManager.ToolSettings.CSVFilePathFinalRun;

                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    CSVFilePathFinalRun = fbd.SelectedPath;
                    fliProCameraManager.ToolSettings.CSVFilePathFinalRun = System.IO.Path.GetDirectoryName(CSVFilePathFinalRun);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
        }

        #endregion Browser Operations

        #region Filter Wheel

        /// <summary>
        /// The setter copies each change into the manager's TestRoutineActiveContinuous whenever
        /// SetValue returns true, so the two flags move together. FilterWheelSequence sets it to
        /// true for frame modes without a count and back to false when the run ends.
        /// </summary>
        public bool FilterWheelContinuous
        {
            get
            {
                return _FilterWheelContinuous;
            }

            set
            {
                // Assigning the current value again makes SetValue return false, so the manager is
                // not written to twice.
                if (SetValue(ref _FilterWheelContinuous, value, nameof(FilterWheelContinuous)))
                {
                    fliProCameraManager.TestRoutineActiveContinuous = value;
                }
            }
        }

        /// <summary>
        /// The null test comes first, and || short-circuits, so IsConnected is never read on a
        /// missing wheel. Either failure shows a message and returns without moving the wheel.
        /// </summary>
        public void IncrementWheel_Click()
        {
            if (fliProCameraManager.ActiveFilterWheel == null || !fliProCameraManager.ActiveFilterWheel.IsConnected)
            {
                System.Windows.MessageBox.Show("Filter Wheel is not connected.");
                return;
            }

            fliProCameraManager.ActiveFilterWheel.IncrementWheel_Click();
        }

        /// <summary>
        /// Runs repeated grabs while the filter wheel steps through its sequence, reporting
        /// progress and a completion event. The call blocks until the run ends or the camera is
        /// aborted.
        /// </summary>
        private void FilterWheelSequence()
        {
            double baseTemp = 0.0;
            double cfTemp = 0.0;
            double ambientTemp = 0.0;

            // A second call while a run is active returns at once. The flag is set before the
            // wheel check so that the check and the run cannot overlap.
            if (routineActive) return;

            routineActive = true;

            if (fliProCameraManager.ActiveFilterWheel == null || !fliProCameraManager.ActiveFilterWheel.IsConnected)
            {
                System.Windows.MessageBox.Show("Filter Wheel is not connected.");
                // Clears the flag on the early exit so a later call can start once the wheel is
                // connected.
                routineActive = false;
                return;
            }

            // The number of grabs comes from the camera's frame mode. CONTINUOUS gives one grab,
            // and MULTIPLE gives MultipleFrameCount grabs, so a count of 5 yields five grabs and a
            // progress range of 5. Any other mode repeats until aborted.
            if (fliProCameraManager.ActiveCamera.FrameCountType == DrataNo.FliPro.FliFrameCount.CONTINUOUS)
            {
                CyclesCount = 1;
            }
            else if (fliProCameraManager.ActiveCamera.FrameCountType == DrataNo.FliPro.FliFrameCount.MULTIPLE ||
                     fliProCameraManager.ActiveCamera.FrameCountType == DrataNo.FliPro.FliFrameCount.MULTIPLE)
            {
                CyclesCount = fliProCameraManager.ActiveCamera.MultipleFrameCount;
            }
            else
            {
                // This also sets TestRoutineActiveContinuous on the manager through the property
                // setter; both are cleared again when the run ends.
                FilterWheelContinuous = true;
            }

            // The wheel's sequence list is set up before any frame is grabbed.
            fliProCameraManager.ActiveFilterWheel.SetFilterWheelSequenceList();

            fliProCameraManager.StatusProgressInitialize(true);
            // Continuous runs have no known length, so they use the fixed
            // CONTINUOUS_PROGRESS_BAR_COUNT range instead of the cycle count.
            fliProCameraManager.SetStatusProgress(FilterWheelContinuous ? CONTINUOUS_PROGRESS_BAR_COUNT : CyclesCount);

            fliProCameraManager.PublishStatus("Filter Wheel Sequence ... ", false);

            // i advances only in counted mode, so in continuous mode the condition stays true and
            // only an abort ends the loop.
            for (int i = 0; (i < CyclesCount || FilterWheelContinuous);)
            {
                // Abort is checked before and after each grab. An abort during the wait inside
                // GrabImage therefore stops the run without starting another capture.
                if (fliProCameraManager.ActiveCamera.IsAborted) break;

                // Each grab requests a CONTINUOUS frame count with the camera's current frame
                // type, exposure time and units. The returned frame and the temperatures are not
                // used by this loop.
                GrabImage(DrataNo.FliPro.FliFrameCount.CONTINUOUS, fliProCameraManager.ActiveCamera.FrameType, fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits, ref baseTemp, ref cfTemp, ref ambientTemp);
                if (fliProCameraManager.ActiveCamera.IsAborted) break;

                if (!FilterWheelContinuous)
                    i++;
            }

            // This clean-up runs after both a normal finish and an abort, because the loop exits
            // only through its condition or a break.
            fliProCameraManager.StatusProgressFinished();

            // Clearing the property also clears TestRoutineActiveContinuous on the manager through
            // the setter.
            FilterWheelContinuous = false;
            routineActive = false;
            // The completion event reports success as "not aborted" and passes null as its second
            // argument.
            fliProCameraManager.OnActiveJobCompleteAction(new DrataNo.FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
            fliProCameraManager.PublishStatus("Done.", true);
        }



        /// <summary>
        /// Applies the frame type, exposure time and units to the active camera, starts a grab,
        /// then blocks by polling. It first waits while IsCapturing is set, then waits until either
        /// the camera aborts or the last queued frame is captured and processed. Each poll sleeps
        /// CONTINUOUS_PROGRESS_BAR_COUNT milliseconds.
        /// </summary>
        private DrataNo.FliFrame GrabImage(DrataNo.FliPro.FliFrameCount frameCount, DrataNo.FliPro.FliFrameType frameType, Int64 exposureTimeValue, DrataNo.FliProCamera.ExposureUnits_Enum units, ref double baseTemp, ref double cfTemp, ref double ambientTemp)
        {
            fliProCameraManager.ActiveCamera.FrameType = frameType;
            // Temperatures are read into the caller's ref variables before the exposure starts, so
            // they describe conditions at the start of each grab.
            fliProCameraManager.ActiveCamera.GetTemperatures(ref ambientTemp, ref baseTemp, ref cfTemp);

            fliProCameraManager.ActiveCamera.ExposureTime = exposureTimeValue;
            fliProCameraManager.ActiveCamera.ExposureUnits = units;

            // Called with false before every grab.
            fliProCameraManager.SetStatusProgressTimer(false);

            // The two polling loops that follow stop the caller from grabbing again until this
            // frame is fully processed or the camera aborts.
            fliProCameraManager.ActiveCamera.GrabFrame(frameCount);

            while (fliProCameraManager.ActiveCamera.IsCapturing) Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);

            while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed) Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);

            // Returns the camera's latest frame even after an abort, so the result may not come
            // from this grab.
            return fliProCameraManager.ActiveCamera.GetLatestFrame();
        }

        #endregion Filter Wheel

        #region Validation of integers - values bounded in the xaml

        /// <summary>
        /// Plain bindable value; nameof keeps the notification name in step if the property is
        /// renamed.
        /// </summary>
        public int ADCRegsValidationValue
        {
            get
            {
                return _ADCRegsValidationValue;
            }

            set
            {
                SetValue(ref _ADCRegsValidationValue, value, nameof(ADCRegsValidationValue));
            }
        }

        public bool CalculatePRNUFile
        {
            get
            {
                return _CalculatePRNUFile;
            }

            set
            {
                SetValue(ref _CalculatePRNUFile, value, nameof(CalculatePRNUFile));
            }
        }

        public string CorrectedImageFilesFolder
        {
            get
            {
                return _CorrectedImageFilesFolder;
            }

            set
            {
                SetValue(ref _CorrectedImageFilesFolder, value, nameof(CorrectedImageFilesFolder));
            }
        }

        /// <summary>
        /// Besides its own notification, a change also raises CSVFilePathFinalRunTextBoxToolTip so
        /// a bound tooltip shows the new folder; OpenTargetCSVFolderFinalRun sets this property.
        /// </summary>
        public string CSVFilePathFinalRun
        {
            get
            {
                return _CSVFilePathFinalRun;
            }

            set
            {
                if (SetValue(ref _CSVFilePathFinalRun, value, nameof(CSVFilePathFinalRun)))
                {
                    OnPropertyChanged(nameof(CSVFilePathFinalRunTextBoxToolTip));
                }
            }
        }

        public int ExposureIndexApplyTo
        {
            get
            {
                return _ExposureIndexApplyTo;
            }

            set
            {
                SetValue(ref _ExposureIndexApplyTo, value, nameof(ExposureIndexApplyTo));
            }
        }

        public int ExposureIndexHigh
        {
            get
            {
                return _ExposureIndexHigh;
            }

            set
            {
                SetValue(ref _ExposureIndexHigh, value, nameof(ExposureIndexHigh));
            }
        }

        public int ExposureIndexLow
        {
            get
            {
                return _ExposureIndexLow;
            }

            set
            {
                SetValue(ref _ExposureIndexLow, value, nameof(ExposureIndexLow));
            }
        }

        /// <summary>
        /// A change also raises ExposureInputFilePathTextBoxToolTip, and assigning the same value
        /// again raises neither notification.
        /// </summary>
        public string ExposureInputFile
        {
            get
            {
                return _ExposureInputFile;
            }

            set
            {
                if (SetValue(ref _ExposureInputFile, value, nameof(ExposureInputFile)))
                {
                    OnPropertyChanged(nameof(ExposureInputFilePathTextBoxToolTip));
                }
            }
        }

        public bool ExposuresAsLEDOnTime
        {
            get
            {
                return _ExposuresAsLEDOnTime;
            }

            set
            {
                SetValue(ref _ExposuresAsLEDOnTime, value, nameof(ExposuresAsLEDOnTime));
            }
        }

        /// <summary>
        /// Stored as given; nothing here limits the scale factor's range or sign.
        /// </summary>
        public double ExposureScaleFactor
        {
            get
            {
                return _ExposureScaleFactor;
            }

            set
            {
                SetValue(ref _ExposureScaleFactor, value, nameof(ExposureScaleFactor));
            }
        }

        /// <summary>
        /// Unlike ExposureInputFile, changing this path raises no tooltip notification.
        /// </summary>
        public string ExposureSequenceFile
        {
            get
            {
                return _ExposureSequenceFile;
            }

            set
            {
                SetValue(ref _ExposureSequenceFile, value, nameof(ExposureSequenceFile));
            }
        }

        /// <summary>
        /// The two sensor flags are independent, so both, one or neither can be set at once.
        /// </summary>
        public bool ExposureSequenceUseSensor1
        {
            get
            {
                return _ExposureSequenceUseSensor1;
            }

            set
            {
                SetValue(ref _ExposureSequenceUseSensor1, value, nameof(ExposureSequenceUseSensor1));
            }
        }

        public bool ExposureSequenceUseSensor2
        {
            get
            {
                return _ExposureSequenceUseSensor2;
            }

            set
            {
                SetValue(ref _ExposureSequenceUseSensor2, value, nameof(ExposureSequenceUseSensor2));
            }
        }

        public bool FinalRun
        {
            get
            {
                return _FinalRun;
            }

            set
            {
                SetValue(ref _FinalRun, value, nameof(FinalRun));
            }
        }

        public bool FinalRunDataValid
        {
            get
            {
                return _FinalRunDataValid;
            }

            set
            {
                SetValue(ref _FinalRunDataValid, value, nameof(FinalRunDataValid));
            }
        }

        public string FTMSerialNumber
        {
            get
            {
                return _FTMSerialNumber;
            }

            set
            {
                SetValue(ref _FTMSerialNumber, value, nameof(FTMSerialNumber));
            }
        }

        public bool FTMSerialNumberCancelled
        {
            get
            {
                return _FTMSerialNumberCancelled;
            }

            set
            {
                SetValue(ref _FTMSerialNumberCancelled, value, nameof(FTMSerialNumberCancelled));
            }
        }

        /// <summary>
        /// A change also raises FileListTextBoxToolTip. The value is a plain string, such as the
        /// ';'-joined list returned by OpenFileList.
        /// </summary>
        public string FileList
        {
            get
            {
                return _FileList;
            }

            set
            {
                if (SetValue(ref _FileList, value, nameof(FileList)))
                {
                    OnPropertyChanged(nameof(FileListTextBoxToolTip));
                }
            }
        }

        /// <summary>
        /// OpenHighFileList sets this property to two paths joined by ';', and a change also raises
        /// HighFilePathTextBoxToolTip.
        /// </summary>
        public string HighFiles
        {
            get
            {
                return _HighFiles;
            }

            set
            {
                if (SetValue(ref _HighFiles, value, nameof(HighFiles)))
                {
                    OnPropertyChanged(nameof(HighFilePathTextBoxToolTip));
                }
            }
        }

        public string ImageFilesFolder
        {
            get
            {
                return _ImageFilesFolder;
            }

            set
            {
                SetValue(ref _ImageFilesFolder, value, nameof(ImageFilesFolder));
            }
        }

        /// <summary>
        /// Each IsSaveExposureTo…Checked flag is a separate bool, so any combination of output
        /// formats can be selected at once.
        /// </summary>
        public bool IsSaveExposureToBINFileChecked
        {
            get
            {
                return _IsSaveExposureToBINFileChecked;
            }

            set
            {
                SetValue(ref _IsSaveExposureToBINFileChecked, value, nameof(IsSaveExposureToBINFileChecked));
            }
        }

        public bool IsSaveExposureToFITFileChecked
        {
            get
            {
                return _IsSaveExposureToFITFileChecked;
            }

            set
            {
                SetValue(ref _IsSaveExposureToFITFileChecked, value, nameof(IsSaveExposureToFITFileChecked));
            }
        }

        public bool IsSaveExposureToJPEGFileChecked
        {
            get
            {
                return _IsSaveExposureToJPEGFileChecked;
            }

            set
            {
                SetValue(ref _IsSaveExposureToJPEGFileChecked, value, nameof(IsSaveExposureToJPEGFileChecked));
            }
        }

        public bool IsSaveExposureToPNGFileChecked
        {
            get
            {
                return _IsSaveExposureToPNGFileChecked;
            }

            set
            {
                SetValue(ref _IsSaveExposureToPNGFileChecked, value, nameof(IsSaveExposureToPNGFileChecked));
            }
        }

        public bool IsSaveExposureToRAWFileChecked
        {
            get
            {
                return _IsSaveExposureToRAWFileChecked;
            }

            set
            {
                SetValue(ref _IsSaveExposureToRAWFileChecked, value, nameof(IsSaveExposureToRAWFileChecked));
            }
        }

        public bool IsSaveExposureToRCDFileChecked
        {
            get
            {
                return _IsSaveExposureToRCDFileChecked;
            }

            set
            {
                SetValue(ref _IsSaveExposureToRCDFileChecked, value, nameof(IsSaveExposureToRCDFileChecked));
            }
        }

        public bool IsSaveExposureToTIFFFileChecked
        {
            get
            {
                return _IsSaveExposureToTIFFFileChecked;
            }

            set
            {
                SetValue(ref _IsSaveExposureToTIFFFileChecked, value, nameof(IsSaveExposureToTIFFFileChecked));
            }
        }

        public bool IsSaveMetaDataToFileChecked
        {
            get
            {
                return _IsSaveMetaDataToFileChecked;
            }

            set
            {
                SetValue(ref _IsSaveMetaDataToFileChecked, value, nameof(IsSaveMetaDataToFileChecked));
            }
        }

        /// <summary>
        /// The two TIFF compression flags are separate properties, and nothing in this file keeps
        /// them mutually exclusive.
        /// </summary>
        public bool IsTiffCompressionNoneChecked
        {
            get
            {
                return _IsTiffCompressionNoneChecked;
            }

            set
            {
                SetValue(ref _IsTiffCompressionNoneChecked, value, nameof(IsTiffCompressionNoneChecked));
            }
        }

        public bool IsTiffCompressionZIPChecked
        {
            get
            {
                return _IsTiffCompressionZIPChecked;
            }

            set
            {
                SetValue(ref _IsTiffCompressionZIPChecked, value, nameof(IsTiffCompressionZIPChecked));
            }
        }

        public double KADCValidationValue
        {
            get
            {
                return _KADCValidationValue;
            }

            set
            {
                SetValue(ref _KADCValidationValue, value, nameof(KADCValidationValue));
            }
        }

        public int MeanValidationValue
        {
            get
            {
                return _MeanValidationValue;
            }

            set
            {
                SetValue(ref _MeanValidationValue, value, nameof(MeanValidationValue));
            }
        }

        public int MiddleImageExposureIndex
        {
            get
            {
                return _MiddleImageExposureIndex;
            }

            set
            {
                SetValue(ref _MiddleImageExposureIndex, value, nameof(MiddleImageExposureIndex));
            }
        }

        public int NoiseValidationValue
        {
            get
            {
                return _NoiseValidationValue;
            }

            set
            {
                SetValue(ref _NoiseValidationValue, value, nameof(NoiseValidationValue));
            }
        }

        /// <summary>
        /// OpenNormalFileList sets this property to two paths joined by ';', and a change also
        /// raises NormalFilePathTextBoxToolTip.
        /// </summary>
        public string NormalFiles
        {
            get
            {
                return _NormalFiles;
            }

            set
            {
                if (SetValue(ref _NormalFiles, value, nameof(NormalFiles)))
                {
                    OnPropertyChanged(nameof(NormalFilePathTextBoxToolTip));
                }
            }
        }

        /// <summary>
        /// A change also raises ParamCSVFileLinearityTextBoxToolTip.
        /// </summary>
        public string ParamCSVFileLinearity
        {
            get
            {
                return _ParamCSVFileLinearity;
            }

            set
            {
                if (SetValue(ref _ParamCSVFileLinearity, value, nameof(ParamCSVFileLinearity)))
                {
                    OnPropertyChanged(nameof(ParamCSVFileLinearityTextBoxToolTip));
                }
            }
        }

        /// <summary>
        /// A change also raises ParamCSVFileQuickerGainTextBoxToolTip.
        /// </summary>
        public string ParamCSVFileQuickerGain
        {
            get
            {
                return _ParamCSVFileQuickerGain;
            }

            set
            {
                if (SetValue(ref _ParamCSVFileQuickerGain, value, nameof(ParamCSVFileQuickerGain)))
                {
                    OnPropertyChanged(nameof(ParamCSVFileQuickerGainTextBoxToolTip));
                }
            }
        }

        public string PRNUFile
        {
            get
            {
                return _PRNUFile;
            }

            set
            {
                SetValue(ref _PRNUFile, value, nameof(PRNUFile));
            }
        }

        /// <summary>
        /// OpenRegionDefinitionFile sets this property, and a change also raises
        /// RegionInputFilePathTextBoxToolTip.
        /// </summary>
        public string RegionDefinitionFile
        {
            get
            {
                return _RegionDefinitionFile;
            }

            set
            {
                if (SetValue(ref _RegionDefinitionFile, value, nameof(RegionDefinitionFile)))
                {
                    OnPropertyChanged(nameof(RegionInputFilePathTextBoxToolTip));
                }
            }
        }

        public bool RepeatForAllConnectedCameras
        {
            get
            {
                return _RepeatForAllConnectedCameras;
            }

            set
            {
                SetValue(ref _RepeatForAllConnectedCameras, value, nameof(RepeatForAllConnectedCameras));
            }
        }

        public bool SaveProcessFiles
        {
            get
            {
                return _SaveProcessFiles;
            }

            set
            {
                SetValue(ref _SaveProcessFiles, value, nameof(SaveProcessFiles));
            }
        }

        public bool SaveSectorsAsFiles
        {
            get
            {
                return _SaveSectorsAsFiles;
            }

            set
            {
                SetValue(ref _SaveSectorsAsFiles, value, nameof(SaveSectorsAsFiles));
            }
        }

        /// <summary>
        /// OpenStackedFrameSourceFile sets this property, and a change also raises
        /// StackedSourceFileTextBoxToolTip.
        /// </summary>
        public string StackedFrameSourceFile
        {
            get
            {
                return _StackedFrameSourceFile;
            }

            set
            {
                if (SetValue(ref _StackedFrameSourceFile, value, nameof(StackedFrameSourceFile)))
                {
                    OnPropertyChanged(nameof(StackedSourceFileTextBoxToolTip));
                }
            }
        }

        /// <summary>
        /// Unlike the other path properties with text boxes, this one raises only its own
        /// notification.
        /// </summary>
        public string StatsCSVFile
        {
            get
            {
                return _StatsCSVFile;
            }

            set
            {
                SetValue(ref _StatsCSVFile, value, nameof(StatsCSVFile));
            }
        }

        /// <summary>
        /// OpenSubtractFile sets this property, and a change also raises
        /// SubtractFilePathTextBoxToolTip.
        /// </summary>
        public string SubtractFile
        {
            get
            {
                return _SubtractFile;
            }

            set
            {
                if (SetValue(ref _SubtractFile, value, nameof(SubtractFile)))
                {
                    OnPropertyChanged(nameof(SubtractFilePathTextBoxToolTip));
                }
            }
        }

        public bool UseDeltaBiasReadNoiseCalculation
        {
            get
            {
                return _UseDeltaBiasReadNoiseCalculation;
            }

            set
            {
                SetValue(ref _UseDeltaBiasReadNoiseCalculation, value, nameof(UseDeltaBiasReadNoiseCalculation));
            }
        }

        public bool UseImageFilesForExposureSequence
        {
            get
            {
                return _UseImageFilesForExposureSequence;
            }

            set
            {
                SetValue(ref _UseImageFilesForExposureSequence, value, nameof(UseImageFilesForExposureSequence));
            }
        }

        /// <summary>
        /// The high-gain, low-gain and merged image flags are three separate bools, and this file
        /// does not force exactly one of them to be chosen.
        /// </summary>
        public bool UseHighGainImageChecked
        {
            get
            {
                return _UseHighGainImageChecked;
            }

            set
            {
                SetValue(ref _UseHighGainImageChecked, value, nameof(UseHighGainImageChecked));
            }
        }

        public bool UseLowGainImageChecked
        {
            get
            {
                return _UseLowGainImageChecked;
            }

            set
            {
                SetValue(ref _UseLowGainImageChecked, value, nameof(UseLowGainImageChecked));
            }
        }

        /// <summary>
        /// Last of the image-choice flags; like the rest, it is stored through SetValue with no
        /// side effects.
        /// </summary>
        public bool UseMergedImageChecked
        {
            get
            {
                return _UseMergedImageChecked;
            }

            set
            {
                SetValue(ref _UseMergedImageChecked, value, nameof(UseMergedImageChecked));
            }
        }

        #endregion Validation of integers - values bounded in the xaml
    }
}
