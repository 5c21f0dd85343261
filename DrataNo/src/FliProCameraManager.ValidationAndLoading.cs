using System.Threading;
namespace DrataNo
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Security.AccessControl;
    using System.Windows;
    using System.Xml.Serialization;

    /// <summary>
    /// Class that wraps the FliDevSys.dll in a easy-to-use C# manner in order to demonstrate
    /// usage of the driver suite.
    /// </summary>
    public partial class FliProCameraManager : FliPro
    {
        #region Processing Methods

        /// <summary>
        /// Method for determining if the FlatField frames are valid before enabling
        /// the 'Apply Flat Field Correction' checkbox.
        /// </summary>
        /// <returns></returns>
        public bool IsValidApplyFlatFieldCorrection()
        {
            // A frame that is already cached and matches the visible area in size is kept, so the
            // file is only read again when the cache is empty or its length no longer fits the
            // current frame geometry.
            FliFrame fliFrameHigh = null;
            FliFrame fliFrameLow = null;

            // Store original settings
            var isUseAPIForMerge = IsUseAPIForMerge;
            var subtractionReferenceFilesPrevious = SubtractReferenceFiles;

            // Returns true without checking any file when flat field correction is off, so callers
            // may treat true as "nothing to block" rather than "frames loaded".
            if (ApplyFlatFieldCorrection)
            {
                fliFrameHigh = null;
                fliFrameLow = null;

                // Disable flat field correction until we are finished reading in the reference file(s)
                _ApplyFlatFieldCorrection = false;

                // Disable reference subtraction until we are finished reading in the reference file(s)
                _SubtractReferenceFiles = false;

                // Disable IsUseAPIForMerge until we are finished reading in the reference file(s)
                _IsUseAPIForMerge = false;

                // Valid Flat frames must match the current camera's visible area dimensions
                int imageWidth = 1;
                int imageHeight = 1;
                GetCameraImageDimensions(ref imageWidth, ref imageHeight);

                // Try to read a HighFlatFile
                if (FlatFrameHigh == null || (FlatFrameHigh.Length != (DisplayCamera.VisibleAreaWH.W * DisplayCamera.VisibleAreaWH.H)))
                {
                    // GetFileFrame returns null when the file does not exist. In that case
                    // FlatFrameHigh keeps its previous value, which may be null or a frame of the
                    // wrong size, and the checks below report it.
                    fliFrameHigh = GetFileFrame(HighFlatFile);
                    if (fliFrameHigh != null)
                    {
                        // The high-gain plane is preferred, with the low-gain plane of the same
                        // file as a fallback, so a single-plane file can still serve as the high
                        // flat.
                        FlatFrameHigh = fliFrameHigh.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        if (FlatFrameHigh == null)
                        {
                            FlatFrameHigh = fliFrameHigh.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        }
                    }
                }

                // Try to read a LowFlatFile
                if (FlatFrameLow == null || (FlatFrameLow.Length != (DisplayCamera.VisibleAreaWH.W * DisplayCamera.VisibleAreaWH.H)))
                {
                    fliFrameLow = GetFileFrame(LowFlatFile);
                    if (fliFrameLow != null)
                    {
                        // This is the mirror of the high file: the low-gain plane is preferred and
                        // the high-gain plane is the fallback.
                        FlatFrameLow = fliFrameLow.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        if (FlatFrameLow == null)
                        {
                            FlatFrameLow = fliFrameLow.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        }
                        else
                        {
                            // When the low file yields a low-gain plane and no high flat exists
                            // yet, the high-gain plane of the low file is used as the high flat.
                            // One two-plane file can then supply both frames.
                            if (FlatFrameHigh == null)
                            {
                                FlatFrameHigh = fliFrameLow.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                                FlatFrameHigh = GetCroppedFrame(DisplayCamera.VisibleAreaWH, fliFrameLow, FlatFrameHigh);
                            }
                        }
                    }
                }

                // Restore properties
                _ApplyFlatFieldCorrection = true;
                _SubtractReferenceFiles = subtractionReferenceFilesPrevious;
                _IsUseAPIForMerge = isUseAPIForMerge;

                // Ensure the files have been read successfully
                if (DisplayCamera.Type == CameraType.GEN1 || DisplayCamera.HDRSetting == FPROHDR.FPRO_HDR_DISABLED)
                {
                    if (FlatFrameLow == null)
                    {
                        MessageBox.Show("Low Flat file is invalid.\nSelect a different file or deselect 'Apply Flat Field Correction'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return false;
                    }
                }
                else
                {
                    if (FlatFrameHigh == null || FlatFrameLow == null)
                    {
                        MessageBox.Show("Flat files are invalid.\nSelect different files or deselect 'Apply Flat Field Correction'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return false;
                    }
                }

                // Ensure the flat frames are valid
                if ((FlatFrameHigh != null && FlatFrameHigh.Length != (DisplayCamera.VisibleAreaWH.W * DisplayCamera.VisibleAreaWH.H)) || (FlatFrameLow != null && FlatFrameLow.Length != (DisplayCamera.VisibleAreaWH.W * DisplayCamera.VisibleAreaWH.H)))
                {
                    MessageBox.Show("Images with different sizes cannot be Flat Field Corrected.\nChange the Frame dimensions to match the flat files,\nselect different files or deselect 'Apply Flat Field Corrections'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }

                // Send the new settings to the camera
                ActiveCamera.SetUnpackingFlatFieldFrames();
            }

            return true;
        }


        
        /// <summary>
        /// Determine if the dimensions of the PRNU files
        /// correspond with the camera's requested image area.
        /// </summary>
        /// <returns>True if the PRNU frames correspond with the camera's requested image area.</returns>
        public bool IsValidApplyFlatFieldCorrectionPRNU()
        {
            // PRNU frames in this method are sized against the requested image area, not the
            // visible area that the flat and bias checks use.
            FliFrame fliFrameHigh = null;
            FliFrame fliFrameLow = null;

            // Store original settings
            var isUseAPIForMerge = IsUseAPIForMerge;
            var useDSNUFilesPrevious = UseDSNUFiles;
            // This stays true when UsePRNUFiles is off. When PRNU is on, it takes the camera's
            // result from SetReferenceFrames.
            bool retval = true;

            if (UsePRNUFiles)
            {
                fliFrameHigh = null;
                fliFrameLow = null;

                // Disable PRNU usage until we are finished reading in the reference file(s)
                _UsePRNUFiles = false;

                // Disable DSNU usage until we are finished reading in the reference file(s)
                _UseDSNUFiles = false;

                // Disable IsUseAPIForMerge until we are finished reading in the reference file(s)
                _IsUseAPIForMerge = false;

                int imageWidth = 1;
                int imageHeight = 1;
                GetCameraImageDimensions(ref imageWidth, ref imageHeight);

                // Try to read a HighPRNUFile
                if (PRNUFrameHigh == null || (PRNUFrameHigh.Length != (DisplayCamera.RequestedImageAreaWH.W * DisplayCamera.RequestedImageAreaWH.H)))
                {
                    fliFrameHigh = GetFileFrame(HighPRNUFile);
                    if (fliFrameHigh != null)
                    {
                        PRNUFrameHigh = fliFrameHigh.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        if (PRNUFrameHigh == null)
                        {
                            PRNUFrameHigh = fliFrameHigh.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        }

                        // The loaded plane is cropped to the requested image area, so a full-size
                        // file can match a smaller requested region.
                        PRNUFrameHigh = GetCroppedFrame(DisplayCamera.RequestedImageAreaWH, fliFrameHigh, PRNUFrameHigh);
                    }
                }

                // Try to read a LowPRNUFile
                if (PRNUFrameLow == null || (PRNUFrameLow.Length != (DisplayCamera.RequestedImageAreaWH.W * DisplayCamera.RequestedImageAreaWH.H)))
                {
                    fliFrameLow = GetFileFrame(LowPRNUFile);
                    if (fliFrameLow != null)
                    {
                        PRNUFrameLow = fliFrameLow.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        if (PRNUFrameLow == null)
                        {
                            PRNUFrameLow = fliFrameLow.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        }

                        // The low PRNU plane is cropped to the same requested area as the high
                        // one, so both frames can pass the size check below.
                        PRNUFrameLow = GetCroppedFrame(DisplayCamera.RequestedImageAreaWH, fliFrameLow, PRNUFrameLow);
                    }
                }

                // Restore properties
                _UsePRNUFiles = true;
                _UseDSNUFiles = useDSNUFilesPrevious;
                _IsUseAPIForMerge = isUseAPIForMerge;

                // Ensure the files have been read successfully
                if (DisplayCamera.Type == CameraType.GEN1 || DisplayCamera.HDRSetting == FPROHDR.FPRO_HDR_DISABLED)
                {
                    if (PRNUFrameLow == null)
                    {
                        MessageBox.Show("Low PRNU file is invalid.\nSelect a different file or deselect 'Use PRNU Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return false;
                    }
                }
                else
                {
                    if (PRNUFrameHigh == null || PRNUFrameLow == null)
                    {
                        MessageBox.Show("PRNU files are invalid.\nSelect different files or deselect 'Use PRNU Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return false;
                    }
                }

                // Ensure the PRNU frames are valid
                if ((PRNUFrameHigh != null && PRNUFrameHigh.Length != (DisplayCamera.RequestedImageAreaWH.W * DisplayCamera.RequestedImageAreaWH.H)) || (PRNUFrameLow != null && PRNUFrameLow.Length != (DisplayCamera.RequestedImageAreaWH.W * DisplayCamera.RequestedImageAreaWH.H)))
                {
                    MessageBox.Show("Images with different sizes cannot be Flat Field Corrected.\nChange the Frame dimensions to match the flat files,\nselect different files or deselect 'Use PRNU Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }

                // Send the new settings to the camera
                //  NOTE: Both DSNU and PRNU frames are sent to the camera; the DSNU frames only
                //      when the DSNU checkbox is selected.
                retval = ActiveCamera.SetReferenceFrames(
                    UseDSNUFiles ? DSNUFrameHigh : null, 
                    UseDSNUFiles ? DSNUFrameLow : null, 
                    PRNUFrameHigh, 
                    PRNUFrameLow
                );
            }
            return retval;
        }


        /// <summary>
        /// Determine if the dimensions of the bias files
        /// correspond with the camera's image area (visible area).
        /// </summary>
        /// <returns>True if the bias frames correspond with the camera's visible area.</returns>
        public bool IsValidSubtractReferenceFiles()
        {
            FliFrame fliFrameHigh = null;
            FliFrame fliFrameLow = null;

            // Store original settings
            var isUseAPIForMerge = IsUseAPIForMerge;
            // This saves the backing field rather than the property. It is written back unchanged
            // after loading.
            var _ApplyFlatFieldCorrectionPrevious = _ApplyFlatFieldCorrection;

            if (SubtractReferenceFiles)
            {
                fliFrameHigh = null;
                fliFrameLow = null;

                // Disable flat field correction until we are finished reading in the reference file(s)
                _ApplyFlatFieldCorrection = false;

                // Disable reference subtraction until we are finished reading in the reference file(s)
                _SubtractReferenceFiles = false;

                // Disable IsUseAPIForMerge until we are finished reading in the reference file(s)
                _IsUseAPIForMerge = false;

                // Valid Reference frames must match the current camera's image area dimensions
                int imageWidth = 1;
                int imageHeight = 1;
                GetCameraImageDimensions(ref imageWidth, ref imageHeight);

                // Try to read a High Reference Files
                if (BiasFrameHigh == null || (BiasFrameHigh.Length != (DisplayCamera.VisibleAreaWH.W * DisplayCamera.VisibleAreaWH.H)))
                {
                    fliFrameHigh = GetFileFrame(HighReferenceFile);
                    if (fliFrameHigh != null)
                    { 
                        BiasFrameHigh = fliFrameHigh.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        if (BiasFrameHigh == null)
                        {
                            BiasFrameHigh = fliFrameHigh.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        }
                        // The high bias plane is cropped to the visible area, the area its length is
                        // checked against further down.
                        BiasFrameHigh = GetCroppedFrame(DisplayCamera.VisibleAreaWH, fliFrameHigh, BiasFrameHigh);
                    }
                }

                // Try to read a Low Reference File
                if (BiasFrameLow == null || (BiasFrameLow.Length != (DisplayCamera.VisibleAreaWH.W * DisplayCamera.VisibleAreaWH.H)))
                {
                    fliFrameLow = GetFileFrame(LowReferenceFile);
                    if (fliFrameLow != null)
                    {
                        BiasFrameLow = fliFrameLow.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        if (BiasFrameLow == null)
                        {
                            BiasFrameLow = fliFrameLow.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        }
                        else
                        {
                            // As with the flat frames, a low file that supplies a low-gain plane
                            // also fills a missing high bias frame from its high-gain plane.
                            if (BiasFrameHigh == null)
                            {
                                BiasFrameHigh = fliFrameLow.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                            }
                        }
                    }
                }

                // Restore properties
                _ApplyFlatFieldCorrection = _ApplyFlatFieldCorrectionPrevious;
                _SubtractReferenceFiles = true;
                _IsUseAPIForMerge = isUseAPIForMerge;

                // Ensure the files have been read successfully
                if (DisplayCamera.Type == CameraType.GEN1 || DisplayCamera.HDRSetting == FPROHDR.FPRO_HDR_DISABLED)
                {
                    if (BiasFrameLow == null)
                    {
                        MessageBox.Show("Low Reference file is invalid.\nSelect a different file or deselect 'Subtract Reference Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return false;
                    }
                }
                else
                {
                    if (BiasFrameHigh == null || BiasFrameLow == null)
                    {
                        MessageBox.Show("Reference files are invalid.\nSelect different files or deselect 'Subtract Reference Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        // Unlike the other failure paths, this one also sets the public
                        // SubtractReferenceFiles property to false before returning.
                        SubtractReferenceFiles = false;
                        return false;
                    }
                }

                // Ensure the bias frames are valid
                if ((BiasFrameHigh != null && BiasFrameHigh.Length != (DisplayCamera.VisibleAreaWH.W * DisplayCamera.VisibleAreaWH.H)) || (BiasFrameLow != null && BiasFrameLow.Length != (DisplayCamera.VisibleAreaWH.W * DisplayCamera.VisibleAreaWH.H)))
                {
                    MessageBox.Show("Images with different sizes cannot be subtracted.\nChange the Frame dimensions to match the reference files,\nselect different files or deselect 'Subtract Reference Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }

                // Send the new settings to the camera
                ActiveCamera.SetUnpackingBiasFrames();
            }

            return true;
        }

        /// <summary>
        /// Determine if the dimensions of the DSNU and PRNU frames
        /// correspond with the camera's max sensor dimensions.
        /// </summary>
        /// <returns>True if the DSNU and/or PRNU frames are sensor-size.</returns>
        public bool IsValidApplyCorrectionDSNUAndPRNU(bool sendFilesIfNeeded)
        {
            FliFrame fliFrameHigh = null;
            FliFrame fliFrameLow = null;

            // Store original settings
            var isUseAPIForMerge = IsUseAPIForMerge;
            var useDSNUFilesPrevious = _UseDSNUFiles;
            var usePRNUFilesPrevious = _UsePRNUFiles;

            int imageWidth = 1;
            int imageHeight = 1;
            GetCameraImageDimensions(ref imageWidth, ref imageHeight);

            // The DSNU step runs first. A DSNU failure returns before PRNU is examined at all.
            if (UseDSNUFiles)
            {
                // Disable PRNU usage until we are finished reading in the reference file(s)
                _UsePRNUFiles = false;

                // Disable DSNU usage until we are finished reading in the reference file(s)
                _UseDSNUFiles = false;

                // Disable IsUseAPIForMerge until we are finished reading in the reference file(s)
                _IsUseAPIForMerge = false;

                // Try to read a HighDSNUFile
                if (DSNUFrameHigh == null || (DSNUFrameHigh.Length != (DisplayCamera.MaxImageWidth * DisplayCamera.MaxImageHeight)))
                {
                    fliFrameHigh = GetFileFrame(HighDSNUFile);
                    if (fliFrameHigh != null)
                    { 
                        DSNUFrameHigh = fliFrameHigh.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        if (DSNUFrameHigh == null)
                        {
                            DSNUFrameHigh = fliFrameHigh.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        }
                    }
                }

                // The low DSNU frame is reloaded whenever it is missing or not sensor-sized, even
                // if the high frame was just loaded successfully.
                if (DSNUFrameLow == null || (DSNUFrameLow.Length != (DisplayCamera.MaxImageWidth * DisplayCamera.MaxImageHeight)))
                {
                    fliFrameLow = GetFileFrame(LowDSNUFile);
                    if (fliFrameLow != null)
                    {
                        DSNUFrameLow = fliFrameLow.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        if (DSNUFrameLow == null)
                        {
                            DSNUFrameLow = fliFrameLow.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        }
                        else
                        {
                            if (DSNUFrameHigh == null)
                            {
                                DSNUFrameHigh = fliFrameLow.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                            }
                        }
                    }
                }

                // Restore properties
                _UsePRNUFiles = usePRNUFilesPrevious;
                _UseDSNUFiles = useDSNUFilesPrevious;
                _IsUseAPIForMerge = isUseAPIForMerge;

                // Ensure the files have been read successfully
                if (DisplayCamera.Type == CameraType.GEN1 || DisplayCamera.HDRSetting == FPROHDR.FPRO_HDR_DISABLED)
                {
                    if (DSNUFrameLow == null)
                    {
                        MessageBox.Show("Low Reference file is invalid.\nSelect a different file or deselect 'Use DSNU Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return false;
                    }
                }
                else
                {
                    if (DSNUFrameHigh == null || DSNUFrameLow == null)
                    {
                        MessageBox.Show("Reference files are invalid.\nSelect different files or deselect 'Use DSNU Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return false;
                    }
                }

                // Ensure the DSNU frames are valid
                if ((DSNUFrameHigh != null && DSNUFrameHigh.Length != (DisplayCamera.MaxImageWidth * DisplayCamera.MaxImageHeight)) || (DSNUFrameLow != null && DSNUFrameLow.Length != (DisplayCamera.MaxImageWidth * DisplayCamera.MaxImageHeight)))
                {
                    MessageBox.Show("The DSNU files must be the size of the entire sensor.\nPlease select different files or deselect 'Use DSNU Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }
            }

            // Now try PRNU
            if (UsePRNUFiles)
            {
                // Disable PRNU usage until we are finished reading in the reference file(s)
                _UsePRNUFiles = false;

                // Disable DSNU usage until we are finished reading in the reference file(s)
                _UseDSNUFiles = false;

                // Disable IsUseAPIForMerge until we are finished reading in the reference file(s)
                _IsUseAPIForMerge = false;

                // Try to read a HighPRNUFile
                if (PRNUFrameHigh == null || (PRNUFrameHigh.Length != (DisplayCamera.MaxImageWidth * DisplayCamera.MaxImageHeight)))
                {
                    fliFrameHigh = GetFileFrame(HighPRNUFile);
                    if (fliFrameHigh != null)
                    {
                        PRNUFrameHigh = fliFrameHigh.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        if (PRNUFrameHigh == null)
                        {
                            PRNUFrameHigh = fliFrameHigh.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        }
                    }
                }

                if (PRNUFrameLow == null || (PRNUFrameLow.Length != (DisplayCamera.MaxImageWidth * DisplayCamera.MaxImageHeight)))
                {
                    fliFrameLow = GetFileFrame(LowPRNUFile);
                    if (fliFrameLow != null)
                    {
                        PRNUFrameLow = fliFrameLow.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        if (PRNUFrameLow == null)
                        {
                            PRNUFrameLow = fliFrameLow.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        }
                    }
                }

                // Restore properties
                _UsePRNUFiles = usePRNUFilesPrevious;
                _UseDSNUFiles = useDSNUFilesPrevious;
                _IsUseAPIForMerge = isUseAPIForMerge;

                // Ensure the files have been read successfully
                if (DisplayCamera.Type == CameraType.GEN1 || DisplayCamera.HDRSetting == FPROHDR.FPRO_HDR_DISABLED)
                {
                    if (PRNUFrameLow == null)
                    {
                        MessageBox.Show("Low PRNU file is invalid.\nSelect a different file or deselect 'Use PRNU Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return false;
                    }
                }
                else
                {
                    if (PRNUFrameHigh == null || PRNUFrameLow == null)
                    {
                        MessageBox.Show("PRNU files are invalid.\nSelect different files or deselect 'Use PRNU Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return false;
                    }
                }

                // Ensure the PRNU frames are valid
                if ((PRNUFrameHigh != null && PRNUFrameHigh.Length != (DisplayCamera.MaxImageWidth * DisplayCamera.MaxImageHeight)) || (PRNUFrameLow != null && PRNUFrameLow.Length != (DisplayCamera.MaxImageWidth * DisplayCamera.MaxImageHeight)))
                {
                    MessageBox.Show("The PRNU files must be the size of the entire sensor.\nPlease select different files or deselect 'Use DSNU Files'.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }
            }

            // Send the new settings to the camera
            if ((UseDSNUFiles || UsePRNUFiles) & sendFilesIfNeeded)
            {
                // Each pair is sent only when its option is on, so disabling one kind clears it on
                // the camera while the other kind is still sent.
                ActiveCamera.SetReferenceFrames(UseDSNUFiles ? DSNUFrameHigh : null, UseDSNUFiles ? DSNUFrameLow : null, UsePRNUFiles ? PRNUFrameHigh : null, UsePRNUFiles ? PRNUFrameLow : null);
            }

            // Restore properties
            _UsePRNUFiles = usePRNUFilesPrevious;
            _UseDSNUFiles = useDSNUFilesPrevious;
            _IsUseAPIForMerge = isUseAPIForMerge;

            return true;
        }


        /// <summary>
        /// Populate the threshold frame.
        /// NOTE: The driver will disable the threshold setting if no threshold file is available.
        /// </summary>
        /// <returns>Always true.</returns>
        public bool IsValidThresholdFile()
        {
            PopulateThresholdFrame(0);
            return true;
        }

        /// <summary>
        /// Load in the specified tool sequneces from disk.
        /// </summary>
        /// <param name="fileName">file that defines tool sequences</param>
        /// <returns>Collection of sequence entries</returns>
        public ObservableCollection<string> LoadToolSequence(string fileName)
        {
            // Returned as it is (empty) when the user declines to create the file or when reading
            // fails, so callers always get a non-null collection.
            ObservableCollection<string> retval = new ObservableCollection<string>();


            // The tool sequences folder lives under the machine-wide CommonApplicationData folder,
            // shared by all users.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TOOL_SEQUENCES_FOLDER);
            try
            {
                // Instantiate a serializer to read in the XML file.
                XmlSerializer deserializer = new XmlSerializer(typeof(ObservableCollection<string>));

                // Create a data directory (with write-access by all) if it doesn't exist.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    DirectoryInfo dirInfo = new DirectoryInfo(directory);
                    DirectorySecurity dirSec = dirInfo.GetAccessControl();
                    // This grants Everyone (the World SID) full control, inherited by files and
                    // subfolders. NoPropagateInherit limits the inherited rule to direct children
                    // only, so it does not pass further down the tree.
                    dirSec.AddAccessRule(new FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                    dirInfo.SetAccessControl(dirSec);
                }

                // Check the file exists.
                if (!File.Exists(directory + @"\" + fileName))
                {
                    // Ask the user if he/she wants to create a settings file instead of reading one.
                    if (MessageBox.Show(
                        @"The settings file: " + fileName + @" does not exist. Would you like to create it?",
                        @"File Does Not Exist",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Exclamation,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Yes)
                    {
                        // A new file holds the empty collection. It is then read back below like
                        // any existing file, so both paths return the same way.
                        TextWriter writer = new StreamWriter(directory + @"\" + fileName);
                        deserializer.Serialize(writer, retval);
                        writer.Close();
                    }
                    else
                    {
                        return retval;
                    }
                }

                // Read the settings file.
                FileStream settings = new FileStream(directory + @"\" + fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The stream is only closed on success. If deserialization throws, the catch shows
                // the error and the empty collection is returned.
                retval = (ObservableCollection<string>)deserializer.Deserialize(settings);
                settings.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"The following error was encountered when opening the settings file:" + '\x0A' + directory + @"\" + fileName + '\x0A' + '\x0A' + ex.Message,
                    @"Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);
            }

            return retval;
        }




        /// <summary>
        /// Read the device type from the specified tool settings file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public int GetDeviceTypeFromSettings(string fileName)
        {
            // Initialize return value
            var retVal = 0;

            // Set the path to the data folder
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TOOL_TOOL_SETTINGS_FOLDER);

            // Instantiate an serializer and deserialize
            var deserializer = new XmlSerializer(typeof(FliProToolSettings));

            // Read in the existing properties>
            try
            {
                // Ensure the file exists.
                if (File.Exists(directory + @"\" + fileName) != true)
                {
                    MessageBox.Show("The settings file: " + fileName + " does not exist.");
                    return retVal;
                }

                var settings = new FileStream(directory + @"\" + fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Only DeviceType is taken from the deserialized settings. The rest of the object
                // is discarded.
                var ts = (FliProToolSettings)deserializer.Deserialize(settings);
                retVal = ts.DeviceType;
                settings.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"The following error was encountered when opening the settings file:" + '\x0A' + directory + @"\" + fileName + '\x0A' + '\x0A' + ex.Message,
                    @"Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);
            }

            return retVal;
        }

        /// <summary>
        /// Load in the specified image (*.jpg, *.bmp, *.fit, *.fts) from disk.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public FliFrame GetFileFrame(string fileName)
        {
            // Returns null when the path does not exist. Callers in this class rely on that null
            // to keep their cached frames.
            FliFrame fliFrame = null;

            if (File.Exists(fileName))
            {
                FliProCamera camera = CreateFromFileCamera(fileName);
                // The temporary file camera copies the active camera's properties, so the frame is
                // parsed with the same settings as live images.
                camera.CopyCameraProperties(ActiveCamera);
                SetHistogramSettings(camera);
                camera.ClearFrameList();
                // ProcessFileData is reached through a cast. It assumes CreateFromFileCamera
                // returns a FliProCameraFromFile.
                fliFrame = ((FliProCameraFromFile)camera).ProcessFileData(string.Empty, 0, 0);
                fliFrame.IsCapturedAndProcessed = false;

                // Process and add the frame to the GUI
                camera.LastFrameQueued = fliFrame;
                fliFrame.ParseRawImageData(camera, 0);
                // ForcePurge is used because the frame list was just cleared. The loaded frame
                // then becomes the only frame, at index 1.
                camera.AddFrame(fliFrame, FliProCamera.PurgeActionEnum.ForcePurge);
                camera.CurrentFrame = fliFrame;
                camera.CurrentFrameIndex = 1;
            }

            return fliFrame;
        }

        /// <summary>
        /// Load in the specified settings from disk. Create if file does not exist.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="raiseMessage">Bool to determine if there should be a warning message raised.</param>
        /// <param name="isSequence">Bool to determine if this is a settings or a sequence file.</param>
        /// <returns>True if successful.</returns>
        public bool LoadToolSettings(string fileName, bool isSequence, bool raiseMessage = true)
        {

            // isSequence picks the TOOL_TOOL_SETTINGS_FOLDER. Default and previous settings always
            // go to TOOL_SETTINGS_FOLDER, held in directoryOld.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), isSequence ? TOOL_TOOL_SETTINGS_FOLDER : TOOL_SETTINGS_FOLDER);
            string directoryOld = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TOOL_SETTINGS_FOLDER);
            try
            {
                // Change the colon to an underscore
                fileName = fileName.Replace(":", "_");

                // Instantiate a serializer to read in the XML file.
                XmlSerializer deserializer = new XmlSerializer(typeof(FliProToolSettings));

                // Create a data directory (with write-access by all) if it doesn't exist.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    DirectoryInfo dirInfo = new DirectoryInfo(directory);
                    DirectorySecurity dirSec = dirInfo.GetAccessControl();
                    dirSec.AddAccessRule(new FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                    dirInfo.SetAccessControl(dirSec);
                }

                // DefaultSettings.xml holds a freshly constructed FliProToolSettings. It is
                // written once and never overwritten here.
                if (!File.Exists(directoryOld + @"\" + @"DefaultSettings.xml"))
                {
                    TextWriter writerD = new StreamWriter(directoryOld + @"\" + @"DefaultSettings.xml");
                    FliProToolSettings defaultToolSettingsD = new FliProToolSettings();
                    deserializer.Serialize(writerD, defaultToolSettingsD);
                    writerD.Close();
                }
                // PreviousSettings.xml captures the current ToolSettings only when the file does
                // not yet exist.
                if (!File.Exists(directoryOld + @"\" + @"PreviousSettings.xml"))
                {
                    TextWriter writerP = new StreamWriter(directoryOld + @"\" + @"PreviousSettings.xml");
                    deserializer.Serialize(writerP, ToolSettings);
                    writerP.Close();
                }

                    // Check the file exists.
                if (!File.Exists(directory + @"\" + fileName))
                {
                    // Ask the user if he/she wants to create a settings file instead of reading one.
                    if (raiseMessage)
                    {
                        if (MessageBox.Show(
                            @"The settings file: " + fileName + @" does not exist. Would you like to create it?",
                            @"File Does Not Exist",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Exclamation,
                            MessageBoxResult.OK,
                            MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Yes)
                        {
                            TextWriter writer = new StreamWriter(directory + @"\" + fileName);
                            deserializer.Serialize(writer, ToolSettings);
                            writer.Close();
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // When no prompt is wanted, the file is created silently from the current
                        // settings, after UpdateToolSettings(false) has refreshed them.
                        TextWriter writer = new StreamWriter(directory + @"\" + fileName);
                        UpdateToolSettings(false);
                        deserializer.Serialize(writer, ToolSettings);
                        writer.Close();
                    }
                }

                // Read the settings file.
                FileStream settings = new FileStream(directory + @"\" + fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                // This replaces ToolSettings entirely with the file contents, including a file
                // that was just written from ToolSettings above.
                ToolSettings = (FliProToolSettings)deserializer.Deserialize(settings);

                // Update public properties
                UseSavedSettings = ToolSettings.UseSavedSettings;

                // Update driver log and temperature polling timer
                if (UseSavedSettings)
                {
                    DriverDebugLogActive = ToolSettings.DriverDebugLogActive;
                    base.OnPropertyChanged("CameraManager.DriverDebugLogActive");

                    // Update temperature polling timer
                    TemperatureTimerActive = ToolSettings.TemperatureTimerActive;
                    base.OnPropertyChanged("CameraManager.TemperatureTimerActive");
                }

                settings.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"The following error was encountered when opening the settings file:" + '\x0A' + directory + @"\" + fileName + '\x0A' + '\x0A' + ex.Message,
                    @"Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Write the text to the debug log.
        /// </summary>
        /// <param name="text"></param>
        public void LogEvent(string text)
        {
            this.debugLogger.LogInfo(text);
        }

        /// <summary>
        /// Write the tool settings to the camera unless it is already being initialized.
        /// </summary>
        /// <param name="camera"></param>
        /// <param name="filterWheel"></param>
        /// <param name="useFromFile"></param>
        public void PopulateCameraWithToolSettings(FliProCamera camera, FliProFilterWheel filterWheel, bool useFromFile)
        {
            // IsInitializedFromSettings is a re-entry guard. A call made while settings are
            // already being written returns at once.
            if (camera.IsInitializedFromSettings)
            {
                return;
            }
            else
            {
                camera.IsInitializedFromSettings = true;
                PublishStatus("Writing Settings...", false);
                // This runs synchronously on the calling thread despite its name. The flag is
                // cleared only after it returns.
                PopulateCameraWithToolSettingsThread(camera, filterWheel, useFromFile);
                camera.IsInitializedFromSettings = false;
            }
        }

        #endregion Processing Methods

        public static void NameThread(string name)
        {
            // A thread's Name can be set only once in .NET Framework, and a second assignment
            // throws, so an existing name is kept.
            if (string.IsNullOrEmpty(Thread.CurrentThread.Name))
            {
                Thread.CurrentThread.Name = name;
            }
        }
    }
}
