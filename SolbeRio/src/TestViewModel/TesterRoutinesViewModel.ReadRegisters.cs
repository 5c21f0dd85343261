/*
 * Diagnostic routines for the tester view model that talk to the camera hardware through raw send
 * and receive commands on the active camera. ReadRegister(deviceID, address, ref value) is the
 * shared read path. It builds a command whose first byte is the device number shifted left with a
 * read flag, and it decodes the reply as a big-endian 32-bit value, or a 16-bit value for the
 * DACs; writes go through WriteRegister. The FPGA offset methods unpack or pack eight 9-bit fields
 * across three consecutive registers and expose them as hex strings in bound properties, so a read
 * followed by a write puts back the same bits. Other routines rebuild a queued frame from the
 * latest frame's dummy pixel data, toggle a sensor-bypass bit by read-modify-write, stream a
 * row-mask list into a FIFO, and dump registers 00–FF as text.
 */
using System;
using System.Windows;


using DrataNo;
using System.Linq;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : CalteBex.Mvvm.ObservableProperties
    {

    /// <summary>
    /// Copies merge and display settings from cpvm onto the camera manager's cameras. The gain,
    /// offset and threshold values go to ActiveCamera, and the per-channel temperatures, line
    /// offsets and electrons-per-count values go to DisplayCamera. Nothing is checked or converted
    /// here, so each value lands exactly as cpvm holds it.
    /// </summary>
    private void SetMergeImageSettings()
    {
      fliProCameraManager.ActiveCamera.ADUsPerElectron = cpvm.ADUsPerElectron;
      fliProCameraManager.ActiveCamera.MergeOverride = cpvm.MergeOverride;
      fliProCameraManager.ActiveCamera.CorrectHistogram = cpvm.CorrectHistogram;
      fliProCameraManager.ActiveCamera.GainRatio = cpvm.GainRatio;
      fliProCameraManager.ActiveCamera.LineOffset = cpvm.LineOffset;
      fliProCameraManager.ActiveCamera.HighLowThreshold = cpvm.HighLowThreshold;
      fliProCameraManager.DisplayCamera.Temperature1 = cpvm.Temperature1;
      fliProCameraManager.DisplayCamera.Temperature2 = cpvm.Temperature2;
      fliProCameraManager.DisplayCamera.Temperature3 = cpvm.Temperature3;
      fliProCameraManager.DisplayCamera.LineOffset1 = cpvm.LineOffset1;
      fliProCameraManager.DisplayCamera.LineOffset2 = cpvm.LineOffset2;
      fliProCameraManager.DisplayCamera.LineOffset3 = cpvm.LineOffset3;
      fliProCameraManager.DisplayCamera.ActiveElectronsPerCountLow = cpvm.ActiveElectronsPerCountLow;
      fliProCameraManager.DisplayCamera.ActiveElectronsPerCountHigh = cpvm.ActiveElectronsPerCountHigh;
    }

    /// <summary>
    /// Raised through OnVisibilityChangeAction, which passes this view model as the sender.
    /// </summary>
    public event EventHandler<EventArgs> VisibilityChangeAction;
    public virtual void OnVisibilityChangeAction(EventArgs e)
    {
      // The delegate is copied to a local first, so an unsubscribe on another thread between the
      // null check and the call cannot leave a null delegate to invoke.
      EventHandler<EventArgs> handler = VisibilityChangeAction;
      if (handler != null)
        handler(this, e);
    }

    /// <summary>
    /// Builds a new frame whose raw bytes are laid out as hardware output: a metadata header, then
    /// the latest frame's low-gain dummy pixels, then its high-gain dummy pixels in HDR mode. It
    /// then queues that frame with UnscrambleImage set. The job-complete event is raised on every
    /// path, including the one where the camera has no frame.
    /// </summary>
    public void ScrambleFrame()
    {
      //Overdrive the FliFrame based on the format expected by the hardware (attempts to create an image frame from a scrambled frame)
      FliFrame frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
      if (frame == null)
      {
        MessageBox.Show("There are no frames in the selected Camera.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
        goto FinishUp;
      }

      FliFrame scrambledFrame = new FliFrame(fliProCameraManager.ActiveCamera);

      // Byte count of one gain plane: two bytes per 16-bit pixel over the full width and height.
      // For example, a width of 100 and a height of 50 give 100 × 2 × 50 = 10000 bytes.
      int dummyPixelLength = frame.FrameAreaWHTotal.W * 2 * frame.FrameAreaWHTotal.H;

      fliProCameraManager.PublishStatus("Scramble Frame in progress ... ", false);

      scrambledFrame.CameraID = frame.CameraID;
      scrambledFrame.BitsPerPixel = 16;
      scrambledFrame.FrameAreaWH = frame.FrameAreaWH;
      scrambledFrame.FrameAreaWHTotal = frame.FrameAreaWHTotal;
      scrambledFrame.IsValid = frame.IsValid;
      scrambledFrame.FrameMetaData = frame.FrameMetaData;
      // Both bit depths are forced to 16 to match the two-bytes-per-pixel size used for the plane
      // copies below.
      scrambledFrame.FrameMetaData.SensorPixelBitDepth = 16;
      scrambledFrame.FrameMetaData.DataPixelBitDepth = 16;
      // With software binning the header reports 1, otherwise the camera's hardware HBin;
      // VerticalBinning on the next line follows the same rule with VBin.
      scrambledFrame.FrameMetaData.HorizontalBinning = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.HBin);
      scrambledFrame.FrameMetaData.VerticalBinning = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.VBin);
      // Each gain field takes the metadata index that GetMetadataIndexFromGainIndex finds for the
      // camera's current high or low gain index in the matching table.
      scrambledFrame.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
      scrambledFrame.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);
      // The buffer holds the metadata header plus one plane. With the 10000-byte example and HDR
      // off this is MetadataLength + 10000, and the block below adds a second 10000 bytes in HDR
      // mode.
      scrambledFrame.RawDataLength = (uint)(dummyPixelLength + scrambledFrame.FrameMetaData.MetadataLength);

      if (frame.FrameMetaData.HDRMode)
      {
        scrambledFrame.RawDataLength += (uint)dummyPixelLength;
      }

      // The header is serialized only after every metadata field above is set, so its bytes carry
      // the binning, gains and 16-bit depths.
      byte[] metadataArray = scrambledFrame.FrameMetaData.GetByteArray();
      scrambledFrame.RawData = new byte[scrambledFrame.RawDataLength];

      // The header fills bytes 0 to MetadataLength − 1, and the pixel planes start right after it.
      Buffer.BlockCopy(metadataArray, 0, scrambledFrame.RawData, 0, scrambledFrame.FrameMetaData.MetadataLength);

      // Marks the frame with UnscrambleImage and this view model's BandWidth; code that handles
      // the queued frame reads these flags.
      scrambledFrame.UnscrambleImage = true;
      scrambledFrame.UnscrambleImageBandWidth = this.BandWidth;

      // The low-gain plane goes right after the header. In HDR mode the high-gain plane follows at
      // MetadataLength + dummyPixelLength, which fills the buffer exactly to RawDataLength.
      Buffer.BlockCopy(frame.LowGainDummyPixelArray, 0, scrambledFrame.RawData, scrambledFrame.FrameMetaData.MetadataLength, dummyPixelLength);

      if (frame.FrameMetaData.HDRMode)
      {
        Buffer.BlockCopy(frame.HighGainDummyPixelArray, 0, scrambledFrame.RawData, scrambledFrame.FrameMetaData.MetadataLength + dummyPixelLength, dummyPixelLength);
      }

      fliProCameraManager.ActiveCamera.LastFrameQueued = scrambledFrame;
      this.DiagSubroutine = "Final";
      FrameQueue.InsertFrame(scrambledFrame);
      fliProCameraManager.PublishStatus("Done", true);

    // Both the normal path and the no-frame jump arrive here. The event reports success when the
    // camera is not aborted and carries no further data.
    FinishUp:

      fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
    }

    /// <summary>
    /// SetNoSensorTest reads this flag to decide whether the bypass bit is set or cleared.
    /// </summary>
    public bool NoSensorAvailable
    {
      get { return this._NoSensorAvailable; }
      set { this.SetValue(ref this._NoSensorAvailable, value, "NoSensorAvailable"); }
    }

    public bool SensorConnected
    {
      get { return this._SensorConnected; }
      set { this.SetValue(ref this._SensorConnected, value, "SensorConnected"); }
    }

    /// <summary>
    /// Read-modify-write of FPGA register 0x0C. It reads the register's bytes, sets or clears bit
    /// 0x20 of the fourth byte depending on NoSensorAvailable, and writes all the bytes back so the
    /// other bits keep their values. The job-complete event fires whether or not a valid camera was
    /// active.
    /// </summary>
    public void SetNoSensorTest()
    {

      // Only for testing purposes on systems that don't have a sensor attached.
      if (fliProCameraManager.ValidCameraActive(true))
      {

        // Get from FPGA
        const uint DEVICE_FPGA_ADDRESS = 0x0C;
        const uint FPGA_DEVICE_CONTROL_B_BIT = 0x20;
        int numberOfDataBytes = 0;
        byte[] theCommand = new byte[16];
        // The first byte is the FPGA device number shifted left one place with the low bit set to
        // 1, the read form of the command; only two command bytes are sent.
        theCommand[0] = (byte)((DeviceID_Enum.I2C_DEVICE_ID_FPGA.GetHashCode() << 1) | 1);
        theCommand[1] = (byte)(DEVICE_FPGA_ADDRESS);
        numberOfDataBytes = 2;
        byte[] result = fliProCameraManager.ActiveCamera.SendRecvRaw(theCommand, numberOfDataBytes);

        // The reply needs at least four bytes because the bit lives in result[3]. A null or
        // shorter reply shows the warning below and writes nothing.
        if (result != null && result.Length > 3)
        {
          if (this.NoSensorAvailable)
          {
            // Set 8051 firmware to ignore sensor communications
            result[3] |= (byte)FPGA_DEVICE_CONTROL_B_BIT;
          }
          else
          {
            // Set 8051 firmware to use adsensor communications
            result[3] &= unchecked((byte)~FPGA_DEVICE_CONTROL_B_BIT);
          }

          // The device byte is repeated with the low bit cleared for a write, and byte 1 still
          // holds register 0x0C from the read. The modified reply is copied in from byte 2, so it
          // must be at most 14 bytes to fit the 16-byte buffer; for example, a 4-byte reply gives
          // a 6-byte write.
          theCommand[0] = (byte)(DeviceID_Enum.I2C_DEVICE_ID_FPGA.GetHashCode() << 1);
          Buffer.BlockCopy(result, 0, theCommand, 2, result.Length);
          numberOfDataBytes = 2 + result.Length;
          fliProCameraManager.ActiveCamera.SendRaw(theCommand, numberOfDataBytes);

          if (this.NoSensorAvailable)
            MessageBox.Show("Success! No Sensor Test has been Activated", "Success", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
          else
            MessageBox.Show("Success! Using Sensor for Test has been Restored", "Success", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
        }
        else
        {
          // The message names the device and the register in hex so the failed read can be
          // identified.
          MessageBox.Show("Could not get valid results from device: 0x" + DeviceID_Enum.I2C_DEVICE_ID_FPGA.GetHashCode().ToString("X2") + " register: 0x" + DEVICE_FPGA_ADDRESS.ToString("X"), "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
        }
      }

      fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));

    }

    /// <summary>
    /// Each field below comes as a pair. The plain property holds the raw 9-bit value in hex, and
    /// WriteFPGARegister and WriteAllFPGARegister parse it back. The Value property holds display
    /// text in which bit 8 appears as a leading minus sign.
    /// </summary>
    public string BlueOffset
    {
      get { return this._BlueOffset; }
      set { this.SetValue(ref this._BlueOffset, value, "BlueOffset"); }
    }

    public string BlueOffsetValue
    {
      get { return this._BlueOffsetValue; }
      set { this.SetValue(ref this._BlueOffsetValue, value, "BlueOffsetValue"); }
    }

    public string GreenOffset
    {
      get { return this._GreenOffset; }
      set { this.SetValue(ref this._GreenOffset, value, "GreenOffset"); }
    }

    public string GreenOffsetValue
    {
      get { return this._GreenOffsetValue; }
      set { this.SetValue(ref this._GreenOffsetValue, value, "GreenOffsetValue"); }
    }

    public string RedOffset
    {
      get { return this._RedOffset; }
      set { this.SetValue(ref this._RedOffset, value, "RedOffset"); }
    }

    public string RedOffsetValue
    {
      get { return this._RedOffsetValue; }
      set { this.SetValue(ref this._RedOffsetValue, value, "RedOffsetValue"); }
    }

    public string BluePGAOffset
    {
      get { return this._BluePGAOffset; }
      set { this.SetValue(ref this._BluePGAOffset, value, "BluePGAOffset"); }
    }

    public string BluePGAOffsetValue
    {
      get { return this._BluePGAOffsetValue; }
      set { this.SetValue(ref this._BluePGAOffsetValue, value, "BluePGAOffsetValue"); }
    }

    public string GreenPGAOffset
    {
      get { return this._GreenPGAOffset; }
      set { this.SetValue(ref this._GreenPGAOffset, value, "GreenPGAOffset"); }
    }

    public string GreenPGAOffsetValue
    {
      get { return this._GreenPGAOffsetValue; }
      set { this.SetValue(ref this._GreenPGAOffsetValue, value, "GreenPGAOffsetValue"); }
    }

    public string RedPGAOffset
    {
      get { return this._RedPGAOffset; }
      set { this.SetValue(ref this._RedPGAOffset, value, "RedPGAOffset"); }
    }

    public string RedPGAOffsetValue
    {
      get { return this._RedPGAOffsetValue; }
      set { this.SetValue(ref this._RedPGAOffsetValue, value, "RedPGAOffsetValue"); }
    }

    /// <summary>
    /// ReadFPGARegister gives both mux texts the same hex, because no sign is applied to this field
    /// or to Configuration.
    /// </summary>
    public string MuxConfig
    {
      get { return this._MuxConfig; }
      set { this.SetValue(ref this._MuxConfig, value, "MuxConfig"); }
    }

    public string MuxConfigValue
    {
      get { return this._MuxConfigValue; }
      set { this.SetValue(ref this._MuxConfigValue, value, "MuxConfigValue"); }
    }

    public string Configuration
    {
      get { return this._Configuration; }
      set { this.SetValue(ref this._Configuration, value, "Configuration"); }
    }

    public string ConfigurationValue
    {
      get { return this._ConfigurationValue; }
      set { this.SetValue(ref this._ConfigurationValue, value, "ConfigurationValue"); }
    }

    /// <summary>
    /// Reads the three offset registers of the FPGA variant chosen by FPGADeviceIDEnum and splits
    /// them into eight 9-bit fields. A value that matches none of the four cases falls back to the
    /// AD9826E registers. Any exception is caught and shown in a message box.
    /// </summary>
    public void ReadFPGARegister()
    {
      try
      {
        // Return codes from ReadRegister are not checked. These values stay 0 when no valid camera
        // is active and are set to 0 on a null reply, so a failed read shows up as all-zero
        // fields.
        ulong register86Res0Reset = 0;
        ulong register86Res1Reset = 0;
        ulong register86Res2Reset = 0;

        // Defaults
        long register86Reg0 = FPGA_AD9826E_REG0;
        long register86Reg1 = FPGA_AD9826E_REG1;
        long register86Reg2 = FPGA_AD9826E_REG2;

        switch (this.FPGADeviceIDEnum)
        {
          case FPGADeviceID_Enum.FPGA_AD9826E:
            register86Reg0 = FPGA_AD9826E_REG0;
            register86Reg1 = FPGA_AD9826E_REG1;
            register86Reg2 = FPGA_AD9826E_REG2;
            break;

          case FPGADeviceID_Enum.FPGA_AD9826F:
            register86Reg0 = FPGA_AD9826F_REG0;
            register86Reg1 = FPGA_AD9826F_REG1;
            register86Reg2 = FPGA_AD9826F_REG2;
            break;

          case FPGADeviceID_Enum.FPGA_AD9826G:
            register86Reg0 = FPGA_AD9826G_REG0;
            register86Reg1 = FPGA_AD9826G_REG1;
            register86Reg2 = FPGA_AD9826G_REG2;
            break;

          case FPGADeviceID_Enum.FPGA_AD9826H:
            register86Reg0 = FPGA_AD9826H_REG0;
            register86Reg1 = FPGA_AD9826H_REG1;
            register86Reg2 = FPGA_AD9826H_REG2;
            break;
        }

        ReadRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, register86Reg0, ref register86Res0Reset);
        ReadRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, register86Reg1, ref register86Res1Reset);
        ReadRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, register86Reg2, ref register86Res2Reset);

        // The blue offset is split across two registers: bits 1–8 sit in the low bits of REG2, and
        // bit 0 sits in REG1 at bit position STATS_NEG_5_SIG_1_COL. REG2 is therefore shifted up
        // one and that single bit is added. For example, REG2 = 0x85 with that REG1 bit set gives
        // 0x10A + 1 = 0x10B.
        ulong BlueOffsetValue = ((register86Res2Reset << 1) + ((register86Res1Reset >> STATS_NEG_5_SIG_1_COL) & 1)) & 0x1FF;
        // REG1 layout: green offset in bits 22–30, red offset in bits 13–21, blue PGA offset in
        // bits 4–12, and the upper four bits of the green PGA offset in bits 0–3.
        ulong GreenOffsetValue = (register86Res1Reset >> 22) & 0x1FF;
        ulong RedOffsetValue = (register86Res1Reset >> 13) & 0x1FF;
        ulong BluePGAOffsetValue = (register86Res1Reset >> 4) & 0x1FF;
        // The green PGA offset straddles two registers: its low five bits are REG0 bits 27–31 and
        // its high four bits are REG1 bits 0–3. For example, 0x05 from REG0 and a REG1 low nibble
        // of 0xD give 0x05 + 0x1A0 = 0x1A5.
        ulong GreenPGAOffsetValue = (((register86Res0Reset >> 27) & 0x1F) + ((register86Res1Reset & 0xF) << 5)) & 0x1FF;
        // REG0 layout: red PGA offset in bits 18–26, mux config in bits 9–17, and configuration in
        // bits 0–8.
        ulong RedPGAOffsetValue = (register86Res0Reset >> 18) & 0x1FF;
        ulong MuxConfigValue = (register86Res0Reset >> 9) & 0x1FF;
        ulong ConfigurationValue = (register86Res0Reset & 0x1FF);

        // Bit 8 (0x100) of a 9-bit field is treated as the sign. When it is set, the text is a
        // minus sign followed by the value masked with BIT_ALIGNER_END_EYE_MASK; otherwise it is
        // the plain hex value.
        this.BlueOffsetValue = ((BlueOffsetValue & 0x00000100) == 0x100) ? "-" + (BlueOffsetValue & BIT_ALIGNER_END_EYE_MASK).ToString("X") : BlueOffsetValue.ToString("X");
        this.GreenOffsetValue = ((GreenOffsetValue & 0x00000100) == 0x100) ? "-" + (GreenOffsetValue & BIT_ALIGNER_END_EYE_MASK).ToString("X") : GreenOffsetValue.ToString("X");
        this.RedOffsetValue = ((RedOffsetValue & 0x00000100) == 0x100) ? "-" + (RedOffsetValue & BIT_ALIGNER_END_EYE_MASK).ToString("X") : RedOffsetValue.ToString("X");
        this.BluePGAOffsetValue = ((BluePGAOffsetValue & 0x00000100) == 0x100) ? "-" + (BluePGAOffsetValue & BIT_ALIGNER_END_EYE_MASK).ToString("X") : BluePGAOffsetValue.ToString("X");
        this.GreenPGAOffsetValue = ((GreenPGAOffsetValue & 0x00000100) == 0x100) ? "-" + (GreenPGAOffsetValue & BIT_ALIGNER_END_EYE_MASK).ToString("X") : GreenPGAOffsetValue.ToString("X");
        this.RedPGAOffsetValue = ((RedPGAOffsetValue & 0x00000100) == 0x100) ? "-" + (RedPGAOffsetValue & BIT_ALIGNER_END_EYE_MASK).ToString("X") : RedPGAOffsetValue.ToString("X");
        this.MuxConfigValue = (MuxConfigValue).ToString("X");
        this.ConfigurationValue = (ConfigurationValue).ToString("X");

        // The plain properties get the unmodified 9-bit value with the sign bit included, so
        // writing them back reproduces the same register bits.
        this.BlueOffset = BlueOffsetValue.ToString("X");
        this.GreenOffset = GreenOffsetValue.ToString("X");
        this.RedOffset = RedOffsetValue.ToString("X");
        this.BluePGAOffset = BluePGAOffsetValue.ToString("X");
        this.GreenPGAOffset = GreenPGAOffsetValue.ToString("X");
        this.RedPGAOffset = RedPGAOffsetValue.ToString("X");
        this.MuxConfig = MuxConfigValue.ToString("X");
        this.Configuration = ConfigurationValue.ToString("X");

      }
      catch (Exception ex)
      {
        MessageBox.Show("Error encountered writing the current values to the FPGA.\n\nError:" + ex.Message);
      }
    }

    /// <summary>
    /// Packs the eight hex fields the same way WriteFPGARegister does and writes the same three
    /// values to the register set of every FPGADeviceID_Enum value, in the order Enum.GetValues
    /// returns them. A parse error stops the method before any write, while a failure inside the
    /// loop leaves the variants already handled written.
    /// </summary>
    public void WriteAllFPGARegister()
    {
      try
      {
        // Base-16 Convert accepts hex digits with or without a 0x prefix; text that is not hex
        // throws, and the catch below reports it.
        UInt64 inputBlueVal = Convert.ToUInt64(BlueOffset, 16);
        UInt64 inputGreenVal = Convert.ToUInt64(GreenOffset, 16);
        UInt64 inputRedVal = Convert.ToUInt64(RedOffset, 16);
        UInt64 inputBluePGAVal = Convert.ToUInt64(BluePGAOffset, 16);
        UInt64 inputGreenPGAVal = Convert.ToUInt64(GreenPGAOffset, 16);
        UInt64 inputRedPGAVal = Convert.ToUInt64(RedPGAOffset, 16);
        UInt64 inputMuxConfigVal = Convert.ToUInt64(MuxConfig, 16);
        UInt64 inputConfigurationVal = Convert.ToUInt64(Configuration, 16);

        // Each field is cut to its 9-bit width, so an entry such as 3FF is written as 1FF. Larger
        // values lose their upper bits instead of spilling into neighbouring fields.
        UInt64 BlueVal = (inputBlueVal & 0x1FF);
        UInt64 GreenVal = (inputGreenVal & 0x1FF);
        UInt64 RedVal = (inputRedVal & 0x1FF);
        UInt64 BluePGAVal = (inputBluePGAVal & 0x1FF);
        UInt64 GreenPGAVal = (inputGreenPGAVal & 0x1FF);
        UInt64 RedPGAVal = (inputRedPGAVal & 0x1FF);
        UInt64 MuxConfigVal = (inputMuxConfigVal & 0x1FF);
        UInt64 ConfigurationVal = (inputConfigurationVal & 0x1FF);
        // This is the reverse of the read layout. REG0 gets the green PGA low five bits in bits
        // 27–31, red PGA in 18–26, mux in 9–17 and configuration in 0–8. REG1 gets blue bit 0 at
        // STATS_NEG_5_SIG_1_COL, green in 22–30, red in 13–21, blue PGA in 4–12 and the green PGA
        // high four bits in 0–3. REG2 gets blue bits 1–8; for example, green PGA 0x1A5 puts 0x05
        // into REG0 and 0xD into REG1.
        UInt64 Reg0 = ((GreenPGAVal & 0x1F) << 27) | ((RedPGAVal) << 18) | (MuxConfigVal << 9) | (ConfigurationVal);
        UInt64 Reg1 = ((BlueVal & 0x01) << STATS_NEG_5_SIG_1_COL) | ((GreenVal) << 22) | ((RedVal) << 13) | ((BluePGAVal) << 4) | (GreenPGAVal >> 5);
        UInt64 Reg2 = (BlueVal >> 1);
        long register86Reg0 = FPGA_AD9826E_REG0;
        long register86Reg1 = FPGA_AD9826E_REG1;
        long register86Reg2 = FPGA_AD9826E_REG2;
        // Each pass selects that variant's register set and writes REG0, REG1 and REG2 in that
        // order.
        foreach (FPGADeviceID_Enum value in Enum.GetValues(typeof(FPGADeviceID_Enum)))
        {
          switch (value)
          {
            case FPGADeviceID_Enum.FPGA_AD9826E:
              register86Reg0 = FPGA_AD9826E_REG0;
              register86Reg1 = FPGA_AD9826E_REG1;
              register86Reg2 = FPGA_AD9826E_REG2;
              break;

            case FPGADeviceID_Enum.FPGA_AD9826F:
              register86Reg0 = FPGA_AD9826F_REG0;
              register86Reg1 = FPGA_AD9826F_REG1;
              register86Reg2 = FPGA_AD9826F_REG2;
              break;

            case FPGADeviceID_Enum.FPGA_AD9826G:
              register86Reg0 = FPGA_AD9826G_REG0;
              register86Reg1 = FPGA_AD9826G_REG1;
              register86Reg2 = FPGA_AD9826G_REG2;
              break;

            case FPGADeviceID_Enum.FPGA_AD9826H:
              register86Reg0 = FPGA_AD9826H_REG0;
              register86Reg1 = FPGA_AD9826H_REG1;
              register86Reg2 = FPGA_AD9826H_REG2;
              break;
          }

          WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, register86Reg0, Reg0);
          WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, register86Reg1, Reg1);
          WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, register86Reg2, Reg2);
        }

      }
      catch (Exception ex)
      {
        MessageBox.Show("Error encountered writing the current values to the FPGA.\n\nError:" + ex.Message);
      }
    }

    /// <summary>
    /// Packs the eight fields as WriteAllFPGARegister does but writes only to the register set of
    /// the variant in FPGADeviceIDEnum, using AD9826E when the value matches none of the four
    /// cases. Any parse or write exception is shown in a message box.
    /// </summary>
    public void WriteFPGARegister()
    {
      try
      {
        UInt64 inputBlueVal = Convert.ToUInt64(BlueOffset, 16);
        UInt64 inputGreenVal = Convert.ToUInt64(GreenOffset, 16);
        UInt64 inputRedVal = Convert.ToUInt64(RedOffset, 16);
        UInt64 inputBluePGAVal = Convert.ToUInt64(BluePGAOffset, 16);
        UInt64 inputGreenPGAVal = Convert.ToUInt64(GreenPGAOffset, 16);
        UInt64 inputRedPGAVal = Convert.ToUInt64(RedPGAOffset, 16);
        UInt64 inputMuxConfigVal = Convert.ToUInt64(MuxConfig, 16);
        UInt64 inputConfigurationVal = Convert.ToUInt64(Configuration, 16);

        UInt64 BlueVal = (inputBlueVal & 0x1FF);
        UInt64 GreenVal = (inputGreenVal & 0x1FF);
        UInt64 RedVal = (inputRedVal & 0x1FF);
        UInt64 BluePGAVal = (inputBluePGAVal & 0x1FF);
        UInt64 GreenPGAVal = (inputGreenPGAVal & 0x1FF);
        UInt64 RedPGAVal = (inputRedPGAVal & 0x1FF);
        UInt64 MuxConfigVal = (inputMuxConfigVal & 0x1FF);
        UInt64 ConfigurationVal = (inputConfigurationVal & 0x1FF);
        // The packing matches WriteAllFPGARegister, so ReadFPGARegister's decoding recovers these
        // same nine-bit values.
        UInt64 Reg0 = ((GreenPGAVal & 0x1F) << 27) | ((RedPGAVal) << 18) | (MuxConfigVal << 9) | (ConfigurationVal);
        UInt64 Reg1 = ((BlueVal & 0x01) << STATS_NEG_5_SIG_1_COL) | ((GreenVal) << 22) | ((RedVal) << 13) | ((BluePGAVal) << 4) | (GreenPGAVal >> 5);
        UInt64 Reg2 = (BlueVal >> 1);

        long register86Reg0 = FPGA_AD9826E_REG0;
        long register86Reg1 = FPGA_AD9826E_REG1;
        long register86Reg2 = FPGA_AD9826E_REG2;

        switch (this.FPGADeviceIDEnum)
        {
          case FPGADeviceID_Enum.FPGA_AD9826E:
            register86Reg0 = FPGA_AD9826E_REG0;
            register86Reg1 = FPGA_AD9826E_REG1;
            register86Reg2 = FPGA_AD9826E_REG2;
            break;

          case FPGADeviceID_Enum.FPGA_AD9826F:
            register86Reg0 = FPGA_AD9826F_REG0;
            register86Reg1 = FPGA_AD9826F_REG1;
            register86Reg2 = FPGA_AD9826F_REG2;
            break;

          case FPGADeviceID_Enum.FPGA_AD9826G:
            register86Reg0 = FPGA_AD9826G_REG0;
            register86Reg1 = FPGA_AD9826G_REG1;
            register86Reg2 = FPGA_AD9826G_REG2;
            break;

          case FPGADeviceID_Enum.FPGA_AD9826H:
            register86Reg0 = FPGA_AD9826H_REG0;
            register86Reg1 = FPGA_AD9826H_REG1;
            register86Reg2 = FPGA_AD9826H_REG2;
            break;
        }

        WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, register86Reg0, Reg0);
        WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, register86Reg1, Reg1);
        WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, register86Reg2, Reg2);

      }
      catch (Exception ex)
      {
        MessageBox.Show("Error encountered writing the current values to the FPGA.\n\nError:" + ex.Message);
      }
    }

    public bool EqualRowsAboveAndBelowMidline
    {
      get { return this._EqualRowsAboveAndBelowMidline; }
      set { this.SetValue(ref this._EqualRowsAboveAndBelowMidline, value, "EqualRowsAboveAndBelowMidline"); }
    }

    public bool MergeCenterLineOnDC4320
    {
      get { return this._MergeCenterLineOnDC4320; }
      set { this.SetValue(ref this._MergeCenterLineOnDC4320, value, "MergeCenterLineOnDC4320"); }
    }

    /// <summary>
    /// Empties the mask list that Cobalt230xROIStart parses.
    /// </summary>
    public void ClearCobalt230xROIMaskBlock()
    {
      this.Cobalt230xROIMaskBlockText = String.Empty;
    }

    /// <summary>
    /// Loads a list of hex row-mask values into a FIFO through two registers of the device in
    /// DeviceIDEnum. Register 110 is written as a control word and read back as status, and
    /// register 111 receives the mask values. Nothing is sent without a valid active camera, and an
    /// empty list is refused before any register is touched.
    /// </summary>
    public void Cobalt230xROIStart()
    {
      const uint CFG_HOST_ADDR = 110;
      const uint SR_MASK_FIFO_HOST_ADDR = 111;

      UInt64 DataValue = 0;

      if (fliProCameraManager.ValidCameraActive(true))
      {
        if (string.IsNullOrEmpty(Cobalt230xROIMaskBlockText))
        {
          MessageBox.Show("A list of Row Mask Values is required.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
          return;
        }

        fliProCameraManager.PublishStatus("Colbalt 230x ROI ... ", false);

        // Reset 
        WriteRegister(DeviceIDEnum, CFG_HOST_ADDR, 0x2);
        // Writing 2 and then 0 to the control register is the reset step; the status is read only
        // after the value is back at 0.
        WriteRegister(DeviceIDEnum, CFG_HOST_ADDR, 0x0);

        // Poll Status Register for Errors - should be 0x0
        ReadRegister(DeviceIDEnum, CFG_HOST_ADDR, ref DataValue);

        // Bit 0x4 of the status value is treated as the error flag, both here after the reset and
        // again after the FIFO writes.
        if ((DataValue & 0x4) == 0x4)
        {
          MessageBox.Show("An Error occured when trying to Reset the FIFO.", "ERROR RESETTING FIFO", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
          fliProCameraManager.PublishStatus("Error.", true);
          return;
        }

        {
          // Start transfer 
          WriteRegister(DeviceIDEnum, CFG_HOST_ADDR, 0x1);

          // Loop Writes the FIFO - Transfer Block Data Here
          string[] parseResult = Cobalt230xROIMaskBlockText.Replace("\r\n", "\n").Split('\n').ToList().ToArray();
          // The text is split into lines after CRLF is turned into LF. Each line is parsed as one
          // hex value and written to register 111 in order, so the FIFO receives the values top to
          // bottom; for example, "1F\r\n20" sends 0x1F and then 0x20.
          for (uint line = 0; line < parseResult.Length; line++)
          {
            ulong ulDataInHexadecimal = 0;

            try
            {
              ulDataInHexadecimal = Convert.ToUInt64(parseResult[line], 16);

            }
            catch (Exception ex)
            {
              // On a bad line the control register is set back to 0 to end the transfer before
              // returning; values from earlier lines have already been written to the FIFO.
              MessageBox.Show("Error encountered converting Data to mask: " + parseResult[line] + "\n\nError: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
              // End transfer
              WriteRegister(DeviceIDEnum, CFG_HOST_ADDR, 0x0);
              fliProCameraManager.PublishStatus("Error.", true);
              return;
            }

            WriteRegister(DeviceIDEnum, SR_MASK_FIFO_HOST_ADDR, ulDataInHexadecimal);
          }

          // Poll Status Register for Errors - should be 0x0
          ReadRegister(DeviceIDEnum, CFG_HOST_ADDR, ref DataValue);
          if ((DataValue & 0x4) == 0x4)
          {
            MessageBox.Show("An Error occured Writing the mask list the FIFO.", "ERROR WRITING TO FIFO", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            fliProCameraManager.PublishStatus("Error.", true);
            return;
          }

          // End transfer
          WriteRegister(DeviceIDEnum, CFG_HOST_ADDR, 0x0);

          // Start
          WriteRegister(DeviceIDEnum, CFG_HOST_ADDR, (8));

          // End
          WriteRegister(DeviceIDEnum, CFG_HOST_ADDR, 0x0);
          // This point is reached only when every line parsed and the status showed no error.
          // After the transfer ends with 0, the value 8 and then 0 are written before Done is
          // reported.
          fliProCameraManager.PublishStatus("Done.", true);
        }
      }
    }

    /// <summary>
    /// Register numbers for the four FPGA variants. Each variant uses three consecutive registers,
    /// REG0 to REG2, and the variants follow one another from 0x8B to 0x96.
    /// </summary>
    const long FPGA_AD9826E_REG0 = 139L;     // 0x8B
    const long FPGA_AD9826E_REG1 = 140L;     // 0x8C
    const long FPGA_AD9826E_REG2 = 141L;     // 0x8D
    const long FPGA_AD9826F_REG0 = 142L;     // 0x8E
    const long FPGA_AD9826F_REG1 = 143L;     // 0x8F
    const long FPGA_AD9826F_REG2 = 144L;     // 0x90
    const long FPGA_AD9826G_REG0 = 145L;     // 0x91
    const long FPGA_AD9826G_REG1 = 146L;     // 0x92
    const long FPGA_AD9826G_REG2 = 147L;     // 0x93
    const long FPGA_AD9826H_REG0 = 148L;     // 0x94
    const long FPGA_AD9826H_REG1 = 149L;     // 0x95
    const long FPGA_AD9826H_REG2 = 150L;     // 0x96

    /// <summary>
    /// Cleared at the start of each ReadRegister(deviceID, …) call and set to "ERROR" when that
    /// read gets no reply, so it reflects only the latest read.
    /// </summary>
    public string SetRegisterStatus
    {
      get { return this._SetRegisterStatus; }
      set { this.SetValue(ref this._SetRegisterStatus, value, "SetRegisterStatus"); }
    }

    /// <summary>
    /// Empties the text that ReadRegistersBlock appends to.
    /// </summary>
    public void ClearRegistersBlock()
    {
      this.RegistersBlockText = String.Empty;
    }

    /// <summary>
    /// Reads one register at the hex address typed into DeviceAddress and shows the reply bytes as
    /// hex in DeviceResults, with DeviceResultsShort limited to the first four bytes. Unlike the
    /// overload below, it does not turn the reply into a number, so a reply of any length can be
    /// shown.
    /// </summary>
    public void ReadRegister()
    {
      if (fliProCameraManager.ValidCameraActive(true))
      {
        if (string.IsNullOrEmpty(DeviceAddress))
        {
          MessageBox.Show("Device Address required.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
          goto FinishUp;
        }

        Int64 intDeviceAddress = 0;
        int numberOfDataBytes = 0;
        byte[] theCommand = new byte[8];


        try
        {
          // The address text is parsed as hex; a parse failure shows a warning and ends without
          // sending anything.
          intDeviceAddress = Convert.ToInt64(DeviceAddress, 16);
        }
        catch (Exception ex)
        {
          MessageBox.Show("Error encountered converting Data Address: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
          goto FinishUp;
        }

        // The 8051 takes a 16-bit address from 00 to FFFF; every other device takes a single byte
        // from 00 to FF.
        if (DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_8051)
        {
          if (intDeviceAddress > 0xFFFF)
          {
            MessageBox.Show("Device Address must be 00-FFFF", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            goto FinishUp;
          }
        }
        else
        {
          if (intDeviceAddress > 0xFF)
          {
            MessageBox.Show("Device Address must be 00-FF", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            goto FinishUp;
          }
        }

        // set the read/write bit to 1
        theCommand[0] = (byte)((DeviceIDEnum.GetHashCode() << 1) | (uint)1);
        // The command shape depends on the device. The 8051 gets the address high byte then low
        // byte (3 bytes), and the host interface gets the address, three zero bytes and 0x02 (6
        // bytes). The DACs get 0x10 ORed with the address shifted left one (4 bytes; address 3
        // gives 0x16), and any other device gets just the address byte (2 bytes).
        if (DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_8051)
        {
          theCommand[1] = (byte)((intDeviceAddress >> 8) & 0xFF);
          theCommand[2] = (byte)(intDeviceAddress & 0xFF);
          numberOfDataBytes = 3;
        }
        else if (DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_QSFPHOSTIF)
        {
          theCommand[1] = (byte)(intDeviceAddress);
          theCommand[2] = (byte)(0x00);
          theCommand[3] = (byte)(0x00);
          theCommand[4] = (byte)(0x00);
          theCommand[5] = (byte)(0x02);
          numberOfDataBytes = 6;
        }
        else if (DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_1 || DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_2)
        {
          theCommand[1] = (byte)((UInt16)0x10 | (UInt16)intDeviceAddress << 1);
          numberOfDataBytes = 4;
        }
        else
        {
          theCommand[1] = (byte)(intDeviceAddress);
          numberOfDataBytes = 2;
        }

        byte[] result = fliProCameraManager.ActiveCamera.SendRecvRaw(theCommand, numberOfDataBytes);
        if (result == null)
        {
          SetRegisterStatus = "ERROR";
          this.DeviceResults = "ERROR";
          goto FinishUp;
        }
        else
        {
          this.DeviceResults = "0x";
          this.DeviceResultsShort = "0x";

          // For the DACs only the first reply byte is shown; for other devices every byte is
          // shown. For example, reply bytes 12 34 56 78 9A give DeviceResults 0x123456789A and
          // DeviceResultsShort 0x12345678.
          int length = (DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_1 || DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_2) ? 1 : result.Length;

          for (int i = 0; i < length; i++)
          {
            this.DeviceResults += result[i].ToString("X2");

            if (i < 4)
              this.DeviceResultsShort += result[i].ToString("X2");
          }
        }
      }

    FinishUp:

      return;
    }

    /// <summary>
    /// Shared read path for the FPGA, ROI and block routines. It builds the same device-specific
    /// command as the parameterless ReadRegister, sends it, and decodes the reply as a big-endian
    /// number. It returns 0 on success and -1 otherwise; with no valid camera, dataValue keeps
    /// whatever the caller passed in, and with a null reply it is set to 0.
    /// </summary>
    public int ReadRegister(DeviceID_Enum deviceIDEnum, Int64 address, ref UInt64 dataValue)
    {
      // Default failed return value
      int returnValue = -1;

      SetRegisterStatus = String.Empty;

      if (fliProCameraManager.ValidCameraActive(true))
      {

        int numberOfDataBytes = 0;
        byte[] theCommand = new byte[8];

        // set the read/write bit to 1
        theCommand[0] = (byte)((deviceIDEnum.GetHashCode() << 1) | (uint)1);
        if (deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_8051)
        {
          theCommand[1] = (byte)((address >> 8) & 0xFF);
          theCommand[2] = (byte)(address & 0xFF);
          numberOfDataBytes = 3;
        }
        else if (deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_QSFPHOSTIF)
        {
          theCommand[1] = (byte)(address);
          theCommand[2] = (byte)(0x00);
          theCommand[3] = (byte)(0x00);
          theCommand[4] = (byte)(0x00);
          theCommand[5] = (byte)(0x02);
          numberOfDataBytes = 6;
        }
        else if (deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_1 || deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_2)
        {
          theCommand[1] = (byte)((UInt16)0x10 | (UInt16)address << 1);
          numberOfDataBytes = 4;
        }
        else
        {
          theCommand[1] = (byte)(address);
          numberOfDataBytes = 2;
        }

        byte[] result = fliProCameraManager.ActiveCamera.SendRecvRaw(theCommand, numberOfDataBytes);
        if (result == null)
        {
          SetRegisterStatus = "ERROR";
          dataValue = 0;
          goto FinishUp;
        }
        else
        {
          // The reply is read as most-significant byte first, so on a little-endian machine the
          // array is reversed before BitConverter reads it. For example, 12 34 56 78 becomes 78 56
          // 34 12 and decodes to 0x12345678. The reply needs at least four bytes, or two for the
          // DACs, or BitConverter throws.
          if (BitConverter.IsLittleEndian)
          {
            Array.Reverse(result);
          }

          // DAC registers are read as 16-bit values and all other registers as 32-bit values;
          // either way the result is widened into the 64-bit dataValue.
          if (deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_1 || deviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_DAC_2)
            dataValue = BitConverter.ToUInt16(result, 0);
          else
            dataValue = BitConverter.ToUInt32(result, 0);

          returnValue = 0;
        }

      }

    FinishUp:

      return returnValue;
    }

    /// <summary>
    /// Appends a header and one line for each register from 00 to FF of the device in DeviceIDEnum,
    /// formatted like "1A = 0000ABCD", without clearing the existing text. Return codes are
    /// ignored, so a register whose read gets no reply is listed as 00000000.
    /// </summary>
    public void ReadRegistersBlock()
    {
      UInt64 dataValue = 0;
      if (fliProCameraManager.ValidCameraActive(true))
      {
        RegistersBlockText += "\nCurrent Register Settings (Reg = Value):\n";
        for (Int64 regAddress = 0; regAddress < 0x100; regAddress++)
        {
          ReadRegister(DeviceIDEnum, regAddress, ref dataValue);
          RegistersBlockText += regAddress.ToString("X2") + " = " + dataValue.ToString("X8") + "\n";
        }
      }
    }
  }

}
