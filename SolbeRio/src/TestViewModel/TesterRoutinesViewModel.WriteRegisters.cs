/*
 * Partial view-model code for the tester's low-level register and image routines. It turns
 * hexadecimal text fields into I2C register writes and flash writes on the active camera, merges
 * two saved frames into one HDR frame, and grabs two frames to build a clamped pixel difference.
 * WriteRegister() and WriteRegistersBlock() validate and parse user text, then both pass the
 * values to WriteRegister(DeviceID_Enum, Int64, UInt64), which packs the bytes and calls SendRaw.
 * MergeFrames and GrabTwoAndSubtractClickThread share the routineActive flag to refuse a new start
 * while one is running, and both call OnActiveJobCompleteAction when they finish.
 * GrabTwoAndSubtract_Click starts the difference routine on a worker thread, or cancels the
 * exposure when pressed while its caption reads abort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using DrataNo;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel: CalteBex.Mvvm.ObservableProperties
    {
        /// <summary>
        /// Checks that a valid camera is active, then validates the DeviceAddress and DeviceData
        /// text as hexadecimal and checks the address range for the selected DeviceIDEnum. It hands
        /// the parsed values to the packing overload, and it stops at the first failed check after
        /// showing a warning.
        /// </summary>
        public void WriteRegister()
        {
            if (this.fliProCameraManager.ValidCameraActive())
            {
                if (DeviceAddress == null || DeviceAddress.Length == 0)
                {
                    // MessageBoxOptions.DefaultDesktopOnly shows the warning on the default
                    // desktop without an owner window. Every failed check in this method shows its
                    // message and returns, so nothing is sent.
                    MessageBox.Show("Device Address required.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                if (DeviceData == null || DeviceData.Length == 0)
                {
                    MessageBox.Show("Device Data required.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                Int64 data_address = 0;
                try
                {
                    // Convert.ToInt64 with base 16 accepts plain hex digits or a 0x prefix, so
                    // "1A2B" and "0x1A2B" both give 6699.
                    data_address = Convert.ToInt64(DeviceAddress, 16);
                }
                catch (System.Exception ex)
                {
                    // Non-hex text throws FormatException and too many digits throws
                    // OverflowException; both are caught here and shown with their message.
                    MessageBox.Show("Error encountered converting Data Address: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                // The 8051 target takes a two-byte register address, so values up to 0xFFFF pass.
                // Every other device ID gets a single address byte and is held to 0xFF, matching
                // the packet layout built in the overload.
                if (DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_8051)// max address 0xffff (16-bit)
                {
                    if (data_address > 0xffff)
                    {
                        MessageBox.Show("Device Address must be 00-FFFF", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    }
                }
                else // max address 0xff (8-bit)
                {
                    if (data_address > 0xff)
                    {
                        MessageBox.Show("Device Address must be 00-FF", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    }
                }

                ulong data_data = 0;
                try
                {
                    // Data is parsed as unsigned 64-bit, but the packing overload keeps only the
                    // low four bytes, or the low byte for the DAC IDs. For example, "1122334455"
                    // is written as 22 33 44 55.
                    data_data = Convert.ToUInt64(DeviceData, 16);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("Error encountered converting Device Data: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                // The status is negative when the send fails; the overload has already set
                // SetRegisterStatus to ERROR in that case.
                int status = this.WriteRegister(DeviceIDEnum, data_address, data_data);
            }
        }

        /// <summary>
        /// Order and format for I2C command. Use different template for DAC I2C device ID types.
        /// [ Target Address ][ Device Address ][ Data High (if two byte address) ][ Data Low (or full 8-Bit data value) ] - Address starts at index 2 of array
        /// Register page address for DAC devices: 0x10, combined with the device address shifted left by one.
        /// </summary>
        /// <param name="deviceIDEnum"></param>
        /// <param name="address"></param>
        /// <param name="dataValue"></param>
        public int WriteRegister(DeviceID_Enum deviceIDEnum, Int64 address, UInt64 dataValue)
        {
            // Builds the I2C packet in txpacket and returns SendRaw's status. dataLength counts
            // only the leading bytes that were filled (7 at most), so SendRaw gets the 16-byte
            // buffer plus the count of bytes in use.
            int dataLength = 0;
            byte[] txpacket = new byte[16];
            byte[] dataByteArray = new byte[4];
            int i;
            int numDataBtyes = 4;

            // Cleared at the start of each write so that an ERROR from an earlier call does not
            // remain after a successful send.
            SetRegisterStatus = string.Empty;

            // Set-up data bytes
            if ((deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_1)
                || (deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_2))
            {
                // Set up two data bytes containing specific 8-Bit data value
                dataByteArray = new byte[2];
                // DAC devices take one data byte followed by a zero byte. The cast keeps the low 8
                // bits, so 0x1A5 becomes 0xA5.
                dataByteArray[0] = (byte)dataValue;
                dataByteArray[1] = 0;
                numDataBtyes = 2;
            }
            else
            {
                // Splits the value into four big-endian bytes by repeated division. For
                // 0x12345678, index 3 gets 0x78, then index 2 gets 0x56, index 1 gets 0x34 and
                // index 0 gets 0x12; anything above 32 bits is dropped.
                for (i = (numDataBtyes - 1); i >= 0; i--)
                {
                    dataByteArray[i] = (byte)(dataValue % 0x100);
                    dataValue /= 0x100;
                }
            }

            // Set-up device address, i2c channel and destination ID (Target Board)
            txpacket[0] = (byte)(((int)deviceIDEnum) << 1);

            // Byte 0 already holds the device ID's numeric value shifted left by one, so an ID of
            // 0x28 would give 0x50. The 8051 gets a high and a low address byte (0x1A2B becomes
            // 0x1A then 0x2B), followed by four data bytes from index 3, for a total length of 7.
            if (deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_8051)
            {
                txpacket[1] = (byte)((address >> 8) & 0xFF);
                txpacket[2] =  (byte)(address & 0xFF);

                System.Buffer.BlockCopy(dataByteArray, 0, txpacket, 3, numDataBtyes);
                dataLength = 3 + numDataBtyes;
            }
            else if((deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_1)
                || (deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_2))
            {
                // The address is moved up one bit and ORed with 0x10, so address 3 gives 0x16; the
                // byte cast keeps only the low 8 bits of the result. Two data bytes follow from
                // index 2, for a length of 4.
                txpacket[1] = (byte)(0x10 | (address << 1)); // 01 0000 + address

                System.Buffer.BlockCopy(dataByteArray, 0, txpacket, 2, numDataBtyes);
                dataLength = 2 + numDataBtyes;
            }
            else
            {
                // All other devices get one address byte and four data bytes from index 2, for a
                // length of 6. The callers in this file have already limited the address to 0xFF.
                txpacket[1] = (byte)address;

                System.Buffer.BlockCopy(dataByteArray, 0, txpacket, 2, numDataBtyes);
                dataLength = 2 + numDataBtyes;
            }

            // SendRaw reports failure with a negative value, and only that case sets
            // SetRegisterStatus.
            int status = fliProCameraManager.ActiveCamera.SendRaw(txpacket, dataLength);

            if (status < 0)
            {
                SetRegisterStatus = "ERROR";
            }

            return status;
        }

        /// <summary>
        /// Writes a list of registers from RegistersBlockText, one address,data or address=data
        /// pair per line. Each pair is parsed and range-checked like WriteRegister() and then sent
        /// through the packing overload, in text order.
        /// </summary>
        public void WriteRegistersBlock()
        {
            if (this.fliProCameraManager.ValidCameraActive())
            {
                // An empty block shows a warning and sends nothing.
                if (RegistersBlockText == null || RegistersBlockText.Length == 0)
                {
                    MessageBox.Show("Send Data required.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                // Windows line endings are converted to plain newlines first. Otherwise a stray
                // carriage return would stay at the end of each data field and make the hex
                // conversion fail.
                List<string> addressDataPairs = RegistersBlockText.Replace("\r\n", "\n").Split('\n').ToList();

                foreach (string addressDataPair in addressDataPairs)
                {
                    // The comma form is tried first, and the equals form only when no comma is
                    // present. Extra fields are ignored, and a line such as "00=12,34" splits on
                    // the comma and then fails when "00=12" is read as an address.
                    var args = addressDataPair.Split(',').ToList();

                    if(args.Count < 2)
                    {
                        args = addressDataPair.Split('=').ToList();

                        // A line with no separator stops the whole block here, including a blank
                        // line or the empty line left by a trailing newline. Pairs on earlier
                        // lines have already been written and are not undone.
                        if(args.Count < 2)
                        {
                            MessageBox.Show("Invalid data format at address pair: " + addressDataPair + "\nPairs must be: 00,1234567  or 00=1234567", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            return;
                        }
                    }
                       
                    Int64 data_address = 0;
                    try
                    {
                        data_address = Convert.ToInt64(args[0], 16);
                    }
                    catch (System.Exception ex)
                    {
                        MessageBox.Show("Error encountered converting Data Address from pair: " + addressDataPair + "n\nError: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    }

                    // The per-device address limits are the same as for the single write; a line
                    // that fails them ends the block at that line.
                    if (DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_8051)// max address 0xffff (16-bit)
                    {
                        if (data_address > 0xffff)
                        {
                            MessageBox.Show("Device Address must be 00-FFFF", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            return;
                        }
                    }
                    else // max address 0xff (8-bit)
                    {
                        if (data_address > 0xff)
                        {
                            MessageBox.Show("Device Address must be 00-FF", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            return;
                        }
                    }

                    ulong data_data = 0;
                    try
                    {
                        data_data = Convert.ToUInt64(args[1], 16);
                    }
                    catch (System.Exception ex)
                    {
                        MessageBox.Show("Error encountered converting Device Data: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    }

                    // Each pair is sent as soon as it is parsed, so a bad line stops the block
                    // partway rather than causing the whole block to be rejected.
                    int status = this.WriteRegister(DeviceIDEnum, data_address, data_data);
                }
            }
        }

        /// <summary>
        /// Write address and data into flash memory
        /// </summary>
        public void WriteToFlashMemory()
        {
            // Address, data and mask are parsed as 32-bit unsigned values and passed, with the
            // device ID, to the camera's flash write in a single call. Text worth more than 32
            // bits fails conversion and is reported.
            if (fliProCameraManager.ValidCameraActive())
            {
                if (DeviceAddress == null || DeviceAddress.Length == 0)
                {
                    MessageBox.Show("Device Address required.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                UInt32 data_address = 0;
                try
                {
                    data_address = Convert.ToUInt32(DeviceAddress, 16);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("Error encountered converting Data Address: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                // Same per-device address limits as the register write: 0xFFFF for the 8051, 0xFF
                // for all other IDs.
                if (DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_8051)// max address 0xffff (16-bit)
                {
                    if (data_address > 0xffff)
                    {
                        MessageBox.Show("Device Address must be 00-FFFF", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    }
                }
                else // max address 0xff (8-bit)
                {
                    if (data_address > 0xff)
                    {
                        MessageBox.Show("Device Address must be 00-FF", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    }
                }

                UInt32 data_data = 0;
                try
                {
                    // DeviceData has no separate emptiness check here; a null value converts to
                    // zero, as Convert does for null strings.
                    data_data = Convert.ToUInt32(DeviceData, 16);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("Error encountered converting Device Data: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                UInt32 data_mask = 0;
                try
                {
                    // The mask is parsed the same way and passed on unchanged; the camera's
                    // WriteToFlashMemory decides how it is used.
                    data_mask = Convert.ToUInt32(DeviceMask, 16);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("Error encountered converting Device Mask: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                // The device ID is turned into a UInt32 through the enum's GetHashCode value
                // rather than through a direct cast.
                fliProCameraManager.ActiveCamera.WriteToFlashMemory((UInt32)DeviceIDEnum.GetHashCode(), data_address, data_data, data_mask);
            }
        }

        /// <summary>
        /// Path of the file chosen by BrowseHighGainFile_Click; MergeFrames reads it and rejects a
        /// null or empty value.
        /// </summary>
        public string HighGainFile
        {
            get { return _HighGainFile; }
            set
            {
                SetValue(ref _HighGainFile, value, "HighGainFile");
            }
        }

        /// <summary>
        /// Path of the file chosen by BrowseLowGainFile_Click; MergeFrames reads it and rejects a
        /// null or empty value.
        /// </summary>
        public string LowGainFile
        {
            get { return _LowGainFile; }
            set
            {
                SetValue(ref _LowGainFile, value, "LowGainFile");
            }
        }

        /// <summary>
        /// Lets the user pick a file with a WinForms open dialog that starts in the saved
        /// OpenFileDirectory. On OK the path is stored, and the file's folder is written back to
        /// the tool settings through UpdateToolSettings, so the next browse starts there.
        /// </summary>
        public void BrowseHighGainFile_Click()
        {
            using (System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog1.Title = "Select File List";

                openFileDialog1.Filter = "All Files (*.*)|*.*";
                openFileDialog1.CheckFileExists = true;
                openFileDialog1.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                // RestoreDirectory makes the dialog put the process's current directory back after
                // it closes.
                openFileDialog1.RestoreDirectory = true;

                if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    HighGainFile = openFileDialog1.FileName;

                    fliProCameraManager.ToolSettings.OpenFileDirectory = Path.GetDirectoryName(HighGainFile);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
        }

        /// <summary>
        /// Same flow as the high-gain browse, except the chosen path is stored in LowGainFile.
        /// </summary>
        public void BrowseLowGainFile_Click()
        {
            using (System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog1.Title = "Select File List";

                openFileDialog1.Filter = "All Files (*.*)|*.*";
                openFileDialog1.CheckFileExists = true;
                openFileDialog1.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                openFileDialog1.RestoreDirectory = true;

                if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    LowGainFile = openFileDialog1.FileName;

                    fliProCameraManager.ToolSettings.OpenFileDirectory = Path.GetDirectoryName(LowGainFile);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
        }

        /// <summary>
        /// Merges a Low Gain camera file with a High Gain camera file using the gain table
        /// associated with the camera's device type. Makes an HDR merged frame of the results.
        /// </summary>
        private void MergeFrames()
        {
            // routineActive is shared with the grab-and-subtract routine. If it is already set,
            // this call returns at once, without publishing status or raising the completion
            // action.
            if (routineActive)
            {
                return;
            }
            routineActive = true;
            fliProCameraManager.PublishStatus("Merging Frames ... ");

            // Both paths must be set. Otherwise the status shows Aborted, the flag is cleared and
            // completion is reported as failed with no frame; a size mismatch below uses the same
            // exit.
            if ((HighGainFile == null) || (HighGainFile.Length == 0)
                || (LowGainFile == null) || (LowGainFile.Length == 0)
                )
            {
                System.Windows.Forms.MessageBox.Show("Both Low Gain and High Gain Files are require.", "Warning",
                                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                fliProCameraManager.PublishStatus("Aborted", true);
                routineActive = false;
                fliProCameraManager.OnActiveJobCompleteAction(new DrataNo.FliProCameraManager.ActiveJobCompleteEventArgs(false, (DrataNo.FliFrame)null));
                return;
            }

            // Each file is loaded through its own from-file camera. The frame list is cleared,
            // ProcessFileData reads the file into a frame, the raw data is parsed with that
            // camera, and the frame is added and made current.
            DrataNo.FliProCamera LGcamera = fliProCameraManager.CreateFromFileCamera(HighGainFile);
            LGcamera.ClearFrameList();
            DrataNo.FliFrame LowGainFrame = ((DrataNo.FliProCameraFromFile)LGcamera).ProcessFileData("", 0, 0);
            LowGainFrame.ParseRawImageData(LGcamera);
            LGcamera.AddFrame(LowGainFrame, DrataNo.FliProCamera.PurgeActionEnum.ForcePurge);
            LGcamera.CurrentFrame = LowGainFrame;
            LGcamera.CurrentFrameIndex = 1;

            // The low-gain pixel array is preferred; if the frame has none, its high-gain array is
            // used instead.
            UInt16[] LowGainArray = LowGainFrame.GetPixelArray(DrataNo.FliFrame.FliImageType.LowGain);
            DrataNo.ImageStatistics LowGainStatistics = LowGainFrame.LowGainImageStatistics;
            if (LowGainArray == null)
            {
                LowGainArray = LowGainFrame.GetPixelArray(DrataNo.FliFrame.FliImageType.HighGain);
                DrataNo.ImageStatistics HighGainStatistics = LowGainFrame.HighGainImageStatistics;
            }

            DrataNo.FliProCamera HGcamera = fliProCameraManager.CreateFromFileCamera(LowGainFile);
            HGcamera.ClearFrameList();
            DrataNo.FliFrame HighGainFrame = ((DrataNo.FliProCameraFromFile)HGcamera).ProcessFileData("", 0, 0);
            HighGainFrame.ParseRawImageData(HGcamera);
            HGcamera.AddFrame(HighGainFrame, DrataNo.FliProCamera.PurgeActionEnum.ForcePurge);
            HGcamera.CurrentFrame = HighGainFrame;
            HGcamera.CurrentFrameIndex = 1;

            // Same fallback for the second file: low-gain pixels first, and high-gain pixels when
            // that array is null.
            UInt16[] HighGainArray = HighGainFrame.GetPixelArray(DrataNo.FliFrame.FliImageType.LowGain);
            DrataNo.ImageStatistics LowGainHighGainStatistics = LowGainFrame.LowGainImageStatistics;
            if (HighGainArray == null)
            {
                HighGainArray = HighGainFrame.GetPixelArray(DrataNo.FliFrame.FliImageType.HighGain);
                DrataNo.ImageStatistics HighGainHighGainStatistics = LowGainFrame.HighGainImageStatistics;
            }

            // The two pixel arrays are used together as one frame's data, so frames of different
            // total width or height are rejected before any merged camera is created.
            if ((LowGainFrame.FrameAreaWHTotal.W != HighGainFrame.FrameAreaWHTotal.W) ||
                (LowGainFrame.FrameAreaWHTotal.H != HighGainFrame.FrameAreaWHTotal.H))
            { 
                System.Windows.Forms.MessageBox.Show("Both Low Gain and High Gain Files need to be the same size Frames.", "Warning",
                                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                fliProCameraManager.PublishStatus("Aborted", true);
                routineActive = false;
                fliProCameraManager.OnActiveJobCompleteAction(new DrataNo.FliProCameraManager.ActiveJobCompleteEventArgs(false, (DrataNo.FliFrame)null));
                return;
            }

            // GetValidFilename builds an .rcd name from MANUALLY_MERGED_FILE_NAME in the high-gain
            // file's folder. A from-file camera is then created under that name to hold the merged
            // frame.
            string newFileName = FliProCamera.GetValidFilename(Path.GetDirectoryName(HighGainFile), MANUALLY_MERGED_FILE_NAME, ".rcd");
            DrataNo.FliProCamera MergedCamera = fliProCameraManager.CreateFromFileCamera(newFileName);
            MergedCamera.ClearFrameList();

            // The merged frame starts as a copy of the first loaded frame, so it keeps that
            // frame's size and metadata until they are overwritten below.
            DrataNo.FliFrame MergedFrame = LowGainFrame.CopyToNewFrame();
            
            // The merged camera takes the first file camera's device type, and that type selects
            // which default gain tables it loads. Any other type gets the generic tables.
            MergedCamera.DeviceType = LGcamera.DeviceType;
            if ( ( MergedCamera.DeviceType == DrataNo.FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) ||
                 ( MergedCamera.DeviceType == DrataNo.FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) )
            {
                MergedCamera.SetDefaultGainTablesKepler0400(true);
            }
            else if ( MergedCamera.DeviceType == DrataNo.FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KEPLER_KL4040.GetHashCode() )
            {
                MergedCamera.SetDefaultGainTablesKepler4040(true);
            }
            else
            {
                MergedCamera.SetDefaultGainTables();
            }

            // The copy is tagged with the merged file name, and its processing flags are reset so
            // it carries no processing state from the source frame.
            MergedFrame.CameraID = newFileName;
            MergedFrame.UnscrambleImage = false;
            MergedFrame.UnscrambleImageBandWidth = 0; // prevent further processing of image, this is a fully processed image as a stack
            MergedFrame.IsProcessed = false;
            MergedFrame.IsProcessing = false;
            MergedFrame.IsQueued = false;
            MergedFrame.IsTestFrame = false;
            MergedFrame.TestName = MANUALLY_MERGED_FILE_NAME;

            // New statistics objects replace the copied ones, which described the source frame's
            // pixels.
            MergedFrame.LowGainImageStatistics = new DrataNo.ImageStatistics();
            MergedFrame.HighGainImageStatistics = new DrataNo.ImageStatistics();
            MergedFrame.MergedImageStatistics = new DrataNo.ImageStatistics();

            // Most of what we want has now been saved for us during the Unscrambling phase, we just need to change the
            // Arrays and make sure that the HDR and Stacked flags are set.

            MergedFrame.FrameMetaData.IsStackedFrame = true;

            // The loaded arrays become the frame's pixel data and the raw bytes are dropped. Both
            // bit depths are set to 16 to match the UInt16 arrays.
            MergedFrame.SetAverageArrays(HighGainArray, LowGainArray, null);
            MergedFrame.RawData = null;
            MergedFrame.BitsPerPixel = 16;
            MergedFrame.FrameMetaData.DataPixelBitDepth = 16;
            MergedFrame.FrameMetaData.SensorPixelBitDepth = 16;

            MergedFrame.FrameMetaData.HDRMode = true;
            MergedFrame.FrameMetaData.PixelOrderedImage = true;

            MergedFrame.FrameMetaData.CameraModel = "MergedResults";
            MergedFrame.FrameMetaData.CameraSerialNumber = "MergedResults";

            // Turn off shifted averaging in the merged file
            MergedFrame.FrameMetaData.UseShiftedAveraging = false;

            // Binning and gain indices are taken from the currently active camera, not from either
            // file. When that camera uses software binning, 1 is recorded instead of HBin or VBin.
            MergedFrame.FrameMetaData.HorizontalBinning = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.HBin);
            MergedFrame.FrameMetaData.VerticalBinning = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.VBin);

            // The gain indices are converted to metadata indices through the active camera's own
            // high- and low-gain tables.
            MergedFrame.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
            MergedFrame.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);

            // SetMetadata is given the merged camera, and that camera then records the frame as
            // its LastFrameQueued.
            MergedFrame.SetMetadata(MergedCamera);
            MergedCamera.LastFrameQueued = MergedFrame;

            // The merged camera becomes the active camera before the frame is queued, so the
            // completion result below reads the merged camera's IsAborted flag.
            fliProCameraManager.SetActiveCamera(newFileName);
            this.DiagSubroutine = "Final";
            FrameQueue.InsertFrame(MergedFrame);

            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new DrataNo.FliProCameraManager.ActiveJobCompleteEventArgs( !fliProCameraManager.ActiveCamera.IsAborted, (DrataNo.FliFrame)null));
        }

        /// <summary>
        /// Caption of the grab-and-subtract button, switched between the grab and abort constants.
        /// GrabTwoAndSubtract_Click compares it with the abort text to decide whether a press
        /// starts a run or cancels one.
        /// </summary>
        public string GrabTwoAndSubtractButtonText
        {
            get { return _GrabTwoAndSubtractButtonText; }
            set
            {
                SetValue(ref _GrabTwoAndSubtractButtonText, value, "GrabTwoAndSubtractButtonText");
            }
        }

        /// <summary>
        /// Offset added to each high-gain difference pixel before clamping, used only when
        /// UseDifferenceFactors is true.
        /// </summary>
        public int HighGainDiffFactor
        {
            get { return _HighGainDiffFactor; }
            set
            {
                SetValue(ref _HighGainDiffFactor, value, "HighGainDiffFactor");
            }
        }

        /// <summary>
        /// Offset added to each low-gain difference pixel before clamping, used only when
        /// UseDifferenceFactors is true.
        /// </summary>
        public int LowGainDiffFactor
        {
            get { return _LowGainDiffFactor; }
            set
            {
                SetValue(ref _LowGainDiffFactor, value, "LowGainDiffFactor");
            }
        }

        /// <summary>
        /// Offset added to each merged difference pixel before clamping, used only when
        /// UseDifferenceFactors is true.
        /// </summary>
        public int MergedDiffFactor
        {
            get { return _MergedDiffFactor; }
            set
            {
                SetValue(ref _MergedDiffFactor, value, "MergedDiffFactor");
            }
        }

        public bool SubtractBiasFilesFromDisplay
        {
            get { return _SubtractBiasFilesFromDisplay; }
            set
            {
                SetValue(ref _SubtractBiasFilesFromDisplay, value, "SubtractBiasFilesFromDisplay");
            }
        }
        
        public bool UseDifferenceFactors
        {
            get { return _UseDifferenceFactors; }
            set
            {
                // When SetValue reports a change, notifications are raised for this property and
                // for UsePixelSummingAndDifferenceFactors, so bindings to the combined property
                // are refreshed too.
                if (SetValue(ref _UseDifferenceFactors, value, "UseDifferenceFactors"))
                {
                    OnPropertyChanged("UseDifferenceFactors");
                    OnPropertyChanged("UsePixelSummingAndDifferenceFactors");
                }
            }
        }

        public bool UseHistogramCutoffs
        {
            get { return _UseHistogramCutoffs; }
            set
            {
                SetValue(ref _UseHistogramCutoffs, value, "UseHistogramCutoffs");
            }
        }

        public bool UseRegionFile
        {
            get { return _UseRegionFile; }
            set
            {
                SetValue(ref _UseRegionFile, value, "UseRegionFile");
            }
        }

        /// <summary>
        /// Acts as a toggle. While the caption reads abort, a press cancels the running exposure
        /// and restores the grab caption; otherwise it switches the caption to abort and starts
        /// GrabTwoAndSubtractClickThread on a new thread, keeping the UI thread free while frames
        /// are awaited.
        /// </summary>
        public void GrabTwoAndSubtract_Click()
        {
            Thread thread = new Thread(() => { GrabTwoAndSubtractClickThread(); });

            // this is for the case where FrameGrabInProgress drops to false - to abort it.
            if(GrabTwoAndSubtractButtonText.Equals(GRAB_TWO_AND_SUBTRACT_BUTTON_TEXT_ABORT))
            {
                this.fliProCameraManager.ActiveCamera.CancelExposure();
                GrabTwoAndSubtractButtonText = GRAB_TWO_AND_SUBTRACT_BUTTON_TEXT_GRAB;
            }
            else
            {
                GrabTwoAndSubtractButtonText = GRAB_TWO_AND_SUBTRACT_BUTTON_TEXT_ABORT;
                thread.Start();
            }
        }

        /// <summary>
        /// Captures two frames one after the other and subtracts the first from the second, pixel
        /// by pixel, for each gain array the frames share. The result is queued as a new
        /// DifferenceResults frame. The camera's frame-count mode is forced to SINGLE for the run
        /// and restored at the end.
        /// </summary>
        public void GrabTwoAndSubtractClickThread()
        {
            DrataNo.FliProCameraManager.NameThread("GrabTwoAndSubtractClickThread");
            string status = "Done";
            FliFrame Frame1 = null, Frame2 = null;
            UInt16[] Array1A = null;
            UInt16[] Array1D = null;
            UInt16[] Array1M = null;
            UInt16[] Array2A = null;
            UInt16[] Array2D = null;
            UInt16[] Array2M = null;

            // This guard is shared with MergeFrames; returning here leaves status, frame-count
            // mode and the button caption untouched.
            if (routineActive)
            {
                return;
            }
            routineActive = true;

            this.fliProCameraManager.PublishStatus("Taking Difference ... ");
            // The newest frame already held becomes the starting marker, and GetNextFrame below is
            // given this marker when polling for a new frame.
            DrataNo.FliFrame latestFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();

            fliProCameraManager.StatusProgressInitialize(true);
            fliProCameraManager.SetStatusProgress(2);

            // LEDOnTime is refreshed from the value and units fields before either capture path
            // runs.
            this.LEDOnTime = DrataNo.FliProCamera.GetTimeFromUnits(this.LEDOnTimeValue, this.LEDOnTimeUnits);

            DrataNo.FliPro.FliFrameCount FrameCount = fliProCameraManager.ActiveCamera.FrameCountType;
            // The current mode is saved here and put back after both captures and the subtraction.
            fliProCameraManager.ActiveCamera.FrameCountType = DrataNo.FliPro.FliFrameCount.SINGLE;
            
            // With UseTesterforExposure set, the Exposure helper takes each frame using the LED
            // on-time. Otherwise the camera is prepared with SetupHardwareMerge, and a failed
            // setup marks it aborted so that neither capture loop runs.
            if(this.UseTesterforExposure == true)
            {
                long tmp = DrataNo.FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);
                Frame1 = Exposure(tmp, false);
            }
            else
            {
                // Setup
                bool testResult = fliProCameraManager.ActiveCamera.SetupHardwareMerge();
                fliProCameraManager.ActiveCamera.IsAborted = !testResult;
            
                if(fliProCameraManager.ActiveCamera.IsAborted == false)
                {
                    fliProCameraManager.ActiveCamera.GrabFrame();
    
                    // Wait for Frame
                    while (true && !fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        // Get Frames
                        Frame1 = fliProCameraManager.ActiveCamera.GetNextFrame(latestFrame);
    
                        // Clearing frames are skipped: the marker moves past them and polling
                        // continues until another frame arrives. The loop sleeps
                        // CONTINUOUS_PROGRESS_BAR_COUNT milliseconds between checks and also stops
                        // on abort.
                        if ((Frame1 != null) && (Frame1.IsClearingFrame))
                        {
                            latestFrame = Frame1;
                            Frame1 = null;
                        }
    
                        if (Frame1 == null)
                        {
                            System.Threading.Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                        else
                        {
                            break;
                        }
                    }
    
                    // Wait for frame to process
                    while (true && !fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        // Receiving the frame object is not enough; the loop also waits for
                        // IsCapturedAndProcessed before the pixel arrays are read, unless the
                        // camera is aborted first.
                        if (Frame1.IsCapturedAndProcessed)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }
                }
            }

            // take a second image
            if (fliProCameraManager.ActiveCamera.IsAborted == false)
            {
                // The second capture runs only if the first one was not aborted.
                if (this.UseTesterforExposure == true)
                {
                    long tmp = DrataNo.FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);
                    Frame2 = Exposure(tmp, false);
                }
                else
                {
                    // The first frame is passed as the marker to GetNextFrame for the second
                    // capture, and clearing frames are skipped the same way as before.
                    latestFrame = Frame1;

                    fliProCameraManager.ActiveCamera.GrabFrame();

                    // Wait for Frame
                    while (true && !fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        // Get Frames
                        Frame2 = fliProCameraManager.ActiveCamera.GetNextFrame(latestFrame);

                        if ((Frame2 != null) && (Frame2.IsClearingFrame))
                        {
                            latestFrame = Frame2;
                            Frame2 = null;
                        }

                        if (Frame2 == null)
                        {
                            System.Threading.Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Wait for frame to process
                    while (true && !fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        if (Frame2.IsCapturedAndProcessed)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }
                }
            }

            // Put data into arrays.
            if (fliProCameraManager.ActiveCamera.IsAborted == false && Frame1 != null && Frame2 != null)
            {
                // A is the low-gain array, D the high-gain array and M the merged array of each
                // frame. Any of them may be null when a frame lacks that image type.
                Array1A = Frame1.GetPixelArray(FliFrame.FliImageType.LowGain);
                Array1D = Frame1.GetPixelArray(FliFrame.FliImageType.HighGain);
                Array1M = Frame1.GetPixelArray(FliFrame.FliImageType.Merged);

                Array2A = Frame2.GetPixelArray(FliFrame.FliImageType.LowGain);
                Array2D = Frame2.GetPixelArray(FliFrame.FliImageType.HighGain);
                Array2M = Frame2.GetPixelArray(FliFrame.FliImageType.Merged);
            }

            // created array for the difference
            if (
                        // Test Frame data exists for LG , HG, or Merged and test data is same type as subtracted
                        (   (fliProCameraManager.ActiveCamera.IsAborted == false) &&
                            (Array1A != null) && (Array2A != null) && (Array1A.Length == Array2A.Length)     )
                     || (   (Array1D != null) && (Array2D != null) && (Array1D.Length == Array2D.Length)     )
                     || (  (Array1M != null) && (Array2M != null) && (Array1M.Length == Array2M.Length) )
                )
            {
                //This section will perform a difference of the two low gain arrays first always
                //The result will then be done for High if it exists
                //Finally the merged array will be subtracted, if it exists
                int tempLength = 0;
                // The loop count starts as the low-gain length. When the second frame is HDR, it
                // is replaced by the high-gain length and then the merged length if those arrays
                // exist, so the last of the three that exists sets the count.
                if(Array1A != null)
                {
                    tempLength = Array1A.Length;
                }
                if (Frame2.FrameMetaData.HDRMode == true)
                {
                    if (Array2D != null)
                    {
                        tempLength = Array1D.Length;
                    }
                    if (Array2M != null)
                    {
                        tempLength = Array1M.Length;
                    }
                }
                // Offsets apply only when UseDifferenceFactors is true; otherwise each pixel is
                // the plain second-minus-first value.
                int lowGainFactor = UseDifferenceFactors == true ? LowGainDiffFactor : 0;
                int highGainFactor = UseDifferenceFactors == true ? HighGainDiffFactor : 0;
                int mergedFactor = UseDifferenceFactors == true ? MergedDiffFactor : 0;

                int tempInt = 0;
                for (int i = 0; i < tempLength; i++)
                {
                    if (Array1A != null)
                    {
                        // UInt16 values are promoted to int before subtracting, so the result can
                        // go negative; it is then clamped to 0..0xFFFF. For example, 100 - 150 + 0
                        // gives 0, while a factor of 100 gives 50. The result overwrites Array1A
                        // in place.
                        tempInt = (int)(Array2A[i] - Array1A[i] + lowGainFactor);
                        if (tempInt > 0xffff)
                        {
                            tempInt = 0xffff;
                        }

                        if (tempInt < 0)
                        {
                            tempInt = 0;
                        }

                        Array1A[i] = (UInt16)tempInt;
                    }

                    if (Array1D != null)
                    {
                        // The high-gain and merged differences follow the same promote-and-clamp
                        // steps, each with its own factor, and overwrite Array1D and Array1M.
                        tempInt = (int)(Array2D[i] - Array1D[i] + highGainFactor);
                        if (tempInt > 0xffff)
                        {
                            tempInt = 0xffff;
                        }

                        if (tempInt < 0)
                        {
                            tempInt = 0;
                        }

                        Array1D[i] = (UInt16)tempInt;
                    }

                    if (Array1M != null)
                    {
                        tempInt = (int)(Array2M[i] - Array1M[i] + mergedFactor);
                        if (tempInt > 0xffff)
                        {
                            tempInt = 0xffff;
                        }

                        if (tempInt < 0)
                        {
                            tempInt = 0;
                        }

                        Array1M[i] = (UInt16)tempInt;
                    }
                }

                if (
                    (fliProCameraManager.ActiveCamera.IsAborted == false) &&
                    (Frame1 != null) && (Frame2 != null)
                    ) // frameGrabinProgress set to false to abort, check flag before creating frame
                {
                    // Copying Frame1 keeps its size, binning and metadata; the difference arrays
                    // replace its pixels below.
                    FliFrame newFrame = Frame1.CopyToNewFrame();

                    newFrame.UnscrambleImage = false;
                    newFrame.UnscrambleImageBandWidth = 0; // prevent further processing of image
                    newFrame.IsProcessed = false;
                    newFrame.IsProcessing = false;
                    newFrame.IsQueued = false;
                    newFrame.IsTestFrame = false;
                    newFrame.TestName = "DifferenceResults";

                    // New statistics objects are created only for the gain types that produced a
                    // difference.
                    if (Array1A != null)
                    {
                        newFrame.LowGainImageStatistics = new DrataNo.ImageStatistics();
                    }

                    if (Frame1.FrameMetaData.HDRMode == true && Array1D != null)
                    {
                        newFrame.HighGainImageStatistics = new DrataNo.ImageStatistics();
                    }

                    newFrame.FrameMetaData.IsStackedFrame = true;

                    // The three difference arrays become the frame's pixel data, and the raw bytes
                    // are dropped so the copy holds only the 16-bit results.
                    newFrame.SetAverageArrays(Array1A, Array1D, Array1M);
                    newFrame.RawData = null;
                    newFrame.BitsPerPixel = 16;    // all frames are xformed to 16 bit unsigned ints
                    newFrame.FrameMetaData.DataPixelBitDepth = 16;
                    newFrame.FrameMetaData.SensorPixelBitDepth = 16;

                    newFrame.FrameMetaData.PixelOrderedImage = true;

                    newFrame.FrameMetaData.CameraModel = "DifferenceResults";
                    newFrame.FrameMetaData.CameraSerialNumber = "DifferenceResults";

                    // Turn off shifted averaging in the merged file, not used anymore
                    newFrame.FrameMetaData.UseShiftedAveraging = false;

                    newFrame.FrameMetaData.HorizontalBinning = Frame1.FrameMetaData.HorizontalBinning;
                    newFrame.FrameMetaData.VerticalBinning =  Frame1.FrameMetaData.VerticalBinning;
                    // done for bogus caption instead of last capture time, only works this way
                    newFrame.FrameMetaData.CaptureString = DateTime.Now.ToString("yyyy-mm-ddTHH:mm:ss.ffffff");
                    // The frame is recorded on the active camera and DiagSubroutine is set to
                    // Final before queuing, as MergeFrames does.
                    fliProCameraManager.ActiveCamera.LastFrameQueued = newFrame;

                    this.DiagSubroutine = "Final";

                    FrameQueue.InsertFrame(newFrame);
                }
            }
            // The flag is cleared on every path past the guard, including aborted captures, before
            // status and settings are restored.
            routineActive = false;

            // An abort at any stage reports Error instead of Done.
            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                status = "Error";
            }

            fliProCameraManager.PublishStatus(status, true);
            // Restores the frame-count mode saved at the start and returns the caption to grab, so
            // the next press starts a new run.
            fliProCameraManager.ActiveCamera.FrameCountType = FrameCount;
            this.GrabTwoAndSubtractButtonText = GRAB_TWO_AND_SUBTRACT_BUTTON_TEXT_GRAB;

            // Completion is reported as successful only when the camera was not aborted, with no
            // frame attached; any result frame has already been handed to FrameQueue.
            fliProCameraManager.OnActiveJobCompleteAction(new DrataNo.FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, (DrataNo.FliFrame)null));
        }
    }
}
