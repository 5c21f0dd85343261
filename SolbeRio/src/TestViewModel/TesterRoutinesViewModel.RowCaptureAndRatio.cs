/*
 * Part of a camera test view model that runs five routines. Row capture writes chosen pixel rows
 * of a frame to a CSV file. The RCD generator rewrites every .rcd file in a folder. Undo
 * correction reverses a per-pixel scale and offset and saves the results as uncorrected .rcd
 * files. Multi-camera imaging starts the cameras in their run order, and the ratio calculation
 * divides two frames pixel by pixel. Every routine except multi-camera imaging checks the shared
 * routineActive flag, sets it while it runs and clears it before it returns. They report progress
 * and status through fliProCameraManager, and several of them change which camera is the active
 * one.
 */
using CSVLibrary;
using DrataNo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CalteBex.Mvvm;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region ROUTINES

        /// <summary>
        /// Last image row copied by RowCapture, inclusive. If it is below RowCaptureStartRow when a
        /// capture starts, RowCapture swaps the two stored values first.
        /// </summary>
        public int RowCaptureEndRow
        {
            get { return _RowCaptureEndRow; }
            set
            {
                SetValue<int>(ref _RowCaptureEndRow, value, "RowCaptureEndRow");
            }
        }

        /// <summary>
        /// Read only when UseImageFileForRowCapture is true. The frame is loaded through
        /// GetFileFrameAndDisplay, and the file name without its extension is appended to the CSV
        /// base name.
        /// </summary>
        public string RowCaptureImageFile
        {
            get { return _RowCaptureImageFile; }
            set
            {
                SetValue<string>(ref _RowCaptureImageFile, value, "RowCaptureImageFile");
            }
        }

        public int RowCaptureStartRow
        {
            get { return _RowCaptureStartRow; }
            set
            {
                SetValue<int>(ref _RowCaptureStartRow, value, "RowCaptureStartRow");
            }
        }

        /// <summary>
        /// Chooses the source for RowCapture: the image file in RowCaptureImageFile when true, or
        /// the frame currently shown by the display camera when false.
        /// </summary>
        public bool UseImageFileForRowCapture
        {
            get { return _UseImageFileForRowCapture; }
            set
            {
                SetValue<bool>(ref _UseImageFileForRowCapture, value, "UseImageFileForRowCapture");
            }
        }

        /// <summary>
        /// Builds one CSV sheet. A single label column holds the section titles, the "Row" headers
        /// and the row numbers. Pixel x of image row y goes into column rowStart + x + 1. A section
        /// is written for the low, high and merged images only when that frame has the matching
        /// pixel array. Example: rows 10 to 12 of a 4-pixel-wide frame give one header row of 0..3
        /// and three data rows of five cells in each section.
        /// </summary>
        private void RowCapture()
        {
            FliFrame frame = null;
            string csvFilename = "RowCapture_";
            // The busy check comes before the output-path check, so a second request made while a
            // routine is running returns without any message.
            if (routineActive) { return; }
            if (string.IsNullOrEmpty(OutputFilePath)) {
                MessageBox.Show("Row Capture requires a valid Output Path.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }
            routineActive = true;
            fliProCameraManager.PublishStatus("Capturing Rows ... ", false);

            // Example: start 20 and end 5 become start 5 and end 20, so the inclusive loops below
            // always run upward.
            if (RowCaptureStartRow > RowCaptureEndRow) { int xx = RowCaptureStartRow; RowCaptureStartRow = RowCaptureEndRow; RowCaptureEndRow = xx; }
            if (UseImageFileForRowCapture) {
                // This call makes the file camera the active camera and blocks until the frame has
                // been processed. The result is null when the file does not exist.
                frame = GetFileFrameAndDisplay(RowCaptureImageFile);
                csvFilename += Path.GetFileNameWithoutExtension(RowCaptureImageFile);
            }
            else {
                // Only this path checks for a null frame and clears routineActive before
                // returning.
                frame = fliProCameraManager.DisplayCamera.GetCurrentFrame(false);
                if (frame == null) { MessageBox.Show("There is not a valid image displayed.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly); routineActive = false; return; }
                csvFilename += fliProCameraManager.CalculateNameString(frame, string.Empty);
            }

            CSVClass csv = new CSVClass();
            // The final name is built from OutputFilePath, the base name and the CSV extension.
            csvFilename = GetValidFilename(OutputFilePath, csvFilename, FILE_EXTENSION_CSV);
            // When ReadCSV fails, nothing is written and no finish dialog is raised, but the
            // status still reads "Done" and the flag is cleared.
            if (csv.ReadCSV(csvFilename, false, true)) {
                // Every section puts its labels in this first column, so the pixel columns start
                // one to the right of it.
                int rowStart = csv.AddColumn();
                // Records whether the pixel-index columns already exist. Only the first section
                // that appears adds columns; later sections write their headers into the existing
                // ones.
                bool firstRow = false;
                int csvRowNumber = csv.AddRow();
                if (frame.GetPixelArray(FliFrame.FliImageType.LowGain) != null) {
                    csv.PutData(csvRowNumber, rowStart, "Low Image");
                    // The two AddRow calls leave one blank row under the title and put the header
                    // on the second row.
                    csvRowNumber = csv.AddRow();
                    csvRowNumber = csv.AddRow();
                    csv.PutData(csvRowNumber, rowStart, "Row");
                    // Adds one column for each pixel across the full frame width and labels it
                    // with its x index, starting at 0.
                    for (int index = 0; index < frame.FrameAreaWHTotal.W; index++) {
                        int columnNumber = csv.AddColumn();
                        csv.PutData(csvRowNumber, columnNumber, index.ToString());
                    }
                    firstRow = true;
                    // The loop is inclusive at both ends and reads straight from the requested
                    // rows. The row range is not limited to the frame height here.
                    for (int y = RowCaptureStartRow; y <= RowCaptureEndRow; y++) {
                        csvRowNumber = csv.AddRow();
                        csv.PutData(csvRowNumber, rowStart, y.ToString());
                        for (int x = 0; x < frame.FrameAreaWHTotal.W; x++) {
                            ushort pixelValue = frame.GetPixel(FliFrame.FliImageType.LowGain, x, y);
                            csv.PutData(csvRowNumber, rowStart + x + 1, pixelValue.ToString());
                        }
                    }
                }
                if (frame.GetPixelArray(FliFrame.FliImageType.HighGain) != null) {
                    // The three new rows leave two blank rows between the previous section and
                    // this title.
                    csvRowNumber = csv.AddRow();
                    csvRowNumber = csv.AddRow();
                    csvRowNumber = csv.AddRow();
                    csv.PutData(csvRowNumber, rowStart, "High Image");
                    csvRowNumber = csv.AddRow();
                    csvRowNumber = csv.AddRow();
                    csv.PutData(csvRowNumber, rowStart, "Row");
                    // Adds columns only when no low-gain section created them.
                    if (firstRow == false) {
                        for (int index = 0; index < frame.FrameAreaWHTotal.W; index++) {
                            int columnNumber = csv.AddColumn();
                            csv.PutData(csvRowNumber, columnNumber, index.ToString());
                        }
                        firstRow = true;
                    }
                    else {
                        // Columns already exist, so only the header cells are written, at the same
                        // rowStart + index + 1 positions the pixel data uses.
                        for (int index = 0; index < frame.FrameAreaWHTotal.W; index++) {
                            csv.PutData(csvRowNumber, rowStart + index + 1, index.ToString());
                        }
                    }
                    for (int y = RowCaptureStartRow; y <= RowCaptureEndRow; y++) {
                        csvRowNumber = csv.AddRow();
                        csv.PutData(csvRowNumber, rowStart, y.ToString());
                        for (int x = 0; x < frame.FrameAreaWHTotal.W; x++) {
                            ushort pixelValue = frame.GetPixel(FliFrame.FliImageType.HighGain, x, y);
                            csv.PutData(csvRowNumber, rowStart + x + 1, pixelValue.ToString());
                        }
                    }
                }
                // Uses the same layout as the high-gain section, for the merged pixel array.
                if (frame.GetPixelArray(FliFrame.FliImageType.Merged) != null) {
                    csvRowNumber = csv.AddRow();
                    csvRowNumber = csv.AddRow();
                    csvRowNumber = csv.AddRow();
                    csv.PutData(csvRowNumber, rowStart, "Merged Image");
                    csvRowNumber = csv.AddRow();
                    csvRowNumber = csv.AddRow();
                    csv.PutData(csvRowNumber, rowStart, "Row");
                    if (firstRow == false) {
                        for (int index = 0; index < frame.FrameAreaWHTotal.W; index++) {
                            int columnNumber = csv.AddColumn();
                            csv.PutData(csvRowNumber, columnNumber, index.ToString());
                        }
                        firstRow = true;
                    }
                    else {
                        for (int index = 0; index < frame.FrameAreaWHTotal.W; index++) {
                            csv.PutData(csvRowNumber, rowStart + index + 1, index.ToString());
                        }
                    }
                    for (int y = RowCaptureStartRow; y <= RowCaptureEndRow; y++) {
                        csvRowNumber = csv.AddRow();
                        csv.PutData(csvRowNumber, rowStart, y.ToString());
                        for (int x = 0; x < frame.FrameAreaWHTotal.W; x++) {
                            ushort pixelValue = frame.GetPixel(FliFrame.FliImageType.Merged, x, y);
                            csv.PutData(csvRowNumber, rowStart + x + 1, pixelValue.ToString());
                        }
                    }
                }
                // Writes the sheet to disk. The finish-dialog event then carries the file name,
                // the message text and the row-capture routine id.
                csv.UpdateCSV(csvFilename);
                fliProCameraManager.OnFinishDialogAction(new FliProCameraManager.FinishDialogEventArgs(csvFilename, "Row Capture has completed.\n\nFile Name:\n" + csvFilename, ROUTINE_DEF_ROW_CAPTURE));
            }
            fliProCameraManager.PublishStatus("Done", true);
            routineActive = false;
        }

        /// <summary>
        /// Loads an image file as the active camera and waits until the frame queue has processed
        /// its frame. Steps: create a file camera, copy the current camera's properties and
        /// histogram settings onto it, make it active, process the file data and queue the frame.
        /// It then polls every 100 ms, which blocks the calling thread. Returns null when the file
        /// is missing or produces no frame.
        /// </summary>
        private FliFrame GetFileFrameAndDisplay(string fileName)
        {
            FliFrame frame = null;

            if (File.Exists(fileName)) {
                FliProCameraFromFile fileCamera = (FliProCameraFromFile)fliProCameraManager.CreateFromFileCamera(fileName);
                // Must run before SetActiveCamera. At this point ActiveCamera is still the
                // previous camera, so its settings are what gets copied.
                fileCamera.CopyCameraProperties(fliProCameraManager.ActiveCamera);
                SetHistogramSettings(fileCamera);
                fileCamera.ClearFrameList();
                fliProCameraManager.SetActiveCamera(fileCamera.FileName);
                // Clears the queue's cancel state before the new frame is inserted.
                FrameQueue.SetCancel(false);
                frame = fileCamera.ProcessFileData(string.Empty, 0, 0);
                if (frame != null) {
                    // Resetting these flags makes the second wait loop hold until the queue marks
                    // the frame as processed.
                    frame.IsCapturedAndProcessed = false;
                    frame.IsInUse = false;
                    fileCamera.LastFrameQueued = frame;
                    FrameQueue.InsertFrame(frame);
                    while (fileCamera.IsCapturing) { System.Threading.Thread.Sleep(100); }
                    // ActiveCamera is now the file camera. The wait ends only when that frame is
                    // processed or that camera reports aborted.
                    while ((fliProCameraManager.ActiveCamera.IsAborted == false) && (frame.IsCapturedAndProcessed == false)) { System.Threading.Thread.Sleep(100); }
                }
            }
            return frame;
        }
        #endregion


        #region RCD File Generator

        /// <summary>
        /// Folder scanned by GenerateImageFiles. GetFiles with a pattern searches only this folder,
        /// not its subfolders.
        /// </summary>
        public string RCDFilePath
        {
            get { return _RCDFilePath; }
            set
            {
                SetValue<string>(ref _RCDFilePath, value, "RCDFilePath");
            }
        }

        /// <summary>
        /// Rewrites every .rcd file in RCDFilePath into fliProCameraManager.RawFilePath. Each
        /// output uses the source name plus "_" as its base and is written through ForcedWriteFile.
        /// Both folders are checked, and the output folder is created if needed, before the
        /// routineActive check. Progress advances one step per file.
        /// </summary>
        public void GenerateImageFiles()
        {
            string msg = "Done";

            if (string.IsNullOrEmpty(RCDFilePath) || !Directory.Exists(RCDFilePath)) {
                MessageBox.Show("A valid RCD Folder must be provided.");
                return;
            }
            if (string.IsNullOrEmpty(fliProCameraManager.RawFilePath)) {
                MessageBox.Show("A valid Output Folder must be provided.");
                return;
            }

            // When creating the folder fails, the error is shown and the routine never starts, so
            // routineActive stays untouched.
            if (!Directory.Exists(fliProCameraManager.RawFilePath)) {
                try {
                    Directory.CreateDirectory(fliProCameraManager.RawFilePath);
                }
                catch (Exception ex) {
                    MessageBox.Show("Error occurred Creating folder: " + fliProCameraManager.RawFilePath + "\n\nError: " + ex.Message);
                    return;
                }
            }

            if (routineActive) { return; }
            routineActive = true;
            fliProCameraManager.PublishStatus("File Generator ... ", false);
            DirectoryInfo directory = new DirectoryInfo(RCDFilePath);
            FileInfo[] files = null;
            try {
                files = directory.GetFiles("*.rcd");
                // With no files found, the flag is cleared and the method returns before any
                // progress is initialised.
                if (files == null || files.Length == 0) {
                    MessageBox.Show("There were no RCD files found in: " + RCDFilePath);
                    routineActive = false;
                    return;
                }
                fliProCameraManager.StatusProgressInitialize(true);
                fliProCameraManager.SetStatusProgress(files.Length);
                for (int filecount = 0; filecount < files.Length; filecount++) {
                    FliFrame frame = GetFileFrame(files[filecount].FullName);
                    ForcedWriteFile(frame, fliProCameraManager.RawFilePath, Path.GetFileNameWithoutExtension(files[filecount].FullName) + "_", string.Empty, false);
                    fliProCameraManager.StatusProgressIncrement(true);
                    // Abort is checked after the current file is written, so that file always
                    // completes.
                    if (RoutineAborted) { msg = "Aborted"; break; }
                }
            }
            catch (Exception ex) { MessageBox.Show("Error occurred during processing: " + ex.Message); msg = "Error"; }
            fliProCameraManager.StatusProgressFinished();
            routineActive = false;
            fliProCameraManager.PublishStatus(msg, true);
        }
        #endregion

        #region Undo Image Correction
        /// <summary>
        /// Reverses a per-pixel gain and offset on each frame listed in ImageFrameFiles, a list
        /// separated by ";". Files that fail to load are skipped. For each pixel, value =
        /// round(pixel / (PRNU / 1024)), capped at 65535. Then ((65536 − DSNU) &amp; 0xffff) / 8 is
        /// added, and the sum is truncated and clamped to 0..65535. Example: pixel 1000, PRNU 2048
        /// and DSNU 65520 give 1000 / 2.0 = 500, then 16 / 8 = 2, so 502. Each corrected frame is
        /// written as an RCD file with "_Uncorrected" in its name.
        /// </summary>
        private void UndoImageCorrection()
        {
            string msg = "Done";
            if (routineActive) { return; }
            if (string.IsNullOrEmpty(ImageFrameFiles)) { MessageBox.Show("You must provide at least 1 Image File."); return; }
            routineActive = true;
            fliProCameraManager.PublishStatus("Undo Image Correction ... ", false);

            // Resets shared state that other routines in this class use before any file is loaded.
            IdentityMessageRaised = false;
            savedFliFrame = null;
            List<FliFrame> frameList = new List<FliFrame>();

            string[] inputFiles = ImageFrameFiles.Split(';');
            fliProCameraManager.StatusProgressInitialize(false);
            // One progress step for each input file, plus one each for the DSNU and PRNU steps.
            fliProCameraManager.SetStatusProgress(inputFiles.Length + 2);
            foreach (string fileName in inputFiles) {
                FliFrame frame = GetFileFrame(fileName);
                if (frame != null) { frameList.Add(frame); }
                fliProCameraManager.StatusProgressIncrement(true);
            }

            if (frameList.Count == 0) { MessageBox.Show("The given Image Files are not valid."); routineActive = false; fliProCameraManager.PublishStatus("Aborted ", true); return; }

            // The same path is passed for both the high and low arrays. The results are stored in
            // fliProCameraManager's shared fields, replacing any earlier contents.
            if (!string.IsNullOrEmpty(DSNUFiles) && File.Exists(DSNUFiles)) { fliProCameraManager.PopulateFrameArraysHardwareMerge(ref fliProCameraManager.DSNUFrameHigh, ref fliProCameraManager.DSNUFrameLow, DSNUFiles, DSNUFiles, true); }
            else {
                // With no DSNU file, the offsets default to zero, sized from the first loaded
                // frame's total area. With DSNU 0 the added term is (65536 & 0xffff) / 8 = 0.
                fliProCameraManager.DSNUFrameHigh = new ushort[frameList[0].FrameAreaWHTotal.W * frameList[0].FrameAreaWHTotal.H];
                Array.Clear(fliProCameraManager.DSNUFrameHigh, 0, fliProCameraManager.DSNUFrameHigh.Length);
                fliProCameraManager.DSNUFrameLow = new ushort[frameList[0].FrameAreaWHTotal.W * frameList[0].FrameAreaWHTotal.H];
                Array.Clear(fliProCameraManager.DSNUFrameLow, 0, fliProCameraManager.DSNUFrameLow.Length);
            }
            fliProCameraManager.StatusProgressIncrement(true);
            // With no PRNU file, every entry is set to 1 below. The divisor is then 1/1024, so a
            // pixel of 10 becomes 10240 before the offset is added.
            if (!string.IsNullOrEmpty(PRNUFiles) && File.Exists(PRNUFiles)) { fliProCameraManager.PopulateFrameArraysHardwareMerge(ref fliProCameraManager.PRNUFrameHigh, ref fliProCameraManager.PRNUFrameLow, PRNUFiles, PRNUFiles, false); }
            else {
                fliProCameraManager.PRNUFrameHigh = new ushort[frameList[0].FrameAreaWHTotal.W * frameList[0].FrameAreaWHTotal.H];
                fliProCameraManager.PRNUFrameLow = new ushort[frameList[0].FrameAreaWHTotal.W * frameList[0].FrameAreaWHTotal.H];
                /* Dflt PRNU values are 1 */
                for (int index = 0; index < fliProCameraManager.PRNUFrameHigh.Length; index++) { fliProCameraManager.PRNUFrameHigh[index] = 1; fliProCameraManager.PRNUFrameLow[index] = 1; }
            }
            fliProCameraManager.StatusProgressIncrement(true);
            // Only the low-gain arrays are compared. A mismatch stops the routine before any frame
            // is changed.
            if (fliProCameraManager.DSNUFrameLow.Length != fliProCameraManager.PRNUFrameLow.Length) { MessageBox.Show("The given DSNU and PRNU Files are not the same length."); routineActive = false; fliProCameraManager.PublishStatus("Aborted ", true); return; }
            /* Loop through frame array */
            bool arraySizeIncorrect = false;
            // Collects the CameraID of each frame whose low-gain size differs from the correction
            // arrays. Those frames are skipped and listed together at the end.
            string errorIDs = string.Empty;
            for (int fileCounter = 0; fileCounter < frameList.Count; fileCounter++) {
                ushort[] pixelArrayHigh = frameList[fileCounter].GetPixelArray(FliFrame.FliImageType.HighGain);
                ushort[] pixelArrayLow = frameList[fileCounter].GetPixelArray(FliFrame.FliImageType.LowGain);
                if (pixelArrayLow.Length != fliProCameraManager.DSNUFrameLow.Length) { arraySizeIncorrect = true; errorIDs += "\n" + frameList[fileCounter].CameraID; }
                else {
                    // Progress restarts for each frame with 2 × H steps, one for each row in the
                    // low and high passes. A step is taken whenever index is a multiple of
                    // FrameAreaWH.W.
                    fliProCameraManager.StatusProgressInitialize(false);
                    fliProCameraManager.SetStatusProgress(frameList[fileCounter].FrameAreaWH.H * 2);
                    for (int index = 0; index < pixelArrayLow.Length; index++) {
                        // The correction value is treated as a multiplier scaled by 1024: 1024
                        // means ×1 and 2048 means ×2.
                        double tmpDouble = fliProCameraManager.PRNUFrameLow[index] / 1024.0;
                        int value = (int)Math.Round(pixelArrayLow[index] / tmpDouble, 0);
                        if (value > ushort.MaxValue) { value = ushort.MaxValue; }
                        // In 16-bit terms this adds −DSNU / 8. DSNU 0 adds nothing, and DSNU 65520
                        // adds 16 / 8 = 2.
                        tmpDouble = ((0x10000 - fliProCameraManager.DSNUFrameLow[index]) & 0xffff) / 8.0;
                        tmpDouble = (int)(value + tmpDouble);
                        if ( tmpDouble < 0) { tmpDouble = 0; }
                        else if (tmpDouble > ushort.MaxValue) { tmpDouble = ushort.MaxValue; }
                        // The pixel array is changed in place, so the frame's own array holds the
                        // corrected data.
                        pixelArrayLow[index] = (ushort)tmpDouble;
                        if (index % frameList[fileCounter].FrameAreaWH.W == 0) { fliProCameraManager.StatusProgressIncrement(true); }
                    }
                    // Applies the same formula to the high-gain pixels, using the high-gain
                    // correction arrays.
                    for (int index = 0; index < pixelArrayHigh.Length; index++) {
                        double tmpDouble = fliProCameraManager.PRNUFrameHigh[index] / 1024.0;
                        int value = (int)Math.Round(pixelArrayHigh[index] / tmpDouble, 0);
                        if (value > ushort.MaxValue) { value = ushort.MaxValue; }
                        tmpDouble = ((0x10000 - fliProCameraManager.DSNUFrameHigh[index]) & 0xffff) / 8.0;
                        tmpDouble = (int)(value + tmpDouble);
                        if (tmpDouble < 0) { tmpDouble = 0; }
                        else if (tmpDouble > ushort.MaxValue) { tmpDouble = ushort.MaxValue; }
                        pixelArrayHigh[index] = (ushort)tmpDouble;
                        if (index % frameList[fileCounter].FrameAreaWH.W == 0) { fliProCameraManager.StatusProgressIncrement(true); }
                    }
                    // The corrected arrays become the frame's average arrays, with no merged
                    // array, and RawData is cleared before the file is written.
                    frameList[fileCounter].FrameMetaData.IsStackedFrame = true;
                    frameList[fileCounter].SetAverageArrays(pixelArrayLow, pixelArrayHigh, null);
                    frameList[fileCounter].RawData = null;
                    // The output base name is the frame's CameraID without its extension, plus
                    // "_Uncorrected".
                    string filenameSuffix = Path.GetFileNameWithoutExtension(frameList[fileCounter].CameraID) + "_Uncorrected";
                    UncorrectForcedWriteFile(frameList[fileCounter], fliProCameraManager.RawFilePath, filenameSuffix, string.Empty);
                }
            }
            if (arraySizeIncorrect) { MessageBox.Show("The following files did not have the same size as the given DSNU and PRNU Files:\n" + errorIDs); }
            routineActive = false;
            fliProCameraManager.PublishStatus(msg, true);
        }


        /// <summary>
        /// Writes a frame only as an RCD file, with both low- and high-gain images and no merged
        /// image. The given name is forced through the active camera's WriteFileForced. All other
        /// formats and the metadata file are turned off.
        /// </summary>
        private void UncorrectForcedWriteFile(FliFrame frame, string folder, string fileName, string NameHint)
        {
            FliProCamera.WriteFileSettingsClass writeFileSetting = new FliProCamera.WriteFileSettingsClass();
            writeFileSetting.IsForceFilenameUse = true;
            writeFileSetting.IsSaveExposureToFITFileChecked = false;
            writeFileSetting.IsSaveExposureToJPEGFileChecked = false;
            writeFileSetting.IsSaveExposureToPNGFileChecked = false;
            writeFileSetting.IsSaveExposureToBINFileChecked = false;
            writeFileSetting.IsSaveExposureToRCDFileChecked = true;
            writeFileSetting.IsSaveExposureToRAWFileChecked = false;
            writeFileSetting.IsSaveExposureToTIFFFileChecked = false;
            writeFileSetting.IsSaveMetaDataToFileChecked = false;
            writeFileSetting.IsTiffCompressionNoneChecked = false;
            writeFileSetting.IsTiffCompressionZIPChecked = false;
            writeFileSetting.SaveSectorsAsFiles = false;
            writeFileSetting.UseLowGainImageChecked = true;
            writeFileSetting.UseHighGainImageChecked = true;
            writeFileSetting.UseMergedImageChecked = false;
            writeFileSetting.FileNameBase = fileName;
            writeFileSetting.Folder = folder; writeFileSetting.NameHint = NameHint;
            writeFileSetting.Frame = frame;
            fliProCameraManager.ActiveCamera.WriteFileForced(writeFileSetting);
        }
        #endregion


        #region HIGH SPEED VIDEO --- START

        /// <summary>
        /// Static, so every instance of this view model shares one list, and the static
        /// ReOrderCameras edits that list directly.
        /// </summary>
        public static ObservableCollection<CameraClass> CameraList { get; set; }
    /// <summary>
    /// Rebuilds the list when it is null or when a rebuild is forced; otherwise the existing list
    /// is kept. Only legacy and Gen2 cameras are included. Each entry gets a flag for whether it is
    /// the active camera, its 1-based position in AvailableCameras, its display text and the
    /// camera. An excluded camera leaves a gap: if the entry at index 1 is skipped, the list holds
    /// positions 1 and 3.
    /// </summary>
    public void InitializeCameras(bool forceNewList)
        {
            if (CameraList == null | forceNewList) {
                CameraList = new ObservableCollection<CameraClass>();
                for (int index = 0; index < fliProCameraManager.AvailableCameras.Count; index++) {
                    if (fliProCameraManager.AvailableCameras[index].IsLegacyCamera || fliProCameraManager.AvailableCameras[index].IsGen2Camera) {
                        CameraClass newCamera = new CameraClass(fliProCameraManager.AvailableCameras[index].Camera == fliProCameraManager.ActiveCamera, index + 1, fliProCameraManager.AvailableCameras[index].ToString(), fliProCameraManager.AvailableCameras[index].Camera);
                        CameraList.Add(newCamera);
                    }
                }
            }
        }

        /// <summary>
        /// Starts an exposure on each listed camera in ascending RunOrder. For each value of
        /// runOrderTrigger, starting at 1, it finds the camera with that RunOrder, makes it active
        /// and calls GrabClick. Example: RunOrders 2, 1, 3 start the cameras at list indexes 1, 0
        /// and 2. It then polls every 500 ms until no camera is capturing or the routine is
        /// aborted.
        /// </summary>
        public void MultipleCameraImaging()
        {
            if (CameraList != null) {
                int exposuresStarted = 0;
                int runOrderTrigger = 1;
                while (exposuresStarted < CameraList.Count) {
                    // The break restarts the search from the top of the list for the next
                    // RunOrder, so list order does not affect start order.
                    for (int index = 0; index < CameraList.Count; index++) { if (CameraList[index].RunOrder == runOrderTrigger) { fliProCameraManager.SetActiveCamera(CameraList[index].Camera.SerialNumber); cpvm.GetGrabPanelViewModel().GrabClick(); runOrderTrigger++; exposuresStarted++; break; } }
                }
            }
            bool areCamerasIdle = false;
            while ((RoutineAborted == false) && (areCamerasIdle == false)) {
                areCamerasIdle = true;
                System.Threading.Thread.Sleep(500);
                for (int index = 0; index < CameraList.Count; index++) { if (CameraList[index].Camera.IsCapturing) { areCamerasIdle = false; break; } }
            }

            // After an abort, each camera still capturing is made active and gets GrabClick again.
            if (RoutineAborted) {
                for (int index = 0; index < CameraList.Count; index++) { if (CameraList[index].Camera.IsCapturing) { fliProCameraManager.SetActiveCamera(CameraList[index].Camera.SerialNumber); cpvm.GetGrabPanelViewModel().GrabClick(); } }
            }
        }

        /// <summary>
        /// Keeps RunOrder values distinct after a camera moves from oldValue to newValue. The
        /// camera holding newValue and those in between shift one step toward oldValue. Example:
        /// orders 1 to 4, with a camera moving from 4 to 2. The camera at 2 becomes 3, the one at 3
        /// becomes 4, and the one at 1 stays. The moved camera is matched by reference and left
        /// unchanged.
        /// </summary>
        private static void ReOrderCameras(int oldValue, int newValue, FliProCamera camera)
        {
            for (int index = 0; index < CameraList.Count; index++) {
                if (CameraList[index].Camera != camera) {
                    if (CameraList[index].RunOrder == newValue) {
                        if (oldValue > newValue) { CameraList[index].RunOrder += 1; }
                        else { CameraList[index].RunOrder -= 1; }
                    }
                    else if (CameraList[index].RunOrder > newValue && CameraList[index].RunOrder < oldValue) { CameraList[index].RunOrder += 1; }
                    else if (CameraList[index].RunOrder < newValue && CameraList[index].RunOrder > oldValue) { CameraList[index].RunOrder -= 1; }
                }
            }
        }

        #endregion


        #region RATIO CALC

        public string PRNUFile1ToolTip
        {
            get
            {
                return TOOL_TIP_PRNU_FILE_1;
            }
        }

        public string PRNUFile2ToolTip
        {
            get
            {
                return TOOL_TIP_PRNU_FILE_2;
            }
        }

        /// <summary>
        /// Shows the chosen path once one is set; before that, it shows the default tip.
        /// </summary>
        public string PRNUFile1TextBoxToolTip
        {
            get
            {
                if (string.IsNullOrEmpty(PRNUFile1)) { return TOOL_TIP_PRNU_FILE_1; }
                else { return PRNUFile1; }
            }
        }

        public string PRNUFile2TextBoxToolTip
        {
            get
            {
                if (string.IsNullOrEmpty(PRNUFile2)) { return TOOL_TIP_PRNU_FILE_2; }
                else { return PRNUFile2; }
            }
        }

        public string RatioMultiplierToolTip
        {
            get
            {
                return TOOL_TIP_RATIO_MULTIPLIER;
            }
        }

        /// <summary>
        /// The text-box tooltip is notified only when SetValue reports a change, so the tooltip
        /// follows the path.
        /// </summary>
        public string PRNUFile1
        {
            get { return _PRNUFile1; }
            set
            {
                if (SetValue<string>(ref _PRNUFile1, value, "PRNUFile1")) { OnPropertyChanged("PRNUFile1TextBoxToolTip"); }
            }
        }

        public string PRNUFile2
        {
            get { return _PRNUFile2; }
            set
            {
                if (SetValue<string>(ref _PRNUFile2, value, "PRNUFile2")) { OnPropertyChanged("PRNUFile2TextBoxToolTip"); }
            }
        }

        /// <summary>
        /// Scales each pixel ratio before it is stored in the result image. For example, a ratio of
        /// 0.75 with a multiplier of 1000 becomes 750. The CSV gets the unscaled ratio rounded to 3
        /// decimals.
        /// </summary>
        public int RatioMultiplier
        {
            get { return _RatioMultiplier; }
            set
            {
                SetValue<int>(ref _RatioMultiplier, value, "RatioMultiplier");
            }
        }

        /// <summary>
        /// Divides the pixels of PRNUFile1 by those of PRNUFile2 for each gain present in both
        /// frames. The ratio × RatioMultiplier goes into a new 16-bit frame, and ratios inside the
        /// ImagePixel rectangle go to a CSV. The result frame is given to a new file camera named
        /// RatioResults in PRNUFile1's folder. That camera becomes active and the frame is queued.
        /// The file checks run before the routineActive check.
        /// </summary>
        private void RatioCalculation()
        {
            if (string.IsNullOrEmpty(PRNUFile1) || !File.Exists(PRNUFile1)) { MessageBox.Show("PRNU File 1 must be a valid file."); return; }
            if (string.IsNullOrEmpty(PRNUFile2) || !File.Exists(PRNUFile2)) { MessageBox.Show("PRNU File 2 must be a valid file."); return; }
            if (string.IsNullOrEmpty(CSVFilePath)) { MessageBox.Show("A CSV File Path is required."); return; }
            if (routineActive) { return; }

            routineActive = true;
            fliProCameraManager.PublishStatus("Ratio Calculating ... ", false);
            FliFrame frame1 = GetFileFrame(PRNUFile1);
            FliFrame frame2 = GetFileFrame(PRNUFile2);

            // If either frame fails to load or the pair fails ValidFiles, nothing is computed, but
            // the status, flag and completion event below still run.
            if (frame1 != null && frame2 != null && ValidFiles(frame1, frame2)) {
                int csvLowGainLine = -1;
                int csvHighGainLine = -1;
                string csvFileName = string.Empty;
                // The returned line numbers mark where the low- and high-gain sections start. Only
                // values above 0 cause ratios to be written.
                CSVClass csvFile = OpenRatioCSVFile(ref csvFileName, frame1, frame1, ref csvLowGainLine, ref csvHighGainLine);

                ushort[] pixelArrayHigh1 = frame1.GetPixelArray(FliFrame.FliImageType.HighGain);
                ushort[] pixelArrayLow1 = frame1.GetPixelArray(FliFrame.FliImageType.LowGain);
                ushort[] pixelArrayMerged1 = frame1.GetPixelArray(FliFrame.FliImageType.Merged);

                ushort[] pixelArrayHigh2 = frame2.GetPixelArray(FliFrame.FliImageType.HighGain);
                ushort[] pixelArrayLow2 = frame2.GetPixelArray(FliFrame.FliImageType.LowGain);
                ushort[] pixelArrayMerged2 = frame2.GetPixelArray(FliFrame.FliImageType.Merged);

                ushort[] pixelArrayFrame1Working = null;
                ushort[] pixelArrayFrame2Working = null;
                ushort[] pixelArrayResultWorking = null;
                if (pixelArrayLow1 != null) {
                    pixelArrayFrame1Working = new ushort[pixelArrayLow1.Length];
                    Array.Clear(pixelArrayFrame1Working, 0, pixelArrayFrame1Working.Length);
                }
                // High and merged result arrays are allocated only when frame1 is in HDR mode and
                // frame2 has that array. Otherwise they stay null and are passed to
                // SetAverageArrays as null.
                if (frame1.FrameMetaData.HDRMode && pixelArrayHigh2 != null) {
                    pixelArrayFrame2Working = new ushort[pixelArrayHigh1.Length];
                    Array.Clear(pixelArrayFrame2Working, 0, pixelArrayFrame2Working.Length);
                }
                if (frame1.FrameMetaData.HDRMode && pixelArrayMerged2 != null) {
                    pixelArrayResultWorking = new ushort[pixelArrayMerged1.Length];
                    Array.Clear(pixelArrayResultWorking, 0, pixelArrayResultWorking.Length);
                }
                for (int y = 0; y < frame1.FrameAreaWHTotal.H; y++) {
                    // Index is row-major over the full frame: pixel (x, y) is at y × W + x.
                    int offset = y * frame1.FrameAreaWHTotal.W;
                    for (int x = 0; x < frame1.FrameAreaWHTotal.W; x++) {
                        int index = x + offset;
                        if (pixelArrayLow1 != null && pixelArrayLow2 != null) {
                            double lowGainRatio = (pixelArrayLow1[index] / (double)pixelArrayLow2[index]);
                            pixelArrayFrame1Working[index] = (ushort)Math.Round(lowGainRatio * RatioMultiplier, 0);
                            if (csvLowGainLine > 0) {
                                // The rectangle is inclusive on all sides. The CSV column is x −
                                // ImagePixelTopLeftX + 1, so with a left edge of 100, pixel 100
                                // goes to column 1 and pixel 103 to column 4.
                                if (y >= ImagePixelTopLeftY && y <= ImagePixelBottomRightY && x >= ImagePixelTopLeftX && x <= ImagePixelBottomRightX) {
                                    csvFile.PutData(csvLowGainLine, x - ImagePixelTopLeftX + 1, Math.Round(lowGainRatio, 3).ToString());
                                }
                            }
                        }
                        if (pixelArrayHigh1 != null && pixelArrayHigh2 != null) {
                            double highGainRatio = (pixelArrayHigh1[index] / (double)pixelArrayHigh2[index]);
                            pixelArrayFrame2Working[index] = (ushort)Math.Round(highGainRatio * RatioMultiplier, 0);
                            if (csvHighGainLine > 0) {
                                if (y >= ImagePixelTopLeftY && y <= ImagePixelBottomRightY && x >= ImagePixelTopLeftX && x <= ImagePixelBottomRightX) {
                                    csvFile.PutData(csvHighGainLine, x - ImagePixelTopLeftX + 1, Math.Round(highGainRatio, 3).ToString());
                                }
                            }
                        }
                        if (pixelArrayMerged1 != null && pixelArrayMerged2 != null) {
                            double mergedRatio = (pixelArrayMerged1[index] / (double)pixelArrayMerged2[index]);
                            pixelArrayResultWorking[index] = (ushort)Math.Round(mergedRatio * RatioMultiplier, 0);
                        }
                    }
                    // Each image row inside the rectangle moves both CSV sections to their next
                    // line.
                    if (y >= ImagePixelTopLeftY && y <= ImagePixelBottomRightY) {
                        if (csvLowGainLine > 0) { csvLowGainLine++; }
                        if (csvHighGainLine > 0) { csvHighGainLine++; }
                    }
                }

                csvFile.UpdateCSV(csvFileName);
                // Builds the result file name in PRNUFile1's folder from the base "RatioResults"
                // and the .rcd extension. The same name is used as the camera key and as the
                // frame's CameraID.
                string fileNameResults = FliProCamera.GetValidFilename(Path.GetDirectoryName(PRNUFile1), "RatioResults", ".rcd");
                FliProCameraFromFile fileCamera = (FliProCameraFromFile)fliProCameraManager.CreateFromFileCamera(fileNameResults);
                fileCamera.ClearFrameList();
                // The results start as a copy of frame1. The processing flags are reset so the
                // queue treats the copy as a new frame.
                FliFrame frameResults = frame1.CopyToNewFrame();
                frameResults.CameraID = fileNameResults;
                frameResults.UnscrambleImage = false;
                frameResults.UnscrambleImageBandWidth = 0;
                frameResults.IsProcessed = false;
                frameResults.IsProcessing = false;
                frameResults.IsQueued = false;
                frameResults.IsTestFrame = false;
                frameResults.TestName = "RatioResults";
                if (pixelArrayFrame1Working != null) { frameResults.LowGainImageStatistics = new ImageStatistics(); }
                if (frame1.FrameMetaData.HDRMode && pixelArrayFrame2Working != null) { frameResults.HighGainImageStatistics = new ImageStatistics(); }
                // The full frame area is copied from frame1 with its origin set to (0, 0).
                frameResults.FrameAreaWHTotal = new FliPro.FliRectangleWH(0, 0, frame1.FrameAreaWHTotal.W, frame1.FrameAreaWHTotal.H);
                frameResults.FrameMetaData.IsStackedFrame = true;
                frameResults.SetAverageArrays(pixelArrayFrame1Working, pixelArrayFrame2Working, pixelArrayResultWorking);
                frameResults.RawData = null;
                frameResults.BitsPerPixel = 16;
                frameResults.FrameMetaData.DataPixelBitDepth = 16;
                frameResults.FrameMetaData.SensorPixelBitDepth = 16;
                // HDR is set by whether a high-gain ratio array was produced, not by frame1's HDR
                // setting.
                frameResults.FrameMetaData.HDRMode = pixelArrayFrame2Working != null;
                frameResults.FrameMetaData.PixelOrderedImage = true;
                frameResults.FrameMetaData.CameraModel = "RatioResults";
                frameResults.FrameMetaData.CameraSerialNumber = "RatioResults";
                frameResults.FrameMetaData.UseShiftedAveraging = false;
                frameResults.FrameMetaData.HorizontalBinning = 1;
                frameResults.FrameMetaData.VerticalBinning = 1;
                frameResults.FrameMetaData.CaptureString = DateTime.Now.ToString("yyyy-mm-ddTHH:mm:ss.ffffff");
                // Gains are read from the camera active before the switch on the SetActiveCamera
                // line below, so they describe the previously active camera.
                frameResults.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
                frameResults.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);
                frameResults.FrameMetaData.PostDummyPixelsPerRow = 0;
                frameResults.FrameMetaData.PreDummyPixelsPerRow = 0;
                // Binning and gain tables are set on the file camera first. SetMetadata then
                // copies from that configured camera onto the frame.
                fileCamera.HBin = (uint)frameResults.FrameMetaData.HorizontalBinning;
                fileCamera.VBin = (uint)frameResults.FrameMetaData.VerticalBinning;
                fileCamera.SetFileGainTables(frameResults);
                frameResults.SetMetadata(fileCamera);
                fileCamera.LastFrameQueued = frameResults;
                // The camera must be active before the frame is queued, matching the order used in
                // GetFileFrameAndDisplay.
                fliProCameraManager.SetActiveCamera(fileNameResults);
                FrameQueue.InsertFrame(frameResults);
            }
            fliProCameraManager.PublishStatus("Done", true);
            routineActive = false;
            // Success is reported as the active camera not being aborted. After a successful
            // calculation, that camera is the new results camera.
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
        }
        #endregion
    }
}
