/*
 * A test-screen view model reads, decodes and writes the 16-bit FTM registers on the active
 * camera, and flips FPGA and 8051 control bits for LEDs, test patterns and supply rails. Each
 * register read fills a pair of bound strings: a "0x"-prefixed four-digit hex Raw value and a
 * Converted value in decimal, bit flags, temperature or millivolts. Writes take their hex text
 * from those strings or from separate *_Write strings, then read back so the display shows what
 * the device returned. Boolean setters do a read-modify-write of a shared hardware register and
 * drop their own flag to false when a device call returns a negative result.
 */
using DrataNo;
using CalteBex.Mvvm;
using FTC100.Device.FPGA;
using System;
using System.Collections.Generic;
using System.Windows;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region Register Routines

        #region FTM Register Routine

        /// <summary>
        /// Refreshes the summary panel in a fixed order: version, serial, R0 config, the two sensor
        /// temperatures, then the eight ADC voltage channels. The ReadFTMRegister return codes are
        /// not checked, and one readValue is reused, so a read that leaves it unchanged shows the
        /// previous register's number.
        /// </summary>
        public void FTMReadRegistersForDisplay()
        {
            ushort readValue = 0;

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.HDL_VERSION, ref readValue );
            // Splits the word into a decimal high byte and a two-digit hex low byte, so 0x0112
            // shows as "1.12"; ReadDisplayRegister prints the low byte in decimal instead, giving
            // "1.18".
            HDL_Version_Raw = "0x" + readValue.ToString( "X4" );
            HDL_Version_Converted = ( ( readValue & 0xFF00 ) >> 8 ).ToString() + "." + ( readValue & 0xFF ).ToString( "X2" ); // <Major> . <minor>

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.FTM_SERIAL, ref readValue );
            FTM_Serial_Raw = "0x" + readValue.ToString( "X4" );
            // Top nibble in decimal, low 12 bits as three hex digits: 0x2ABC becomes "2.ABC".
            FTM_Serial_Converted = ( ( readValue & 0xF000 ) >> 12 ).ToString() + "." + ( readValue & 0xFFF ).ToString( "X3" ); // <Sensor 1> . <Sensor 0>

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.R0_CONFIG, ref readValue );
            R0_Config_Raw = "0x" + readValue.ToString( "X4" );
            // Builds an 11-character string: bits 14, 13 and 12, four spaces for bits 11 to 4,
            // then bits 3 down to 0, so 0x5003 reads "101    0011".
            R0_Config_Converted = ( ( readValue & ( 1 << 14) ) == ( 1 << 14) ? "1" : "0" ) // Sensor 2 serialized bit depth
                + ( ( readValue & ( 1 << 13 ) ) == ( 1 << 13 ) ? "1" : "0" ) // Sensor 2 width
                + ( ( readValue & ( 1 << 12 ) ) == ( 1 << 12 ) ? "1" : "0" ) // Sensor 1 width
                + "    " // Reserved but not read
                + ( ( readValue & ( 1 << 3 ) ) == ( 1 << 3 ) ? "1" : "0" ) // camera link width
                + ( ( readValue & ( 1 << 2 ) ) == ( 1 << 2 ) ? "1" : "0" ) // camera link bit depth
                + ( ( readValue & ( 1 << 1 ) ) == ( 1 << 1 ) ? "1" : "0" ) // single frame enable
                + ( ( readValue & ( 1 << 0 ) ) == ( 1 << 0 ) ? "1" : "0" ); // asychronosus mode enable
            // When the camera is not ready to image, R0 is forced to IDLE plus
            // ENABLE_SINGLE_FRAME. The display is then redrawn from that written value, not from a
            // second read of the register.
            if ( GetIsReadyToImage() == false )
            {
                // set to idle
                fliProCameraManager.ActiveCamera.WriteFTMRegister( FTMRegister.R0_CONFIG, ( ushort ) ( R0_Config.IDLE + R0_Config.ENABLE_SINGLE_FRAME ) );
                // Mirrors the value just written, using addition as the write did, so the Raw and
                // Converted strings agree with what was sent.
                readValue = ( ushort ) ( R0_Config.IDLE + R0_Config.ENABLE_SINGLE_FRAME );
                R0_Config_Raw = "0x" + readValue.ToString( "X4" );
                R0_Config_Converted = ( ( readValue & ( 1 << 14 ) ) == ( 1 << 14 ) ? "1" : "0" ) // Sensor 2 serialized bit depth
                    + ( ( readValue & ( 1 << 13 ) ) == ( 1 << 13 ) ? "1" : "0" ) // Sensor 2 width
                    + ( ( readValue & ( 1 << 12 ) ) == ( 1 << 12 ) ? "1" : "0" ) // Sensor 1 width
                    + "    " // Reserved but not read
                    + ( ( readValue & ( 1 << 3 ) ) == ( 1 << 3 ) ? "1" : "0" ) // camera link width
                    + ( ( readValue & ( 1 << 2 ) ) == ( 1 << 2 ) ? "1" : "0" ) // camera link bit depth
                    + ( ( readValue & ( 1 << 1 ) ) == ( 1 << 1 ) ? "1" : "0" ) // single frame enable
                    + ( ( readValue & ( 1 << 0 ) ) == ( 1 << 0 ) ? "1" : "0" ); // asychronosus mode enable
            }

            // Each temperature read is seeded with a preset; whatever the call leaves in readValue
            // is what gets displayed.
            readValue = 0xFFFF;
            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_S0_TEMPERATURE_REGISTER, ref readValue );
            S0_Temperature_Raw = "0x" + readValue.ToString( "X4" );
            // GetTemperatureValue scales by 0.125 per count, so a raw 0x00C8 (200) is shown as
            // "25.0".
            S0_Temperature_Converted = GetTemperatureValue( readValue );

            readValue = 0x0FE0;
            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_S1_TEMPERATURE_REGISTER, ref readValue );
            S1_Temperature_Raw = "0x" + readValue.ToString( "X4" );
            S1_Temperature_Converted = GetTemperatureValue( readValue );

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x40_REGISTER, ref readValue );
            Adc_0x40_Raw = "0x" + readValue.ToString( "X4" );
            // Millivolts are the raw count times MV_PER_LSB, shown with one decimal; the same
            // formula is used for all eight ADC channels here and in ReadDisplayRegister.
            Adc_0x40_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x41_REGISTER, ref readValue );
            Adc_0x41_Raw = "0x" + readValue.ToString( "X4" );
            Adc_0x41_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x42_REGISTER, ref readValue );
            Adc_0x42_Raw = "0x" + readValue.ToString( "X4" );
            Adc_0x42_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x43_REGISTER, ref readValue );
            Adc_0x43_Raw = "0x" + readValue.ToString( "X4" );
            Adc_0x43_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.FTM_ADC_0x44_REGISTER, ref readValue );
            Adc_0x44_Raw = "0x" + readValue.ToString( "X4" );
            Adc_0x44_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x45_REGISTER, ref readValue );
            Adc_0x45_Raw = "0x" + readValue.ToString( "X4" );
            Adc_0x45_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.FTM_ADC_0x46_REGISTER, ref readValue );
            Adc_0x46_Raw = "0x" + readValue.ToString( "X4" );
            Adc_0x46_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );

            fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x47_REGISTER, ref readValue );
            Adc_0x47_Raw = "0x" + readValue.ToString( "X4" );
            Adc_0x47_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );
        }

        /// <summary>
        /// Writes one register from the Raw string bound to it, so a value edited in the readout
        /// box goes straight back to the device.
        /// </summary>
        public void FTMWriteRegister( uint register )
        {
            ushort writeValue = 0;

            // Convert.ToUInt16 with base 16 accepts an optional "0x" prefix, so the "0x" + X4
            // strings produced by the read routines parse back unchanged. Any register not listed
            // falls through with writeValue still 0, and 0 is written.
            switch ( register ) // out of range is handled by textboxs;
            {
                case FTMRegister.R0_CONFIG:
                    try { writeValue = Convert.ToUInt16( R0_Config_Raw, 16 ); }
                    catch ( Exception ex ) { MessageBox.Show( "Invalid R0 Config Register value.\n\nError: " + ex.Message ); return; }
                    break;
                case FTMRegister.S0_CONFIG:
                    try { writeValue = Convert.ToUInt16( S0_Config_Raw, 16 ); }
                    catch ( Exception ex ) { MessageBox.Show( "Invalid S0 Config Register value.\n\nError: " + ex.Message ); return; }
                    break;
                case FTMRegister.S1_CONFIG:
                    try { writeValue = Convert.ToUInt16( S1_Config_Raw, 16 ); }
                    catch ( Exception ex ) { MessageBox.Show( "Invalid S1 Config Register value.\n\nError: " + ex.Message ); return; }
                    break;
                case FTMRegister.IDLE_PATTERN:
                    try { writeValue = Convert.ToUInt16( Idle_Pattern_Raw, 16 ); }
                    catch ( Exception ex ) { MessageBox.Show( "Invalid Idle Pattern Register value.\n\nError: " + ex.Message ); return; }
                    break;
                case FTMRegister.UNDER_TEMPERATURE:
                    try { writeValue = Convert.ToUInt16( Under_Temperature_Raw, 16 ); }
                    catch ( Exception ex ) { MessageBox.Show( "Invalid Under Temperature Register value.\n\nError: " + ex.Message ); return; }
                    break;
            }
            // The write result is not checked, and the display is not refreshed afterwards.
            fliProCameraManager.ActiveCamera.WriteFTMRegister( register, writeValue );
        }

        /// <summary>
        /// Handles the free-form address/data pair. Both are parsed as hex, the address as a 32-bit
        /// value and the data as 16 bits, before anything touches the device.
        /// </summary>
        public void FTMWriteRegisterClick()
        {
            uint regAdd = 0;
            ushort value = 0;
            // Either parse failure returns early with its own titled message box, so a half-valid
            // entry never produces a write.
            try { regAdd = Convert.ToUInt32( DeviceAddress, 16 ); }
            catch ( Exception ex ) { MessageBox.Show( "Invalid Register Address\n\nError: " + ex.Message, "FTM Address Error" ); return; }
            try { value = Convert.ToUInt16( DeviceData, 16 ); }
            catch ( Exception ex ) { MessageBox.Show( "Invalid Data Value - ushort is required\n\nError: " + ex.Message, "FTM Data Value Error" ); return; }

            fliProCameraManager.ActiveCamera.WriteFTMRegister( regAdd, value );
            // Reading back through ReadDisplayRegister updates only the bound fields for that
            // address. An address outside its switch is written but leaves the display unchanged.
            ReadDisplayRegister( regAdd );
        }

        /// <summary>
        /// Applies every non-empty *_Write field in a fixed order: R0, S0, S1, idle pattern,
        /// under-temperature, over-temperature. Device failures are gathered into one report, then
        /// FTMReadRegisters refreshes the values.
        /// </summary>
        public void FTMWriteRegisterValues()
        {
            ushort writeValue = 0;
            string fails = string.Empty;

            // An empty or null field means leave this register alone; only text that has been
            // filled in is parsed and written.
            if ( !string.IsNullOrEmpty( R0_Config_Write ) )
            {
                try { writeValue = Convert.ToUInt16( R0_Config_Write, 16 ); }
                catch ( Exception ex ) { MessageBox.Show( "Invalid R0 Config Register value.\n\nError: " + ex.Message ); return; }
                // A negative return marks a failed write. The name is added to the list and the
                // loop goes on, so one bad register does not stop the rest.
                if ( fliProCameraManager.ActiveCamera.WriteFTMRegister( FTMRegister.R0_CONFIG, writeValue ) < 0 )
                    fails += ( "R0 Config Register" + "\n" );
            }
            if ( !string.IsNullOrEmpty( S0_Config_Write ) )
            {
                try { writeValue = Convert.ToUInt16( S0_Config_Write, 16 ); }
                catch ( Exception ex ) { MessageBox.Show( "Invalid S0 Config Register value.\n\nError: " + ex.Message ); return; }
                if ( fliProCameraManager.ActiveCamera.WriteFTMRegister( FTMRegister.S0_CONFIG, writeValue ) < 0 )
                    fails += ( "S0 Config Register" + "\n" );
            }
            if ( !string.IsNullOrEmpty( S1_Config_Write ) )
            {
                try { writeValue = Convert.ToUInt16( S1_Config_Write, 16 ); }
                catch ( Exception ex ) { MessageBox.Show( "Invalid S1 Config Register value.\n\nError: " + ex.Message ); return; }
                if ( fliProCameraManager.ActiveCamera.WriteFTMRegister( FTMRegister.S1_CONFIG, writeValue ) < 0 )
                    fails += ( "S1 Config Register" + "\n" );
            }
            if ( !string.IsNullOrEmpty( Idle_Pattern_Write ) )
            {
                try { writeValue = Convert.ToUInt16( Idle_Pattern_Write, 16 ); }
                catch ( Exception ex ) { MessageBox.Show( "Invalid Idle Pattern Register value.\n\nError: " + ex.Message ); return; }
                if ( fliProCameraManager.ActiveCamera.WriteFTMRegister( FTM_IDLE_PATTERN_REGISTER, writeValue ) < 0 )
                    fails += ( "Idle Pattern Register" + "\n" );
            }
            if ( !string.IsNullOrEmpty( Under_Temperature_Write ) )
            {
                try { writeValue = Convert.ToUInt16( Under_Temperature_Write, 16 ); }
                catch ( Exception ex ) { MessageBox.Show( "Invalid Under Temperature Register value.\n\nError: " + ex.Message ); return; }
                if ( fliProCameraManager.ActiveCamera.WriteFTMRegister( FTM_UNDER_TEMPERATURE_REGISTER, writeValue ) < 0 )
                    fails += ( "Under Temperature Register" + "\n" );
            }
            if ( !string.IsNullOrEmpty( Over_Temperature_Write ) )
            {
                try { writeValue = Convert.ToUInt16( Over_Temperature_Write, 16 ); }
                catch ( Exception ex ) { MessageBox.Show( "Invalid Over Temperature Register value.\n\nError: " + ex.Message ); return; }
                if ( fliProCameraManager.ActiveCamera.WriteFTMRegister( FTM_OVER_TEMPERATURE_REGISTER, writeValue ) < 0 )
                    fails += ( "Over Temperature Register" + "\n" );
            }
            // Every failed register appears on its own line in a single message, shown only if at
            // least one write failed.
            if ( string.IsNullOrEmpty( fails ) == false )
            {
                MessageBox.Show( "Failed to write the following Registers.\n\n" + fails );
            }
            // The refresh runs after the failure report is dismissed, whether or not any write
            // failed.
            FTMReadRegisters();
        }

        /// <summary>
        /// Linear search that returns the ValueString of the first entry whose Value equals
        /// gainValue. It returns an empty string when nothing matches, and the first entry wins if
        /// values repeat.
        /// </summary>
        public string GetGainString( int gainValue, List<Gain> gainList )
        {
            string retStr = string.Empty;
            for ( int i = 0; i < gainList.Count; i++ )
            {
                if ( gainList [ i ].Value == gainValue )
                {
                    retStr = gainList [ i ].ValueString;
                    break;
                }
            }
            return retStr;
        }

        /// <summary>
        /// Reads the pixel at position 3 of each low-gain row down the full frame height. Runs of
        /// values that each rise by exactly one are folded into "start..end" ranges, and values
        /// that stand alone are listed singly.
        /// </summary>
        public void ParseP3Click()
        {
            FliFrame frame = fliProCameraManager.DisplayCamera.GetCurrentFrame( false );
            // Cleared first, so an absent frame or low-gain array leaves the result empty rather
            // than stale.
            ParseP3Results = string.Empty;
            if ( frame != null && frame.GetPixelArray( FliFrame.FliImageType.LowGain ) != null )
            {
                // Row 0 seeds both the current run start and the previous value; the loop compares
                // from row 1 on.
                int startPixel = frame.GetPixel( FliFrame.FliImageType.LowGain, 3, 0 );
                int pixel1 = startPixel;
                int pixel2 = 0;
                for ( int row = 1; row < frame.FrameAreaWHTotal.H; row++ )
                {
                    pixel2 = frame.GetPixel( FliFrame.FliImageType.LowGain, 3, row );
                    // A break in the run closes it. A run of one prints a single number, a longer
                    // one prints "start..end", then a new run starts at the current pixel. For the
                    // values 5,6,7,9,10,12 the result is "5..7, 9..10, 12".
                    if ( pixel1 + 1 != pixel2 )
                    {
                        if ( startPixel == pixel1 )
                            ParseP3Results += ( startPixel.ToString() + ", " );
                        else
                            ParseP3Results += ( startPixel.ToString() + ".." + pixel1.ToString() + ", " );
                        startPixel = pixel2;
                    }
                    pixel1 = pixel2;
                }
                // The last run is flushed without a trailing comma. For a one-row frame the loop
                // never runs, and the result is just the row-0 value.
                if ( startPixel == pixel1 )
                    ParseP3Results += startPixel.ToString();
                else
                    ParseP3Results += ( startPixel.ToString() + ".." + pixel1.ToString() );
            }
        }

        /// <summary>
        /// Maps a value to an offset index measured from ADC_REGISTER_0x40_NOMINAL_VALUE. Negative
        /// input gives 0.
        /// </summary>
        public ushort GetOffsetIndexFromValue( int value )
        {
            ushort offsetIndex = 0;

            if ( value >= 0 )
            {
                // At or below nominal, the distance below is ORed with I2C_MSG_DATA_BUF_SIZE;
                // above nominal, the plain distance is returned. For nominal N, the value N+5
                // gives 5, while N-5 gives 5 with those bits ORed in, and N itself gives only
                // those bits.
                if ( value <= ADC_REGISTER_0x40_NOMINAL_VALUE )
                    offsetIndex = ( ushort ) ( ( ADC_REGISTER_0x40_NOMINAL_VALUE - value ) | I2C_MSG_DATA_BUF_SIZE ); // negative numbers
                else
                    offsetIndex = ( ushort ) ( value - ADC_REGISTER_0x40_NOMINAL_VALUE ); // positive numbers
            }

            return offsetIndex;
        }

        private string GetTemperatureValue( ushort regValue )
        {
            double convStep = 0.125; // each step is 0.125
            // For example, 201 counts give 25.125, printed as "25.1".
            return ( regValue * convStep ).ToString( "0.0" );
        }

        /// <summary>
        /// Reads one register chosen by address and updates only that register's bound fields.
        /// Unlisted addresses fall to the default and do nothing.
        /// </summary>
        private void ReadDisplayRegister( uint register )
        {
            ushort readValue = 0;

            switch ( register )
            {
                case FTMRegister.HDL_VERSION:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.HDL_VERSION, ref readValue );
                    HDL_Version_Raw = "0x" + readValue.ToString( "X4" );
                    // Unlike FTMReadRegistersForDisplay, both halves print in decimal here, so
                    // 0x0112 shows as "1.18" and a serial of 0x2ABC as "2.2748".
                    HDL_Version_Converted = ( ( readValue & 0xFF00 ) >> 8 ).ToString() + "." + ( readValue & 0xFF ).ToString(); // <Major> . <minor>
                    break;
                case FTMRegister.FTM_SERIAL:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.FTM_SERIAL, ref readValue );
                    FTM_Serial_Raw = "0x" + readValue.ToString( "X4" );
                    FTM_Serial_Converted = ( ( readValue & 0xF000 ) >> 12 ).ToString() + "." + ( readValue & 0xFFF ).ToString(); // <Sensor 1> . <Sensor 0>
                    break;
                case FTMRegister.STATUS:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.STATUS, ref readValue );
                    Status_Raw = "0x" + readValue.ToString( "X4" );
                    // Seven characters, bit 6 first and bit 0 last; 0x0043 reads "1000011".
                    Status_Converted = ( ( readValue & ( 1 << 6 ) ) == ( 1 << 6 ) ? "1" : "0" ) // status bit 6 (frame count)
                        + ( ( readValue & ( 1 << 5 ) ) == ( 1 << 5 ) ? "1" : "0" ) // status bit 5 (sensor 0 data ready)
                        + ( ( readValue & ( 1 << 4 ) ) == ( 1 << 4 ) ? "1" : "0" ) // status bit 4 (sensor 1 data ready)
                        + ( ( readValue & ( 1 << 3 ) ) == ( 1 << 3 ) ? "1" : "0" ) // status bit 3 (receiver data ready)
                        + ( ( readValue & ( 1 << 2 ) ) == ( 1 << 2 ) ? "1" : "0" ) // status bit 2 (current state is not idle)
                        + ( ( readValue & ( 1 << 1 ) ) == ( 1 << 1 ) ? "1" : "0" ) // status bit 1 (command interface is ready)
                        + ( ( readValue & ( 1 << 0 ) ) == ( 1 << 0 ) ? "1" : "0" ); // status bit 0 (is_ready_to_image)
                    break;
                case FTMRegister.R0_CONFIG:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.R0_CONFIG, ref readValue );
                    R0_Config_Raw = "0x" + readValue.ToString( "X4" );
                    R0_Config_Converted = ( ( readValue & ( 1 << 14 ) ) == ( 1 << 14 ) ? "1" : "0" ) // Sensor 2 serialized bit depth
                        + ( ( readValue & ( 1 << 13 ) ) == ( 1 << 13 ) ? "1" : "0" ) // Sensor 2 width
                        + ( ( readValue & ( 1 << 12 ) ) == ( 1 << 12 ) ? "1" : "0" ) // Sensor 1 width
                        + "    " // Reserved but not read
                        + ( ( readValue & ( 1 << 3 ) ) == ( 1 << 3 ) ? "1" : "0" ) // camera link width
                        + ( ( readValue & ( 1 << 2 ) ) == ( 1 << 2 ) ? "1" : "0" ) // camera link bit depth
                        + ( ( readValue & ( 1 << 1 ) ) == ( 1 << 1 ) ? "1" : "0" ) // single frame enable
                        + ( ( readValue & ( 1 << 0 ) ) == ( 1 << 0 ) ? "1" : "0" ); // asychronosus mode enable
                    // IsOnlyReadRegister is raised only for the duration of the
                    // ExternalTriggerDataCapture assignment and dropped straight after. This marks
                    // that assignment as coming from a register readback.
                    IsOnlyReadRegister = true;
                    // The flag is true when any bit of R0_Config.EXT_TRIGGER_DATA_CAPTURE is set
                    // in the value read.
                    ExternalTriggerDataCapture = ( readValue & R0_Config.EXT_TRIGGER_DATA_CAPTURE ) > 0;
                    IsOnlyReadRegister = false;
                    break;
                case FTMRegister.S0_CONFIG:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.S0_CONFIG, ref readValue );
                    S0_Config_Raw = "0x" + readValue.ToString( "X4" );
                    // Only the low three bits are kept and shown as a decimal number, so 0x00F5
                    // shows "5".
                    S0_Config_Converted = ( readValue & ( ushort ) 0x07 ).ToString(); // [2 Gain][1 ADC]
                    break;
                case FTMRegister.S1_CONFIG:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.S1_CONFIG, ref readValue );
                    S1_Config_Raw = "0x" + readValue.ToString( "X4" );
                    S1_Config_Converted = ( readValue & ( ushort ) 0x07 ).ToString(); // [2 Gain][1 ADC]
                    break;
                case FTMRegister.EXPOSURE:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.EXPOSURE, ref readValue );
                    Exposure_Raw = "0x" + readValue.ToString( "X4" );
                    Exposure_Converted = readValue.ToString();
                    break;
                case FTMRegister.NUM_PIXELS:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.NUM_PIXELS, ref readValue );
                    NumPixels_Raw = "0x" + readValue.ToString( "X4" );
                    NumPixels_Converted = readValue.ToString();
                    break;
                case FTMRegister.FRAME_COUNT:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.FRAME_COUNT, ref readValue );
                    Frame_Count_Raw = "0x" + readValue.ToString( "X4" );
                    Frame_Count_Converted = readValue.ToString();
                    break;
                case FTMRegister.S0_TEMPERATURE:
                    // Seeded the same way as in FTMReadRegistersForDisplay, so both paths show the
                    // same result when the read leaves readValue untouched.
                    readValue = 0xFFFF;
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_S0_TEMPERATURE_REGISTER, ref readValue );
                    S0_Temperature_Raw = "0x" + readValue.ToString( "X4" );
                    S0_Temperature_Converted = GetTemperatureValue( readValue );
                    break;
                case FTMRegister.S1_TEMPERATURE:
                    readValue = 0x0FE0;
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_S1_TEMPERATURE_REGISTER, ref readValue );
                    S1_Temperature_Raw = "0x" + readValue.ToString( "X4" );
                    S1_Temperature_Converted = GetTemperatureValue( readValue );
                    break;
                case FTMRegister.IDLE_PATTERN:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_IDLE_PATTERN_REGISTER, ref readValue );
                    Idle_Pattern_Raw = "0x" + readValue.ToString( "X4" );
                    Idle_Pattern_Converted = readValue.ToString();
                    break;
                case FTMRegister.ADC1_GAIN_REGISTER:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC1_GAIN_REGISTER, ref readValue );
                    // Math.Min keeps the smaller value, so any reading above ADC_REG_MINIMUM_GAIN
                    // is shown as that constant. The same cap applies to ADC2.
                    ADC1_Gain = Math.Min( (int)readValue, ADC_REG_MINIMUM_GAIN );
                    break;
                case FTMRegister.ADC1_OFFSET_REGISTER:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC1_OFFSET_REGISTER, ref readValue );
                    // Offsets are stored as read, with no Raw/Converted strings.
                    ADC1_Offset = readValue;
                    break;
                case FTMRegister.ADC2_GAIN_REGISTER:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC2_GAIN_REGISTER, ref readValue );
                    ADC2_Gain = Math.Min( (int)readValue, ADC_REG_MINIMUM_GAIN );
                    break;
                case FTMRegister.ADC2_OFFSET_REGISTER:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC2_OFFSET_REGISTER, ref readValue );
                    ADC2_Offset = readValue;
                    break;

                // Voltage sensor values
                case FTMRegister.VOLTAGE_SENSOR_0:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x40_REGISTER, ref readValue );
                    Adc_0x40_Raw = "0x" + readValue.ToString( "X4" );
                    Adc_0x40_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );
                    break;

                case FTMRegister.VOLTAGE_SENSOR_1:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x41_REGISTER, ref readValue );
                    Adc_0x41_Raw = "0x" + readValue.ToString( "X4" );
                    Adc_0x41_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );
                    break;

                case FTMRegister.VOLTAGE_SENSOR_2:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x42_REGISTER, ref readValue );
                    Adc_0x42_Raw = "0x" + readValue.ToString( "X4" );
                    Adc_0x42_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );
                    break;

                case FTMRegister.VOLTAGE_SENSOR_3:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x43_REGISTER, ref readValue );
                    Adc_0x43_Raw = "0x" + readValue.ToString( "X4" );
                    Adc_0x43_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );
                    break;

                case FTMRegister.VOLTAGE_SENSOR_4:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.FTM_ADC_0x44_REGISTER, ref readValue );
                    Adc_0x44_Raw = "0x" + readValue.ToString( "X4" );
                    Adc_0x44_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );
                    break;

                case FTMRegister.VOLTAGE_SENSOR_5:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x45_REGISTER, ref readValue );
                    Adc_0x45_Raw = "0x" + readValue.ToString( "X4" );
                    Adc_0x45_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );
                    break;

                case FTMRegister.VOLTAGE_SENSOR_6:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTMRegister.FTM_ADC_0x46_REGISTER, ref readValue );
                    Adc_0x46_Raw = "0x" + readValue.ToString( "X4" );
                    Adc_0x46_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );
                    break;

                case FTMRegister.VOLTAGE_SENSOR_7:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_ADC_0x47_REGISTER, ref readValue );
                    Adc_0x47_Raw = "0x" + readValue.ToString( "X4" );
                    Adc_0x47_Converted = ( readValue * MV_PER_LSB + 0 ).ToString( "0.0" );
                    break;

                case FTMRegister.UNDER_TEMPERATURE:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_UNDER_TEMPERATURE_REGISTER, ref readValue );
                    Under_Temperature_Raw = "0x" + readValue.ToString( "X4" );
                    // Threshold registers use the same 0.125-per-count scale as the sensor
                    // temperatures, so they can be compared directly.
                    Under_Temperature_Converted = GetTemperatureValue( readValue );
                    break;
                case FTMRegister.OVER_TEMPERATURE:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_OVER_TEMPERATURE_REGISTER, ref readValue );
                    Over_Temperature_Raw = "0x" + readValue.ToString( "X4" );
                    Over_Temperature_Converted = GetTemperatureValue( readValue );
                    break;

                case FTMRegister.S0_DESC_1_REGISTER:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_S0_DESC_1_REGISTER, ref readValue );
                    S0_DESC_1_Raw = "0x" + readValue.ToString( "X4" );
                    S0_DESC_1_Converted = readValue.ToString();
                    break;

                case FTMRegister.S1_DESC_1_REGISTER:
                    fliProCameraManager.ActiveCamera.ReadFTMRegister( FTM_S1_DESC_1_REGISTER, ref readValue );
                    S1_DESC_1_Raw = "0x" + readValue.ToString( "X4" );
                    S1_DESC_1_Converted = readValue.ToString();
                    break;

                default:
                    break;

            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Plain bound strings with no hardware side effects; SetValue stores the value and signals
        /// a change.
        /// </summary>
        public string ADCReading_0 { get { return _ADCReading_0; } set { SetValue( ref _ADCReading_0, value ); } }
        public string ADCReading_1 { get { return _ADCReading_1; } set { SetValue( ref _ADCReading_1, value ); } }
        public string ADCReading_2 { get { return _ADCReading_2; } set { SetValue( ref _ADCReading_2, value ); } }
        public string ADCReading_3 { get { return _ADCReading_3; } set { SetValue( ref _ADCReading_3, value ); } }
        public string ADCReading_3_Converted { get { return _ADCReading_3_Converted; } set { SetValue( ref _ADCReading_3_Converted, value ); } }
        public string ADCReading_4 { get { return _ADCReading_4; } set { SetValue( ref _ADCReading_4, value ); } }
        public string ADCReading_4_Converted { get { return _ADCReading_4_Converted; } set { SetValue( ref _ADCReading_4_Converted, value ); } }
        public string ADCReading_5 { get { return _ADCReading_5; } set { SetValue( ref _ADCReading_5, value ); } }
        public string ADCReading_5_Converted { get { return _ADCReading_5_Converted; } set { SetValue( ref _ADCReading_5_Converted, value ); } }
        public string ADCReading_6 { get { return _ADCReading_6; } set { SetValue( ref _ADCReading_6, value ); } }
        public string ADCReading_6_Converted { get { return _ADCReading_6_Converted; } set { SetValue( ref _ADCReading_6_Converted, value ); } }
        public string ADCReading_7 { get { return _ADCReading_7; } set { SetValue( ref _ADCReading_7, value ); } }
        public string ADCReading_8 { get { return _ADCReading_8; } set { SetValue( ref _ADCReading_8, value ); } }
        public string ADCReading_9 { get { return _ADCReading_9; } set { SetValue( ref _ADCReading_9, value ); } }
        /// <summary>
        /// Drives the blue LED only when SetValue reports a change. If SetBlueLED returns negative,
        /// the backing field is written to false directly rather than through SetValue.
        /// </summary>
        public bool BlueLEDOn
        {
            get { return _BlueLEDOn; }
            set { if ( SetValue( ref _BlueLEDOn, value ) && SetBlueLED( value ) < 0 ) { _BlueLEDOn = false; } }
        }
        public int FailedFrameCount { get { return _FailedFrameCount; } set { SetValue( ref _FailedFrameCount, value ); } }
        public string IMXBoardTitle { get { return _IMXBoardTitle; } set { SetValue( ref _IMXBoardTitle, value ); } }
        public string InputPins { get { return _InputPins; } set { SetValue( ref _InputPins, value ); } }
        /// <summary>
        /// Turns the FPGA check-data test on or off by read-modify-writes of the TEST_PATTERN
        /// register. The last line copies the resulting flag to
        /// fliProCameraManager.TestRoutineActiveIMXTest.
        /// </summary>
        public bool CheckDataTestActive
        {
            get { return _CheckDataTestActive; }
            set
            {
                if ( SetValue( ref _CheckDataTestActive, value ) )
                {
                    ulong RegisterValue = 0;
                    if ( value ) // if reseting the test, must reset the test pattern start with Reset immediately after set bits high. First set ( counter_reset_on masked onto register ) to test pattern register,
                    {

                        // If the first read fails, the setter returns at once. The flag stays
                        // true, and the assignment at the bottom is skipped.
                        if( ReadRegister( DeviceID_Enum.I2C_DEVICE_ID_FPGA, ( long ) FTC100.Device.FPGA.FPGARegister.TEST_PATTERN, ref RegisterValue ) < 0 )
                        {
                            return;
                        }
                        // The first write sets only the counter-reset bit, so the test counter
                        // restarts before checking is enabled.
                        RegisterValue |= COUNTER_RESET_ON_MASK;
                        if( WriteRegister( DeviceID_Enum.I2C_DEVICE_ID_FPGA, ( long ) FTC100.Device.FPGA.FPGARegister.TEST_PATTERN, RegisterValue ) < 0 )
                        {
                            // If the reset write fails, the flag is cleared and the second write
                            // is skipped, so checking is never enabled without a fresh counter.
                            _CheckDataTestActive = false; // unable to reset check data
                            return;
                        }
                        // then remove reset ( counter_reset_off masked onto register ), then  Enable check data test ( test_pattern_enable_bit masked onto register using the TEST_PATTERN_NUMBER )
                        RegisterValue &= COUNTER_RESET_OFF_MASK;
                        // With the reset bit already released, the old pattern bits are cleared
                        // before the enable bit and the new number are added. Otherwise the old
                        // and new pattern numbers would be ORed together.
                        RegisterValue &= TEST_PATTERN_CLEAR_MASK;
                        RegisterValue |= CHECK_DATA_TEST_ENABLE_MASK;
                        // The pattern number is reduced modulo 256 and moved into bits 8 to 15: 3
                        // gives 0x0300, and 259 also gives 0x0300.
                        RegisterValue |= ( TestPatternNumber % 256 ) * 256;

                        if ( WriteRegister( DeviceID_Enum.I2C_DEVICE_ID_FPGA, ( long ) FTC100.Device.FPGA.FPGARegister.TEST_PATTERN, RegisterValue ) < 0 )
                        {
                            _CheckDataTestActive = false;
                        }
                    }
                    else // disable.  Read test_pattern register remove reset, disable check data tests ( counter_reset_off, ckecl_data_test_disable ), and write back
                    {
                        // On disable, a failed read clears the flag, but the masking and write
                        // below still run on whatever RegisterValue holds.
                        if( ReadRegister( DeviceID_Enum.I2C_DEVICE_ID_FPGA, ( long ) FTC100.Device.FPGA.FPGARegister.TEST_PATTERN, ref RegisterValue ) < 0 )
                        {
                            _CheckDataTestActive = false;
                        }
                        // Releases the counter reset and clears the enable bit, leaving the other
                        // TEST_PATTERN bits as read.
                        RegisterValue &= COUNTER_RESET_OFF_MASK;
                        RegisterValue &= CHECK_DATA_TEST_DISABLE_MASK;
                        WriteRegister( DeviceID_Enum.I2C_DEVICE_ID_FPGA, ( long ) FTC100.Device.FPGA.FPGARegister.TEST_PATTERN, RegisterValue ); // don't worry if it fails, already stopping
                    }

                }
                // very important to set this value at the bottom of this setter.  TestPatternNumberSetting uses the value to determine if a reset is necesssary.  If,
                // it is not at the bottom, the value will be wrong when getting to the reset function
                fliProCameraManager.TestRoutineActiveIMXTest = _CheckDataTestActive;
            }
        }
        public string OutputPins { get { return _OutputPins; } set { SetValue( ref _OutputPins, value ); } }
        public bool RedLEDOn
        {
            get { return _RedLEDOn; }
            set { if ( SetValue( ref _RedLEDOn, value ) && SetRedLED( value ) < 0 ) { _RedLEDOn = false; } }
        }
        public string SensorSerialNumber { get { return _SensorSerialNumber; } set { SetValue( ref _SensorSerialNumber, value ); } }
        /// <summary>
        /// On a change, the new number is written first. The enable state is then reapplied with
        /// the current UseTestPattern, and that order leaves the new number in place before
        /// enabling.
        /// </summary>
        public ulong TestPatternNumber
        {
            get { return _TestPatternNumber; }
            set { if ( SetValue( ref _TestPatternNumber, value ) ) { SetTestPatternNumber(); SetTestPatternEnabled( UseTestPattern ); } }
        }
        public bool UseTestPattern
        {
            get { return _UseTestPattern; }
            // If SetTestPatternEnabled returns negative, the flag is written back to false
            // directly, so it does not claim the pattern is on.
            set { if ( SetValue( ref _UseTestPattern, value ) && SetTestPatternEnabled( value ) < 0 ) { _UseTestPattern = false; } }
        }
        /// <summary>
        /// Turns the 2V5 rail on by setting its bits in GENERAL_IO_1, or off by masking them out.
        /// The 16-bit read comes first so the other rail bits in the shared register are kept.
        /// </summary>
        public bool VoltageEnable_2V5 { 
            get { return _VoltageEnable_2V5; } 
            set
            {
                if ( SetValue( ref _VoltageEnable_2V5, value ) )
                {
                    uint RegisterValue = 0;
                    int Result = fliProCameraManager.ActiveCamera.Read8051Register16( ( uint ) FPGARegister.GENERAL_IO_1, ref RegisterValue );
                    // The write happens only if the read succeeded; Result then holds the write's
                    // outcome, so one check below covers a failure in either call.
                    if( Result >= 0 )
                    {
                        if( value ) // true - turn on, false - turn off;
                        {
                            RegisterValue |= VOLTAGE_ENABLE_2V5_ON;
                        }
                        else
                        {
                            RegisterValue &= VOLTAGE_ENABLE_2V5_OFF_MASK;
                        }
                        Result = fliProCameraManager.ActiveCamera.Write8051Register16( ( uint ) FPGARegister.GENERAL_IO_1, RegisterValue );
                    }
                    // On any failure the flag is forced to false, whichever way it was being
                    // switched.
                    if( Result < 0 )
                    {
                        _VoltageEnable_2V5 = false; // turn off since there was a failure
                    }
                }
            }
        }
        /// <summary>
        /// The same read-modify-write of GENERAL_IO_1, but with the opposite polarity: true clears
        /// bits through VOLTAGE_ENABLE_VDD_2V5_ON_MASK, and false sets VOLTAGE_ENABLE_VDD_2V5_OFF.
        /// </summary>
        public bool VoltageEnable_VDD_2V5
        {
            get { return _VoltageEnable_VDD_2V5; }
            set
            {
                if ( SetValue( ref _VoltageEnable_VDD_2V5, value ) )
                {
                    uint RegisterValue = 0;
                    int Result = fliProCameraManager.ActiveCamera.Read8051Register16( ( uint ) FPGARegister.GENERAL_IO_1, ref RegisterValue );
                    if( Result >= 0 )
                    {
                        if( value ) // enable 1 - turn it off ( low )
                        {
                            RegisterValue &= VOLTAGE_ENABLE_VDD_2V5_ON_MASK;
                        }
                        else
                        {
                            RegisterValue |= VOLTAGE_ENABLE_VDD_2V5_OFF;
                        }
                        Result = fliProCameraManager.ActiveCamera.Write8051Register16( ( uint ) FPGARegister.GENERAL_IO_1, RegisterValue );
                    }
                    if( Result < 0 )
                    {
                        _VoltageEnable_VDD_2V5 = false; // turn off since there was a failure
                    }
                }
            }
        }
        /// <summary>
        /// True ORs in VOLTAGE_ENABLE_3V3_ON and false ANDs with VOLTAGE_ENABLE_3V3_OFF_MASK. Each
        /// rail setter reads GENERAL_IO_1 afresh, so changes made by the other rail setters are
        /// kept.
        /// </summary>
        public bool VoltageEnable_3V3
        {
            get { return _VoltageEnable_3V3; }
            set
            {
                if ( SetValue( ref _VoltageEnable_3V3, value ) )
                {
                    uint RegisterValue = 0;
                    int Result = fliProCameraManager.ActiveCamera.Read8051Register16( ( uint ) FPGARegister.GENERAL_IO_1, ref RegisterValue );
                    if( Result >= 0 )
                    {
                        if( value ) // true - turn on, false - turn off;
                        {
                            RegisterValue |= VOLTAGE_ENABLE_3V3_ON;
                        }
                        else
                        {
                            RegisterValue &= VOLTAGE_ENABLE_3V3_OFF_MASK;
                        }
                        Result = fliProCameraManager.ActiveCamera.Write8051Register16( ( uint ) FPGARegister.GENERAL_IO_1, RegisterValue );
                    }
                    if( Result < 0 )
                    {
                        _VoltageEnable_3V3 = false; // turn off since there was a failure
                    }
                }
            }
        }
        /// <summary>
        /// Same pattern for the VDD 3V3 rail, with set-on and mask-off polarity. A failed read or
        /// write leaves the flag false.
        /// </summary>
        public bool VoltageEnable_VDD_3V3
        {
            get { return _VoltageEnable_VDD_3V3; }
            set
            {
                if ( SetValue( ref _VoltageEnable_VDD_3V3, value ) )
                {
                    uint RegisterValue = 0;
                    int Result = fliProCameraManager.ActiveCamera.Read8051Register16( ( uint ) FPGARegister.GENERAL_IO_1, ref RegisterValue );
                    if( Result >= 0 )
                    {
                        if( value ) // true - turn on, false - turn off;
                        {
                            RegisterValue |= VOLTAGE_ENABLE_VDD_3V3_ON;
                        }
                        else
                        {
                            RegisterValue &= VOLTAGE_ENABLE_VDD_3V3_OFF_MASK;
                        }
                        Result = fliProCameraManager.ActiveCamera.Write8051Register16( ( uint ) FPGARegister.GENERAL_IO_1, RegisterValue );
                    }
                    if( Result < 0 )
                    {
                        _VoltageEnable_VDD_3V3 = false; // turn off since there was a failure
                    }
                }
            }
        }
        /// <summary>
        /// Only stores the flag; the empty block means a change triggers no device action here.
        /// </summary>
        public bool ISBTestActive { get { return _ISBTestActive; } set { if ( SetValue( ref _ISBTestActive, value ) ) { } } }
    }
}
