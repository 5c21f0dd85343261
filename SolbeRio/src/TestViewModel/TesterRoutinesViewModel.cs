/*
 * Declares the shared state of the tester-routines view model, a partial class deriving from
 * CalteBex.Mvvm.ObservableProperties, and contains no methods, only constants and instance fields.
 * The constants fall into three kinds: hardware register addresses with their bit masks and field
 * widths, fixed row and column positions and header texts for CSV and worksheet layouts, and the
 * tooltip, caption and display-name texts of the test routines. The fields are backing values and
 * working buffers. Column positions start at -1 until assigned, option flags start false, numbers
 * start at zero, and arrays and object references start null. Every field belongs to one instance,
 * so code in the class sees values left by earlier work unless it resets them.
 */
using System;
using System.Collections.Generic;


namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : CalteBex.Mvvm.ObservableProperties
    {
        #region Variables

        // Private Constant Variables
        private const int AUX1LO = 0x0001;
        /// <summary>
        /// Together with AUX1LO these four masks are single, distinct bits (1, 2, 4 and 8), so any
        /// mix of them fits in one int such as _AuxStates. They are combined with OR and tested
        /// with AND. For example, AUX1LO | AUX2HI gives 0x0009, and 0x0009 &amp; AUX2LO is 0, so
        /// that pin reads as clear.
        /// </summary>
        private const int AUX1HI = 0x0002;
        private const int AUX2LO = 0x0004;
        private const int AUX2HI = 0x0008;
        /// <summary>
        /// With a value of 1000, a count in this unit divided by CLOCKS_PER_SEC gives seconds: 2500
        /// / 1000.0 = 2.5. Integer division would drop the fraction and give 2, so at least one
        /// side must be a double when fractions matter.
        /// </summary>
        private const int CLOCKS_PER_SEC = 1000;

        // Private Variables
        private int _AuxStates;
        /// <summary>
        /// _AuxStates above starts at 0, with all four AUX bits clear. These two option flags start
        /// false, so neither auxiliary check is selected until one is set.
        /// </summary>
        private bool _IsCheckedAuxiliaryIOPinCheck;
        private bool _IsCheckedAuxiliaryPins1and2;

        // Common Columns
        private int COLUMN_INDEX_ROW = -1;
        /// <summary>
        /// Column positions start at -1, which no zero-based array or list index can be, so -1
        /// marks a column whose position is not yet known. Unlike the constants around them, these
        /// are writable instance fields, so each instance holds its own positions. Check a position
        /// for -1 before indexing with it, because a .NET array or List&lt;T&gt; throws on a
        /// negative index.
        /// </summary>
        private int COLUMN_INDEX_COLUMN = -1;
        private int COLUMN_INDEX_LOW_PIXEL = -1;
        private int COLUMN_INDEX_LOW_REF_PIXEL = -1;
        private int COLUMN_INDEX_LOW_GAIN_PIXEL = -1;
        private int COLUMN_INDEX_HIGH_PIXEL = -1;
        private int COLUMN_INDEX_HIGH_REF_PIXEL = -1;
        private int COLUMN_INDEX_HIGH_ADU_PIXEL = -1;
        private int COLUMN_INDEX_MERGED_PIXEL = -1;
        private int COLUMN_INDEX_USED_FROM = -1;

        #region Constant Strings

        /// <summary>
        /// These header texts are public constants, so C# copies their values into any assembly
        /// that references them at compile time. Changing one means rebuilding those assemblies
        /// before they see the new text.
        /// </summary>
        public const string COLUMN_HEADER_COUNT = "Count";
        public const string COLUMN_HEADER_FILE_1_VALUE = "File 1";
        public const string COLUMN_HEADER_FILE_2_VALUE = "File 2";
        public const string COLUMN_HEADER_X = "X";
        public const string COLUMN_HEADER_Y = "Y";
        /// <summary>
        /// These index fields pair one-to-one, in the same order, with the five headers above:
        /// Count, File 1, File 2, X and Y. Each stays -1 until a position is assigned.
        /// </summary>
        private int COLUMN_INDEX_COUNT = -1;
        private int COLUMN_INDEX_FILE_1_VALUE = -1;
        private int COLUMN_INDEX_FILE_2_VALUE = -1;
        private int COLUMN_INDEX_X = -1;
        private int COLUMN_INDEX_Y = -1;

        /// <summary>
        /// These are the tooltip texts for comparing two image files. The image kinds they name
        /// (High, Low, Merged) match the _Compare...Image flags below.
        /// </summary>
        private const string TOOL_TIP_COMPARE_FILE_1 = "The first file to be compared.";
        private const string TOOL_TIP_COMPARE_FILE_1_TO_DISPLAY_IMAGE = "Compare the selected Image (High, Low, or Merged) with the Compare 1 File.";
        private const string TOOL_TIP_COMPARE_FILE_2 = "The second file to be compared.";
        private const string TOOL_TIP_COMPARE_HIGH_GAIN_IMAGE = "Compare the High Gain Images of the files selected.";
        private const string TOOL_TIP_COMPARE_LOW_GAIN_IMAGE = "Compare the Low Gain Images of the files selected.";
        private const string TOOL_TIP_COMPARE_MERGED_IMAGE = "Compare the Merged Images of the files selected.";
        private const string TOOL_TIP_DIFFERENCES_COUNT = "The Maximum number of differences to save to the Output File.";
        #endregion
        // Private Variables
        private bool _CompareFile1ToDisplayedImage;
        /// <summary>
        /// _CompareFile1ToDisplayedImage and these flags all start false, so no image kind is
        /// selected for comparison until one is set. _CompareMultiplyByGainRatio is a separate
        /// option beside the image kinds.
        /// </summary>
        private bool _CompareHighGainImage;
        private bool _CompareLowGainImage;
        private bool _CompareMergedImage;
        private bool _CompareMultiplyByGainRatio;
        /// <summary>
        /// The row capture range has a start and an end row, and both start at 0.
        /// _UseImageFileForRowCapture starts false.
        /// </summary>
        private int _RowCaptureEndRow;
        private int _RowCaptureStartRow;
        private bool _UseImageFileForRowCapture;

        #region Constant Strings
        /// <summary>
        /// According to these texts, file 1 is the numerator and file 2 the denominator of each
        /// pixel ratio. The multiplier turns ratios into integer histogram data: with a multiplier
        /// of 1000, a ratio of 1.0234 becomes 1023 after truncation.
        /// </summary>
        private const string TOOL_TIP_PRNU_FILE_1 =
                    "The PRNU file to be used as the numerator when calculating the Ratio values.";
        private const string TOOL_TIP_PRNU_FILE_2 =
                    "The PRNU file to be used as the denominator when calculating the Ratio values.";
        private const string TOOL_TIP_RATIO_MULTIPLIER =
                    "The value multiplied by the ratio values to show the histogram with integer data.";
        #endregion
        #region Constant Strings

        /// <summary>
        /// These are fixed positions in the pixel CSV grid. Column 0 holds an index and column 1 a
        /// header label, and four data columns follow at 2 to 5. They are constants, unlike the
        /// COLUMN_INDEX_ fields, so this layout is set at compile time.
        /// </summary>
        private const int PIXEL_INDEX_COL = 0;
        private const int PIXEL_HEADER_COL = 1;
        private const int PIXEL_DATA_1_COL = 2;
        private const int PIXEL_DATA_2_COL = 3;
        private const int PIXEL_DATA_3_COL = 4;
        private const int PIXEL_DATA_4_COL = 5;

        /// <summary>
        /// Most of these rows are offsets from PIXEL_LOW_GAIN_IMAGE_ROW (5). The low-gain pixel X
        /// and Y rows are 6 and 7, the high-gain image row is 9, and its pixel X and Y rows are 10
        /// and 11, leaving row 8 unused between the blocks. Moving PIXEL_LOW_GAIN_IMAGE_ROW shifts
        /// all five derived rows, but not the serial number row 0 or the region row 3.
        /// </summary>
        private const int PIXEL_SERIAL_NUMBER_ROW = 0;
        private const int PIXEL_REGION_ROW = 3;
        private const int PIXEL_LOW_GAIN_IMAGE_ROW = 5;
        private const int PIXEL_PIXEL_X_ROW = PIXEL_LOW_GAIN_IMAGE_ROW + 1;
        private const int PIXEL_PIXEL_Y_ROW = PIXEL_LOW_GAIN_IMAGE_ROW + 2;
        private const int PIXEL_HIGH_GAIN_IMAGE_ROW = PIXEL_LOW_GAIN_IMAGE_ROW + 4;
        private const int PIXEL_HIGH_GAIN_PIXEL_X_ROW = PIXEL_LOW_GAIN_IMAGE_ROW + 5;
        private const int PIXEL_HIGH_GAIN_PIXEL_Y_ROW = PIXEL_LOW_GAIN_IMAGE_ROW + 6;

        /// <summary>
        /// These are the labels written next to the rows above. Most end in a colon, but "UL-X" and
        /// "UL-Y" do not while "LR-X:" and "LR-Y:" do. Any exact text match against a label must
        /// use the string as declared.
        /// </summary>
        private const string PIXEL_SERIAL_NUMBER_HEADER = "SN:";
        private const string PIXEL_REGION_HEADER = "Region:";
        private const string PIXEL_UPPER_LEFT_X_HEADER = "UL-X";
        private const string PIXEL_UPPER_LEFT_Y_HEADER = "UL-Y";
        private const string PIXEL_LOWER_RIGHT_X_HEADER = "LR-X:";
        private const string PIXEL_LOWER_RIGHT_Y_HEADER = "LR-Y:";
        private const string PIXEL_LOW_GAIN_IMAGE_HEADER = "Low Gain Image:";
        private const string PIXEL_HIGH_GAIN_IMAGE_HEADER = "High Gain Image:";
        private const string PIXEL_PIXEL_HEADER = "Pixel:";
        private const string PIXEL_PIXEL_X_HEADER = "X:";
        private const string PIXEL_PIXEL_Y_HEADER = "Y:";
        private const string PIXEL_VALUES_HEADER = "Values:";
        private const string PIXEL_DSNU_HEADER = "DSNU:";

        /// <summary>
        /// Tooltips that contain \n break into separate lines where the control shows newlines.
        /// Several of these texts say that leaving the file list blank produces identity frames.
        /// </summary>
        private const string TOOL_TIP_DSNU_FILES =
                    "The Dark files to be used to calculate the DSNU File.\nLeaving this field blank will create the identity frames.";
        private const string TOOL_TIP_FINAL_MULTIPLIER =
                    "The given multiplier used to retain more of the decimal data when generating an image.\n";
        private const string TOOL_TIP_IMAGE_FRAME_FILES =
                    "The Image files to generate the corrected Image.";
        private const string TOOL_TIP_PIXEL_CSV_FILE =
                    "The CSV file where the pixel values will be accumulated for successive runs.";
        private const string TOOL_TIP_PRNU_FILES =
                    "The Flat files to be used to calculate the PRNU File.\nLeaving this field blank will create the identity frames.";
        private const string TOOL_TIP_PRNU_DSNU_FILES =
                    "The Dark files to be used to correct the PRNU File.\nLeaving this field blank will create the identity frames.";
        private const string TOOL_TIP_USE_FINAL_MULTIPLIER =
                    "Use the given multiplier to retain more of the decimal data when generating an image.\n";
        /// <summary>
        /// This summary is built from literals joined with +. The compiler folds them into a single
        /// constant string, so the concatenation costs nothing at run time.
        /// </summary>
        private const string TOOL_TIP_FINAL_MULTIPLIER_SUMMARY =
                    "After processing an image with DSNU and PRNU images, the resulting pixel is a double\n" +
                    "that must be truncated to display. This multiplier will preserve the desired decimals\n" +
                    "of the image..";
        #endregion
        // Private Variables
        private bool _AddDSNUPixelsToCSV;
        /// <summary>
        /// The CSV flags start false. The four corner coordinates of the pixel region all start at
        /// 0, with TopLeft and BottomRight naming opposite corners.
        /// </summary>
        private bool _AddPixelsToCSV;
        private int _ImagePixelBottomRightX;
        private int _ImagePixelBottomRightY;
        private int _ImagePixelTopLeftX;
        private int _ImagePixelTopLeftY;
        private bool _UseFinalMultiplier;

        /// <summary>
        /// These per-gain DSNU and PRNU buffers are reference fields, so they stay null until
        /// arrays are assigned. Indexing one earlier throws a NullReferenceException.
        /// </summary>
        private double[] HighDSNUDummyArray;
        private double[] HighPRNUDummyArray;
        private double[] LowDSNUDummyArray;
        private double[] LowPRNUDummyArray;

        /// <summary>
        /// HighMean and LowMean start at 0.0. Dividing by either before it is set gives Infinity or
        /// NaN instead of an exception, because division by zero on doubles does not throw.
        /// </summary>
        private double HighMean;
        private double LowMean;

        /// <summary>
        /// These three application targets are independent bools that all start false. Nothing in
        /// these declarations keeps _ApplyToAllImages in step with the other two.
        /// </summary>
        private bool _ApplyToLowGainImage;
        private bool _ApplyToMergeImage;
        private bool _ApplyToAllImages;

        /// <summary>
        /// Each quadrant has a total plus horizontal and vertical parts, and four counts record
        /// pixels used at each edge. All start at 0. Zero leaves a pixel unchanged under addition
        /// but sets it to zero under multiplication, so with _UseMultiplication true the neutral
        /// value is 1 rather than 0.
        /// </summary>
        private double _QuarterImageBottomLeft;
        private double _QuarterImageBottomLeftHorizontal;
        private double _QuarterImageBottomLeftVertical;
        private double _QuarterImageBottomRight;
        private double _QuarterImageBottomRightHorizontal;
        private double _QuarterImageBottomRightVertical;
        private int _QuarterImagePixelsUsedBottom;
        private int _QuarterImagePixelsUsedLeft;
        private int _QuarterImagePixelsUsedRight;
        private int _QuarterImagePixelsUsedTop;
        private double _QuarterImageTopLeft;
        private double _QuarterImageTopLeftHorizontal;
        private double _QuarterImageTopLeftVertical;
        private double _QuarterImageTopRight;
        private double _QuarterImageTopRightHorizontal;
        private double _QuarterImageTopRightVertical;
        private bool _UseMultiplication;

        #region Constants

        /// <summary>
        /// There are eight sectors per frame. The Sect1Col to Sect8Col fields below give them
        /// columns 3 to 10, so a sector's column is 2 + its number for sectors 1 to 8.
        /// </summary>
        public const int SECTORS_PER_FRAME = 8;

        private const string TOOL_TIP_SOURCE_FILE_LIST =
                    "The List of files to be used for the Linearity Test.";
        #endregion
        /// <summary>
        /// In the linearity sheet, column 0 is the index, column 1 the exposure and column 2 the
        /// whole frame, then one column per sector. Sect8Col is 10, which equals WholeCol +
        /// SECTORS_PER_FRAME. Each field is a literal, so changing SECTORS_PER_FRAME does not move
        /// these columns.
        /// </summary>
        private int IndexCol = 0;
        private int ExposureCol = 1;
        private int WholeCol = 2;
        private int Sect1Col = 3;
        private int Sect2Col = 4;
        private int Sect3Col = 5;
        private int Sect4Col = 6;
        private int Sect5Col = 7;
        private int Sect6Col = 8;
        private int Sect7Col = 9;
        private int Sect8Col = 10;

        /// <summary>
        /// CurrentRow starts at 0. As an instance field, its value carries over between uses of the
        /// same instance until it is reset.
        /// </summary>
        private int CurrentRow = 0;

        /// <summary>
        /// These are the FTM register addresses. Registers 0 to 8 are consecutive, 9 has no name
        /// here, and 10 to 12 follow. Registers 48 to 51 (0x30 to 0x33) are the ADC gain and offset
        /// pairs, 64 to 71 carry their hex addresses 0x40 to 0x47 in their names, and 80 to 83
        /// close the set.
        /// </summary>
        public const uint FTM_HDL_VERSION_REGISTER = 0;
        public const uint FTM_SERIAL_NUMBER_REGISTER = 1;
        public const uint FTM_STATUS_REGISTER = 2;
        public const uint FTM_R0_CONFIG_REGISTER = 3;
        public const uint FTM_S0_CONFIG_REGISTER = 4;
        public const uint FTM_S1_CONFIG_REGISTER = 5;
        public const uint FTM_EXPOSURE_REGISTER = 6;
        public const uint FTM_NUM_PIXELS_REGISTER = 7;
        public const uint FTM_FRAME_COUNT_REGISTER = 8;
        public const uint FTM_S0_TEMPERATURE_REGISTER = 10;
        public const uint FTM_S1_TEMPERATURE_REGISTER = 11;
        public const uint FTM_IDLE_PATTERN_REGISTER = 12;
        public const uint FTM_ADC1_GAIN_REGISTER = 48;
        public const uint FTM_ADC1_OFFSET_REGISTER = 49;
        public const uint FTM_ADC2_GAIN_REGISTER = 50;
        public const uint FTM_ADC2_OFFSET_REGISTER = 51;
        public const uint FTM_ADC_0x40_REGISTER = 64;
        public const uint FTM_ADC_0x41_REGISTER = 65;
        public const uint FTM_ADC_0x42_REGISTER = 66;
        public const uint FTM_ADC_0x43_REGISTER = 67;
        public const uint FTM_ADC_0x44_REGISTER = 68;
        public const uint FTM_ADC_0x45_REGISTER = 69;
        public const uint FTM_ADC_0x46_REGISTER = 70;
        public const uint FTM_ADC_0x47_REGISTER = 71;
        public const uint FTM_UNDER_TEMPERATURE_REGISTER = 80;
        public const uint FTM_OVER_TEMPERATURE_REGISTER = 81;
        public const uint FTM_S0_DESC_1_REGISTER = 82;
        public const uint FTM_S1_DESC_1_REGISTER = 83;

        /// <summary>
        /// The version word splits into a high byte for major and a low byte for minor. For 0x0312,
        /// (0x0312 &amp; 0xFF00) &gt;&gt; 8 = 3 and 0x0312 &amp; 0x00FF = 0x12 = 18, giving major 3
        /// and minor 18.
        /// </summary>
        public const ushort FTM_HDL_VERSION_REGISTER_MAJOR_MASK = 0xFF00;
        public const int FTM_HDL_VERSION_REGISTER_MAJOR_SHIFT = 8;
        public const ushort FTM_HDL_VERSION_REGISTER_MINOR_MASK = 0x00FF;

        /// <summary>
        /// In the serial number word, the top 4 bits are the release and the low 12 bits the unit.
        /// For 0x2ABC, (0x2ABC &amp; 0xF000) &gt;&gt; 12 = 2 and 0x2ABC &amp; 0x0FFF = 0xABC =
        /// 2748. Release therefore ranges from 0 to 15 and unit from 0 to 4095.
        /// </summary>
        public const ushort FTM_SERIAL_NUMBER_REGISTER_RELEASE_MASK = 0xF000;
        public const int FTM_SERIAL_NUMBER_REGISTER_RELEASE_SHIFT = 12;
        public const ushort FTM_SERIAL_NUMBER_REGISTER_UNIT_MASK = 0x0FFF;

        /// <summary>
        /// Each status mask is a single bit. Bits 0 to 3 are the thermal-error and OS flags,
        /// alternating S0 and S1 per pair, and bits 4 to 6 are external-trigger states. Test a flag
        /// with (status &amp; mask) != 0; several can be set at once.
        /// </summary>
        public const ushort FTM_STATUS_REGISTER_EXTTRIG_IGNORED_MASK = 0x0040;
        public const ushort FTM_STATUS_REGISTER_EXTTRIG_EXPOSURE_MASK = 0x0020;
        public const ushort FTM_STATUS_REGISTER_EXTTRIG_MULTIPLE_MASK = 0x0010;
        public const ushort FTM_STATUS_REGISTER_S1_OS_MASK = 0x0008;
        public const ushort FTM_STATUS_REGISTER_S1_THERM_ERROR_MASK = 0x0004;
        public const ushort FTM_STATUS_REGISTER_S0_OS_MASK = 0x0002;
        public const ushort FTM_STATUS_REGISTER_S0_THERM_ERROR_MASK = 0x0001;

        /// <summary>
        /// In the R0 configuration word, the three resets are 0x4000, 0x2000 and 0x1000, the two
        /// clock bits are 0x0008 and 0x0004, external trigger enable is 0x0002, and free run is
        /// 0x0001.
        /// </summary>
        public const ushort FTM_R0_CONFIG_REGISTER_R0_RESET_MASK = 0x4000;
        public const ushort FTM_R0_CONFIG_REGISTER_DP_RESET_MASK = 0x2000;
        public const ushort FTM_R0_CONFIG_REGISTER_PX_RESET_MASK = 0x1000;
        public const ushort FTM_R0_CONFIG_REGISTER_READOUT_CLK_MASK = 0x0008;
        public const ushort FTM_R0_CONFIG_REGISTER_CHARGE_XFER_CLK_MASK = 0x0004;
        public const ushort FTM_R0_CONFIG_REGISTER_EXTTRIG_EN_MASK = 0x0002;
        public const ushort FTM_R0_CONFIG_REGISTER_FREERUN_MASK = 0x0001;
        /// <summary>
        /// 0xFFFC is the 16-bit complement of FREERUN | EXTTRIG_EN (0x0003). ANDing a configuration
        /// word with it clears both bits and keeps the rest, so 0x1007 &amp; 0xFFFC = 0x1004.
        /// </summary>
        public const ushort FTM_R0_CONFIG_REGISTER_EXTTRIG_CLEAR_MASK = 0xFFFC;

        /// <summary>
        /// The S0 and S1 configuration fields are the low three bits, so only values 0 to 7 fit.
        /// For example, 0x000A &amp; 0x0007 = 2, which drops bit 3.
        /// </summary>
        public const ushort FTM_S0_CONFIG_REGISTER_MASK = 0x0007;

        public const ushort FTM_S1_CONFIG_REGISTER_MASK = 0x0007;

        /// <summary>
        /// These are whole register words, not masks. 0xC004 equals 0x8000 | R0_RESET (0x4000) |
        /// CHARGE_XFER_CLK (0x0004). IDLE, 0x0004, is that same clock bit with every reset bit
        /// clear. The 0x8000 bit has no named mask in this declaration.
        /// </summary>
        public const ushort FTM_R0_CONFIG_REGISTER_FIFO_RESET = 0xC004;
        public const ushort FTM_R0_CONFIG_REGISTER_IDLE = 0x0004;

        public const int ADC_REG_MINIMUM_GAIN = 0x3F;
        public const double ADC_REG_OFFSET = 0.0;

        /// <summary>
        /// MV_PER_LSB is a scale in millivolts per count. A reading of 100 counts times this scale
        /// is about 1294.12.
        /// </summary>
        public const double MV_PER_LSB = 12.941176471;

        public const string GRAB_BUTTON_TEXT_ABORT = "Abort";
        public const string GRAB_BUTTON_TEXT_GRAB = "Grab";

        /// <summary>
        /// The current ADC gains are ints, but the _New_ gains below are doubles. Turning a
        /// computed gain into a register value needs an explicit conversion, and a plain (int) cast
        /// truncates, so 62.9 becomes 62.
        /// </summary>
        private int _ADC1_Gain;
        private int _ADC2_Gain;

        private bool _ExternalTriggerDataCapture;

        private double _New_ADC1_Gain;
        private double _New_ADC2_Gain;

        /// <summary>
        /// _S0Kadc and _S1Kadc hold one value per sensor and start at 0.0.
        /// </summary>
        private double _S0Kadc;
        private double _S1Kadc;

        private bool IsOnlyReadRegister;

        // BlinkyStaticParameters
        private const int LED_REGISTER = 27;
        /// <summary>
        /// This group mixes int and uint register numbers. C# converts a non-negative int constant
        /// to uint implicitly, but an int variable needs an explicit cast.
        /// </summary>
        private const int TEST_PATTERN_REGISTER = 17;
        private const int BIT_ALIGNER_CHANNEL_REGISTER = 25;
        private const int BIT_ALIGNER_VALUE_REGISTER = 203;
        private const uint IMX_BOARD_FW_REV_REGISTER = 14;
        /// <summary>
        /// The ADC reading registers are spaced two apart, so reading n is at 28 + 2n. That runs
        /// from reading 0 at 28 to reading 9 at 46, ten readings in all.
        /// </summary>
        private const uint ADC_READING_0_REGISTER = 28;
        private const uint ADC_READING_1_REGISTER = 30;
        private const uint ADC_READING_2_REGISTER = 32;
        private const uint ADC_READING_3_REGISTER = 34;
        private const uint ADC_READING_4_REGISTER = 36;
        private const uint ADC_READING_5_REGISTER = 38;
        private const uint ADC_READING_6_REGISTER = 40;
        private const uint ADC_READING_7_REGISTER = 42;
        private const uint ADC_READING_8_REGISTER = 44;
        private const uint ADC_READING_9_REGISTER = 46;
        /// <summary>
        /// The inputs register at 68 and the outputs register at 70 are also two apart. The test
        /// results register is 114.
        /// </summary>
        private const uint INPUTS_REGISTER = 68;
        private const uint OUTPUTS_REGISTER = 70;
        private const int TEST_RESULTS_REGISTER = 114;
        /// <summary>
        /// For 2V5 and 3V3, each pair is a clearing mask and the single bit it clears: 0xF7FF is
        /// ~0x0800 and 0xEFFF is ~0x1000 within 16 bits. (reg &amp; OFF_MASK) clears the bit and
        /// (reg | ON) sets it; for example, 0x1800 &amp; 0xF7FF = 0x1000.
        /// </summary>
        private const uint VOLTAGE_ENABLE_2V5_OFF_MASK = 0xF7FF; // 63487
        private const uint VOLTAGE_ENABLE_2V5_ON = 0x0800; // 2048
        private const uint VOLTAGE_ENABLE_3V3_OFF_MASK = 0xEFFF; // 61439
        private const uint VOLTAGE_ENABLE_3V3_ON = 0x1000; // 4096
        /// <summary>
        /// The VDD pairs follow different naming. For VDD_2V5, the single bit 0x4000 is named OFF
        /// and its clearing mask 0xBFFF is named ON_MASK. VDD_3V3 follows the 2V5 and 3V3 pattern
        /// with 0xDFFF and 0x2000. Tell set from clear by the value, not the name.
        /// </summary>
        private const uint VOLTAGE_ENABLE_VDD_2V5_OFF = 0x4000; // 16384
        private const uint VOLTAGE_ENABLE_VDD_2V5_ON_MASK = 0xBFFF; // 49151
        private const uint VOLTAGE_ENABLE_VDD_3V3_OFF_MASK = 0xDFFF; // 57343
        private const uint VOLTAGE_ENABLE_VDD_3V3_ON = 0x2000; // 8192
        /// <summary>
        /// These are the status texts shown in place of an ADC reading: one for a failed read and
        /// one for a reading not yet taken.
        /// </summary>
        private const string ADC_READING_FAILED_STATUS_TEXT = "INVALID";
        private const string ADC_READING_NOT_READ_STATUS_TEXT = "NOT READ";
        /// <summary>
        /// These ulong masks cover the low 32 bits, with blue LED on bit 0 and red LED on bit 1.
        /// Because each OFF mask's upper 32 bits are zero, ANDing a ulong with it also clears bits
        /// 32 to 63. For example, 0x3 &amp; 0xFFFFFFFE = 0x2, which turns blue off and leaves red
        /// on.
        /// </summary>
        private const ulong BLUE_LED_OFF_MASK = 0xFFFFFFFE;
        private const ulong BLUE_LED_ON_MASK = 0x00000001;
        private const ulong RED_LED_OFF_MASK = 0xFFFFFFFD;
        private const ulong RED_LED_ON_MASK = 0x00000002;
        /// <summary>
        /// The enabled and disabled words differ only in the bits 0x11000000 (0x113B0081 ^
        /// 0x003B0081); their low 24 bits are equal.
        /// </summary>
        private const ulong TEST_PATTERN_ENABLED = 0x113B0081;

        private const ulong TEST_PATTERN_DISABLED = 0x003B0081;

        private const ulong TEST_PATTERN_MASK = 0x003C0081;
        /// <summary>
        /// Counter reset is bit 5 (0x20) and the check-data test is bit 4 (0x10). Each ON mask ORs
        /// its bit in, and each OFF mask is that bit's 32-bit complement, so 0x35 &amp; 0xFFFFFFDF
        /// = 0x15.
        /// </summary>
        private const ulong COUNTER_RESET_ON_MASK =
                    0x00000020;
        private const ulong COUNTER_RESET_OFF_MASK =
                    0xFFFFFFDF;
        private const ulong CHECK_DATA_TEST_ENABLE_MASK =
                    0x00000010;
        private const ulong CHECK_DATA_TEST_DISABLE_MASK =
                    0xFFFFFFEF;
        /// <summary>
        /// 0xFFFF00FF clears bits 8 to 15 and keeps the rest, so 0x12345678 &amp; 0xFFFF00FF =
        /// 0x12340078.
        /// </summary>
        private const ulong TEST_PATTERN_CLEAR_MASK =
                    0xFFFF00FF;
        /// <summary>
        /// The test result word packs two 16-bit counts: failed frames in the high half and
        /// received frames in the low half. A mask keeps a half in place, so the failed count still
        /// needs a 16-bit right shift. For 0x00030064, (0x00030064 &amp; 0xFFFF0000) &gt;&gt; 16 =
        /// 3 failed and 0x00030064 &amp; 0x0000FFFF = 100 received.
        /// </summary>
        private const ulong TEST_PATTERN_FRAMES_FAILED_MASK =
                    0xFFFF0000;
        private const ulong TEST_PATTERN_FRAMES_RECEIVED_MASK =
                    0x0000FFFF;

        /// <summary>
        /// The bit aligner word holds four byte-wide fields, from high to low: clock delay, start
        /// eye, data delay and end eye.
        /// </summary>
        private const ulong BIT_ALIGNER_CLOCK_DELAY_MASK =
                    0xFF000000;
        /// <summary>
        /// These SHIFT constants are place values, not shift counts: 0x01000000 is 2^24, 0x00010000
        /// is 2^16, 0x100 is 2^8 and 1 is 2^0. Dividing a masked field by its place value brings it
        /// down to 0..255, and multiplying moves it back. For example, (0x0A14281E &amp;
        /// 0x00FF0000) / 0x00010000 = 0x14 = 20. They belong with * and /, not &lt;&lt; or
        /// &gt;&gt;.
        /// </summary>
        private const ulong BIT_ALIGNER_CLOCK_DELAY_SHIFT =
                    0x01000000;
        private const ulong BIT_ALIGNER_START_EYE_MASK =
                    0x00FF0000;
        private const ulong BIT_ALIGNER_START_EYE_SHIFT =
                    0x00010000;
        private const ulong BIT_ALIGNER_DATA_DELAY_MASK =
                    0x0000FF00;
        private const ulong BIT_ALIGNER_DATA_DELAY_SHIFT =
                    0x00000100;
        private const ulong BIT_ALIGNER_END_EYE_MASK =
                    0x000000FF;
        private const ulong BIT_ALIGNER_END_EYE_SHIFT =
                    0x00000001;
        /// <summary>
        /// There are ten bit aligner channels. BIT_ALIGNER_CHANNEL_COUNT_SHIFT is also a place
        /// value, 0x100 = 2^8, so a channel number times it lands in the second byte: 3 * 0x100 =
        /// 0x300.
        /// </summary>
        private const int BIT_ALIGNER_CHANNEL_COUNT = 10;
        private const ulong BIT_ALIGNER_CHANNEL_COUNT_SHIFT =
                    0x00000100;
        private const double ADC_READING_GOLDEN_RATIO =
                    0.000045805600;

        /// <summary>
        /// The LED, test and test-pattern state flags all start false.
        /// </summary>
        private bool _BlueLEDOn;

        /// <summary>
        /// _FailedFrameCount is an int, and the failed-frame field in the test result word is 16
        /// bits wide. Any count taken from that field, at most 65535, therefore fits.
        /// </summary>
        private bool _CheckDataTestActive;
        private int _FailedFrameCount;
        private bool _ISBTestActive;
        private bool _RedLEDOn;

        private bool _UseTestPattern;
        private bool _VoltageEnable_2V5;
        private bool _VoltageEnable_VDD_2V5;
        private bool _VoltageEnable_3V3;
        private bool _VoltageEnable_VDD_3V3;

        // Private Constant Strings
        #region Constant Strings

        private int COLUMN_INDEX_MEAN_01 = -1;
        /// <summary>
        /// These six mean column positions, like _01 above, stay -1 until set.
        /// </summary>
        private int COLUMN_INDEX_MEAN_02 = -1;
        private int COLUMN_INDEX_MEAN_03 = -1;
        private int COLUMN_INDEX_MEAN_04 = -1;
        private int COLUMN_INDEX_MEAN_05 = -1;
        private int COLUMN_INDEX_MEAN_06 = -1;

        #endregion
        // Scilab Columns
        private int SCILAB_COLUMN_INDEX_SERIAL_NUMBER = -1;
        /// <summary>
        /// The Scilab export column positions all start at -1. They cover serial number and image
        /// count, then mean, noise, offset and offset noise for sets 1 and 2, then a delta noise
        /// and an offset delta noise.
        /// </summary>
        private int SCILAB_COLUMN_INDEX_IMAGE_COUNT = -1;
        private int SCILAB_COLUMN_INDEX_MEAN_1 = -1;
        private int SCILAB_COLUMN_INDEX_NOISE_1 = -1;
        private int SCILAB_COLUMN_INDEX_OFFSET_1 = -1;
        private int SCILAB_COLUMN_INDEX_OFFSET_NOISE_1 = -1;
        private int SCILAB_COLUMN_INDEX_MEAN_2 = -1;
        private int SCILAB_COLUMN_INDEX_NOISE_2 = -1;
        private int SCILAB_COLUMN_INDEX_OFFSET_2 = -1;
        private int SCILAB_COLUMN_INDEX_OFFSET_NOISE_2 = -1;
        private int SCILAB_COLUMN_INDEX_DELTA_NOISE = -1;
        private int SCILAB_COLUMN_INDEX_OFFSET_DELTA_NOISE = -1;

        // private variables

        private bool errorReading8051Register;
        /// <summary>
        /// errorReading8051Register starts false. NUMBER_OF_DAC_CHANNELS is 4, so a zero-based loop
        /// over the channels runs from 0 to 3.
        /// </summary>
        private const int NUMBER_OF_DAC_CHANNELS = 4;
        #region FactoryConfiguration Variables
        /// <summary>
        /// _FactoryConfigWindowCreated starts false. Once set true, the value lasts for the life of
        /// this instance unless it is cleared.
        /// </summary>
        private bool _FactoryConfigWindowCreated;
        #endregion // FactoryConfiguration Variables
        #region Constant Strings

        // Private File Names
        private const string FILE_NAME_FLASH_SEQUENCE =
                    "Flash Sequence";
        /// <summary>
        /// These file name stems have no extension. FILE_EXTENSION_CSV and FILE_EXTENSION_FIT
        /// further down hold the extensions, each with its leading dot.
        /// </summary>
        private const string FILE_NAME_LINEAR_EXPOSURE =
                    "Linear Exposure";
        private const string FILE_NAME_PTC = "PTC";
        private const string FILE_NAME_QUICKER_GAIN =
                    "Quicker Gain";

        // Private Column Names
        private const string COLUMN_NAME_MAIN = "Main";
        /// <summary>
        /// Several later headers end in a space ("Sig ", "SD ", "Flat ", "Diff SD ", "Bias ", "Ave
        /// Ovs SD ", "RD Noise "), so appending "1" gives "Sig 1". An exact text lookup must
        /// include that trailing space.
        /// </summary>
        private const string COLUMN_NAME_EXPOSE_TIME = "t LED(us)";
        private const string COLUMN_NAME_RAW_ADU = "RAW(ADU)";
        private const string COLUMN_NAME_SIGNAL_ADU = "Signal(ADU)";
        private const string COLUMN_NAME_STD_DEV = "Std Dev";
        private const string COLUMN_NAME_SHOT = "~Shot";
        private const string COLUMN_NAME_LOG10_SIG = "log10(sig)";
        private const string COLUMN_NAME_LOG10_SHOT = "log10(shot)";
        private const string COLUMN_NAME_SIG_CALC = "Sig(calc)";
        private const string COLUMN_NAME_PERCENT_ERROR = "%error";
        private const string COLUMN_NAME_TIME_ON = "Ton(us)";
        private const string COLUMN_NAME_SIG = "Sig ";
        private const string COLUMN_NAME_SD = "SD ";
        private const string COLUMN_NAME_FLAT = "Flat ";
        private const string COLUMN_NAME_DIFF_SD = "Diff SD ";
        private const string COLUMN_NAME_BIAS = "Bias ";
        private const string COLUMN_NAME_AVG_OVS_SD = "Ave Ovs SD ";
        private const string COLUMN_NAME_RD_NOISE = "RD Noise ";
        // Analysis Columns
        private const string COLUMN_NAME_ANALYSIS_RAW = "Raw";
        /// <summary>
        /// Some analysis headers nearly match the headers above but differ in case or wording.
        /// "Log10(Sig)" here and "log10(sig)" above are different strings under ordinal comparison.
        /// </summary>
        private const string COLUMN_NAME_ANALYSIS_OFS = "Ofs";
        private const string COLUMN_NAME_ANALYSIS_SIG = "Sig";
        private const string COLUMN_NAME_ANALYSIS_TTL_NOISE = "Ttl Noise";
        private const string COLUMN_NAME_ANALYSIS_RD_NOISE = "Rd Noise";
        private const string COLUMN_NAME_ANALYSIS_OVS_SD = "Ovs SD";
        private const string COLUMN_NAME_ANALYSIS_SHOT_READ = "Shot+Read";
        private const string COLUMN_NAME_ANALYSIS_SHOT = "Shot";
        private const string COLUMN_NAME_ANALYSIS_FPN = "FPN";
        private const string COLUMN_NAME_ANALYSIS_K = "K";
        private const string COLUMN_NAME_ANALYSIS_K_PRIME = "K'";
        private const string COLUMN_NAME_ANALYSIS_FLAT = "Flat";
        private const string COLUMN_NAME_ANALYSIS_PN = "Pn";
        private const string COLUMN_NAME_ANALYSIS_LOG10_SIG = "Log10(Sig)";
        private const string COLUMN_NAME_ANALYSIS_LOG10_SHOT = "Log10(shot)";
        private const string COLUMN_NAME_ANALYSIS_CALC_L10_SHOT = "Calc L10(shot)";
        private const string COLUMN_NAME_ANALYSIS_ERROR_LOG10_SHOT = "%Error(Log10(shot))";
        private const string COLUMN_NAME_ANALYSIS_K_CALC = "Kcalc";
        private const string COLUMN_NAME_ANALYSIS_PN_CLC = "PnCalc";
        private const string COLUMN_NAME_ANALYSIS_S_CALC = "Scalc";
        private const string COLUMN_NAME_ANALYSIS_PERCENT_ERROR = "%err";
        #endregion
        // Private Columns
        private int COLUMN_INDEX_EXPOSE_TYPE = -1;
        /// <summary>
        /// The main capture sheet column positions start at -1. Many of them pair with a
        /// COLUMN_NAME_ header text above.
        /// </summary>
        private int COLUMN_INDEX_BASE_TEMP = -1;
        private int COLUMN_INDEX_CF_TEMP = -1;
        private int COLUMN_INDEX_MAIN = -1;
        private int COLUMN_INDEX_EXPOSE_TIME = -1;
        private int COLUMN_INDEX_RAW_ADU = -1;
        private int COLUMN_INDEX_SIGNAL_ADU = -1;
        private int COLUMN_INDEX_STD_DEV = -1;
        private int COLUMN_INDEX_SHOT = -1;
        private int COLUMN_INDEX_LOG10_SIG = -1;
        private int COLUMN_INDEX_LOG10_SHOT = -1;
        private int COLUMN_INDEX_SIG_CALC = -1;
        private int COLUMN_INDEX_PERCENT_ERROR = -1;
        private int COLUMN_INDEX_MODE = -1;
        private int COLUMN_INDEX_GAIN = -1;
        private int COLUMN_INDEX_MAX_LED_ON_TIME = -1;
        private int COLUMN_INDEX_HW_MERGE_HIGH = -1;
        private int COLUMN_INDEX_HW_MERGE_LOW = -1;
        private int COLUMN_INDEX_HW_MERGE_MERGED = -1;
        // Common Columns Header Strings
        private const string COLUMN_HEADER_MODE = "Mode";
        /// <summary>
        /// These mode, gain and LED timing headers have no spaces, unlike several COLUMN_NAME_
        /// headers.
        /// </summary>
        private const string COLUMN_HEADER_GAIN = "Gain";
        private const string COLUMN_HEADER_LED_ON_TIME_HIGH = "LEDOnTimeHigh";
        private const string COLUMN_HEADER_LED_ON_TIME_LOW = "LEDOnTimeLow";
        private const string COLUMN_HEADER_MAX_LED_ON_TIME = "MaxLEDOnTime";
        // Private Columns
        private int COLUMN_INDEX_REGION = -1;
        /// <summary>
        /// The region and high LED on-time positions also start at -1.
        /// </summary>
        private int COLUMN_INDEX_LED_ON_TIME_HIGH = -1;

        #region TestDataCapture Variables

        /// <summary>
        /// The data capture and analysis column positions start at -1. The analysis group matches
        /// the COLUMN_NAME_ANALYSIS_ headers name for name, from Raw to %err.
        /// </summary>
        private int COLUMN_INDEX_LED_ON_TIME = -1;
        private int COLUMN_INDEX_GAIN_ADU = -1;
        private int COLUMN_INDEX_TOTAL_NOISE = -1;
        private int COLUMN_INDEX_TIME_ON = -1;
        private int COLUMN_INDEX_SIG = -1;
        private int COLUMN_INDEX_SD = -1;
        private int COLUMN_INDEX_FLAT = -1;
        private int COLUMN_INDEX_DIFF_SD = -1;
        private int COLUMN_INDEX_BIAS = -1;
        private int COLUMN_INDEX_AVG_OVS_SD = -1;
        private int COLUMN_INDEX_RD_NOISE = -1;
        // Analysis Columns
        private int COLUMN_INDEX_ANALYSIS_RAW = -1;
        private int COLUMN_INDEX_ANALYSIS_SIG = -1;
        private int COLUMN_INDEX_ANALYSIS_OFS = -1;
        private int COLUMN_INDEX_ANALYSIS_TTL_NOISE = -1;
        private int COLUMN_INDEX_ANALYSIS_RD_NOISE = -1;
        private int COLUMN_INDEX_ANALYSIS_OVS_SD = -1;
        private int COLUMN_INDEX_ANALYSIS_SHOT_READ = -1;
        private int COLUMN_INDEX_ANALYSIS_SHOT = -1;
        private int COLUMN_INDEX_ANALYSIS_FPN = -1;
        private int COLUMN_INDEX_ANALYSIS_K = -1;
        private int COLUMN_INDEX_ANALYSIS_K_PRIME = -1;
        private int COLUMN_INDEX_ANALYSIS_FLAT = -1;
        private int COLUMN_INDEX_ANALYSIS_PN = -1;
        private int COLUMN_INDEX_ANALYSIS_LOG10_SIG = -1;
        private int COLUMN_INDEX_ANALYSIS_LOG10_SHOT = -1;
        private int COLUMN_INDEX_ANALYSIS_CALC_L10_SHOT = -1;
        private int COLUMN_INDEX_ANALYSIS_ERROR_LOG10_SHOT = -1;
        private int COLUMN_INDEX_ANALYSIS_K_CALC = -1;
        private int COLUMN_INDEX_ANALYSIS_PN_CLC = -1;
        private int COLUMN_INDEX_ANALYSIS_S_CALC = -1;
        private int COLUMN_INDEX_ANALYSIS_PERCENT_ERROR = -1;

        #endregion // TestDataCapture Variables
        #region Constant Strings
        // Private Tool Tips
        #region TestDataCapture Constant Strings
        private const string TOOL_TIP_ADD_FRAME_PIXELS =
                    "True means the pixels from each image in a group will be\nadded together to create a 16 bit pixel in the final image.";
        /// <summary>
        /// These are the tooltips for the data capture routines. Literals joined with + compile
        /// into one constant, and each \n inside them becomes a line break in the shown text.
        /// </summary>
        private const string TOOL_TIP_ADD_FRAME_PIXELS_FRAME_COUNT =
                    "The number of images at each exposure LED time\n" +
                    "to be grouped together into one image.";
        private const string TOOL_TIP_BAND_WIDTH =
                    "The Width of each Band in the Frame.";
        private const string TOOL_TIP_BASE_FILE_PATH =
                    "Select the name of the Base Image file to be used in the Difference.";
        private const string TOOL_TIP_BIAS_FILE_LOW_PATH =
                    "Select the name of the Low Bias Image files to be used in calculating " +
                    "the Gain.";
        private const string TOOL_TIP_BIAS_FILE_HIGH_PATH =
                    "Select the name of the High Bias Image files to be used in calculating " +
                    "the Gain.";
        private const string TOOL_TIP_BIAS_FILE_SUMMED_PIXELS =
                    "The List of Bias Files used to subtract off the Read and Fixed " +
                    "Pattern noise value from the Summed pixels.";
        private const string TOOL_TIP_BINNING_HORIZONTAL =
                    "The test will be run using Binning values increasing in the Horizontal direction";
        private const string TOOL_TIP_BINNING_HORIZONTAL_START =
                    "The Starting bin value used for the Horizontal Binning test.";
        private const string TOOL_TIP_BINNING_HORIZONTAL_STOP =
                    "The Stopping bin value used for the Horizontal Binning test.";
        private const string TOOL_TIP_BINNING_VERTICAL =
                    "The test will be run using Binning values increasing in the Vertical direction";
        private const string TOOL_TIP_BINNING_VERTICAL_START =
                    "The Starting bin value used for the Vertical Binning test.";
        private const string TOOL_TIP_BINNING_VERTICAL_STOP =
                    "The Stopping bin value used for the Vertical Binning test.";
        private const string TOOL_TIP_CALCULATE_LED_ON_TIME =
                    "True if Calculating the LED On Time and Exposure Time\n" +
                    "is desired for Linear Exposure.";
        private const string TOOL_TIP_CENTER_200_200 =
                    "True if Centering 200x200 is to be used during a Linear Exposure.";
        private const string TOOL_TIP_CLEAR_REGION = "Clears the values region.";
        private const string TOOL_TIP_COBALT_QUADRANT_E =
                    "Checked means the image will be cropped to just the Upper Left Quadrant.";
        private const string TOOL_TIP_COBALT_QUADRANT_F =
                    "Checked means the image will be cropped to just the Upper Right Quadrant.";
        private const string TOOL_TIP_COBALT_QUADRANT_G =
                    "Checked means the image will be cropped to just the Lower Right Quadrant.";
        private const string TOOL_TIP_COBALT_QUADRANT_H =
                    "Checked means the image will be cropped to just the Lower Left Quadrant.";
        private const string TOOL_TIP_COBALT_QUADRANT_WHOLE_IMAGE =
                    "Checked means the entire image will be used.";
        private const string TOOL_TIP_CSV_FILE_PATH =
                    "File path for the csv file for Statistical data.";
        private const string TOOL_TIP_CSV_FILE_PATH_FINAL_RUN =
                    "File path for the archived Statistical data files.";
        private const string TOOL_TIP_CYCLE_PATTERN =
                    "The pattern of exposures used through each Flash sequence cycle.";
        private const string TOOL_TIP_CYCLES_COUNT =
                    "The number of times to loop through the Flash sequence.";
        private const string TOOL_TIP_DEVICE_ADDRESS =
                    "The Address on the target Device to be Read or Written.";
        private const string TOOL_TIP_DEVICE_DATA =
                    "The Data to be Written to the target Device at the given Device Address.";
        private const string TOOL_TIP_DEVICE_ID =
                    "The target Device to be Read or Written.";
        private const string TOOL_TIP_DEVICE_MASK =
                    "The Mask used to write the current value to the given Device Address on the target Device.";
        private const string TOOL_TIP_DEVICE_READ =
                    "Read the current value from the given Device Address on the target Device.";
        private const string TOOL_TIP_DEVICE_RESULTS =
                    "The results of the Read from the given Device Address on the target Device.";
        private const string TOOL_TIP_DEVICE_WRITE =
                    "Writes the given Data value to the given Device Address on the target Device.";
        private const string TOOL_TIP_DOUBLE_EXPOSURE =
            "Perform two exposures at every exposure point on the curve.";
        private const string TOOL_TIP_EQUAL_ROWS_ABOVE_AND_BELOW_MIDLINE =
                    "True means the image size will be equal above and below the midline.";
        private const string TOOL_TIP_EXPOSURE =
                    "The time of the exposures during every cycle.";
        private const string TOOL_TIP_EXPOSURE_DELAY =
                    "The amount of time to Delay from the end of an Exposure to the start of the next.";
        /// <summary>
        /// These four tooltips are public rather than private, so code outside the class can refer
        /// to them by name.
        /// </summary>
        public const string TOOL_TIP_EXPOSURE_DELAY_UNIT =
                    "The units of the exposure delay time.";
        public const string TOOL_TIP_EXPOSURE_INPUT_FILE =
                    "The csv file containing the list of exposures to be used for this routine.";
        public const string TOOL_TIP_EXPOSURE_UNIT =
                    "The units of the exposure time.";
        /// <summary>
        /// According to this text, times are truncated to 10 µs units, so 1234 µs becomes 1230.
        /// </summary>
        public const string TOOL_TIP_EXPOSURE_UNIT_USEC =
                    "The time will be truncated to 10 uSec units automatically..";
        private const string TOOL_TIP_FILE_LIST =
                    "The list of files to be stacked (averaged together).";
        private const string TOOL_TIP_FLASH_SEQUENCE_CACHED_DARKS =
                    "Exposure sequence: Preflash, 2 Normal Exposures, Pause.";
        private const string TOOL_TIP_FLASH_SEQUENCE_FLUSH_GHOSTING =
                    "Exposure sequence: Preflash, Dark Exposure, Normal Exposure.";
        private const string TOOL_TIP_FLASH_SEQUENCE_LIVE_DARKS =
                    "Exposure sequence: Preflash, Dark Exposure, 2 Normal Exposures, Dark Exposure, Pause.";
        private const string TOOL_TIP_FLASH_SEQUENCE_PRIMARY =
                    "Exposure sequence: Preflash, Dark Exposure, 2 Normal Exposures.";
        private const string TOOL_TIP_PELMEMEX_BIOMARK_SPEC =
                    "True means the Pelmemex BioMark will be used in the calculation.";
        private const string TOOL_TIP_FLUSH_SATURATED_COUNT =
                    "The number of times to Flush the Sensor after it is Saturated.";
        private const string TOOL_TIP_FLUSH_SATURATED_DETECTOR =
                    "True means the to Flush the Sensor after it is Saturated.";
        private const string TOOL_TIP_FPGA_BLUE_OFFSET =
                    "The Blue offset value to be written to the FPGA.";
        private const string TOOL_TIP_FPGA_BLUE_PGA_OFFSET =
                    "The Blue PGA offset value to be written to the FPGA.";
        private const string TOOL_TIP_CONFIGURATION =
                    "The Configuration value to be written to the FPGA.";
        private const string TOOL_TIP_FPGA_DEVICE_ID =
                    "The FPGA Device to be written.";
        private const string TOOL_TIP_FPGA_DEVICE_WRITE =
                    "Writes the current values to the FPGA.";
        private const string TOOL_TIP_FPGA_GREEN_OFFSET =
                    "The Green offset value to be written to the FPGA.";
        private const string TOOL_TIP_FPGA_GREEN_PGA_OFFSET =
                    "The Green PGA offset value to be written to the FPGA.";
        private const string TOOL_TIP_FPGA_MUX_CONFIG =
                    "The Mux Config value to be written to the FPGA.";
        private const string TOOL_TIP_FPGA_RED_OFFSET =
                    "The Red offset value to be written to the FPGA.";
        private const string TOOL_TIP_FPGA_RED_PGA_OFFSET =
                    "The Red PGA offset value to be written to the FPGA.";
        private const string TOOL_TIP_GAIN_CALCULATION_RUNS =
                    "The number of Runs used to Calculate the Gain Ratio.";
        private const string TOOL_TIP_GENERATE_AVERAGE =
                    "Averages the pixels from the each file in the List of Files.";
        private const string TOOL_TIP_GENERATE_DEFAULT_PARAM_CSV_FILE =
                    "Generates a default Parameter CSV file as an example.";
        private const string TOOL_TIP_GENERATE_DIFFERENCE =
                    "Subtracts the Subtract File pixels from the Base File pixels.";
        private const string TOOL_TIP_GENERATE_SUM =
                    "Adds the corresponding pixels from each file to produce a summed 16 bit file.";
        private const string TOOL_TIP_HIGH_EXPOSURE =
                    "The exposure value that will be used to generate the High Gain data.";
        private const string TOOL_TIP_HIGH_EXPOSURE_UNIT =
                    "The units of the high exposure time.";
        private const string TOOL_TIP_HIGH_FILE_PATH =
                    "Select the name of the two High Image files to be used in calculating " +
                    "the Gain.";
        private const string TOOL_TIP_HIGH_GAIN_DIFF_FACTOR =
                    "Will be added to the High Gain difference value to help prevent negative values.";
        private const string TOOL_TIP_MERGED_DIFF_FACTOR =
                    "Will be added to the Merged difference value to help prevent negative values.";
        private const string TOOL_TIP_IGNORE_DISTANT_PIXELS =
                    "True means to Ignore outlying pixels that tend to skew test results.";
        private const string TOOL_TIP_IGNORE_VALUE =
                    "The number of Standard Deviations to Ignore when Ignore Pixels is checked.";
        private const string TOOL_TIP_IMAGE_FILES =
                    "The list of image files to be Stacked.";
        private const string TOOL_TIP_INCLUDE_IMAGE_DATA =
                    "True means add the image data to the CSV file.";
        private const string TOOL_TIP_LED_ON_TIME_HIGH =
                    "The amount of time the LED will be on during the High Exposure.";
        private const string TOOL_TIP_LED_ON_TIME_HIGH_UNIT =
                    "The time unit of the amount of time the LED will be on during the High Exposure.";
        private const string TOOL_TIP_LED_ON_TIME_LOW =
                    "The amount of time the LED will be on during the Low Exposure.";
        private const string TOOL_TIP_LED_ON_TIME_LOW_UNIT =
                    "The time unit of the amount of time the LED will be on during the Low Exposure.";
        private const string TOOL_TIP_LED_ON_TIME =
                    "The amount of time the LED will be on during Exposure.";
        private const string TOOL_TIP_LED_ON_TIME_UNIT =
                    "The time unit of the amount of time the LED will be on during Exposure.";
        private const string TOOL_TIP_LED_TEST_LED_ON_FRAMES =
                    "The number of frames to capture with the LEDs enabled.";
        private const string TOOL_TIP_LED_TEST_PRE_LED_ON_FRAMES =
                    "The number of frames to capture before engaging the LEDs.";
        private const string TOOL_TIP_LED_TEST_TOTAL_FRAMES =
                    "The total number of frames to capture.";
        private const string TOOL_TIP_LEDS_TO_USE =
                    "The LED to use during Exposure.";
        private const string TOOL_TIP_LEDS_VALUE =
                    "The register value used to control the LED to use during Exposure.";
        private const string TOOL_TIP_LED_TIME_STEP_FACTOR =
                    "The amount of time to be added to the LED on time for each Exposure.";
        /// <summary>
        /// The μ in these strings is a non-ASCII character. C# strings are UTF-16, so it shows as
        /// written as long as the source file's encoding is read correctly.
        /// </summary>
        private const string TOOL_TIP_LIMIT_PTC_LED_ON_TIME =
                    "True means use the given amount of time in μs to turn on the LED for each Exposure.\n" +
                    "(ie. disables peak detection)";
        private const string TOOL_TIP_LIMIT_PTC_LED_ON_TIME_AMOUNT =
                    "The maximum amount of time in milliseconds to allow the LED to be on for each Exposure.";
        private const string TOOL_TIP_LINEAR_DISTRIBUTION =
                    "True if Linear Distribution is to be used to calculate the slope during a Linear Exposure.";
        private const string TOOL_TIP_Logarithmic =
                    "True if Logarithmic is to be used during a Linear Exposure.";
        private const string TOOL_TIP_LOW_END =
                    "True if the Low End is to be given weighted preference during a Linear Exposure.";
        private const string TOOL_TIP_LOW_EXPOSURE =
                    "The exposure value that will be used to generate the Low Gain data.";
        private const string TOOL_TIP_LOW_EXPOSURE_UNIT =
                    "The units of the low exposure time.";
        private const string TOOL_TIP_LOW_GAIN_DIFF_FACTOR =
                    "Will be added to the Low Gain difference value to help prevent negative values.";
        private const string TOOL_TIP_MAX_LED_ON_TIME =
                    "The Maximum Time in μs the LEDs will be on during a Linear Exposure.";
        private const string TOOL_TIP_MAXIMUM_SIGNAL_FIT_ADU =
            "The Maximum Signal Fit ADU used during a Linear Exposure.\n(the Maximum time of the Exposure)";
        private const string TOOL_TIP_MERGE_CENTER_LINE_ON_DC4320 =
                    "True means the last lines of the top and bottom halves will be merged.";
        private const string TOOL_TIP_MINIMUM_SIGNAL_FIT_ADU =
            "The Minimum Signal Fit ADU used during a Linear Exposure.\n(the Minimum time of the Exposure)";
        private const string TOOL_TIP_NORMAL_FILE_PATH =
            "Select the name of the two Normal Image files to be used in calculating " +
            "the Gain.";
        private const string TOOL_TIP_NUMBER_OF_TEST_FRAMES =
                    "The Number of Frames to be Captured during a Linear Exposure.";
        private const string TOOL_TIP_PARAM_CSV_FILE =
                    "The CSV file containing the parameters to be used in this routine.";
        private const string TOOL_TIP_PAUSE =
                    "The time of the pause during every cycle in which it is included.";
        private const string TOOL_TIP_PAUSE_UNIT =
                    "The units of the pause time.";
        private const string TOOL_TIP_PREFLASH_COUNT =
                    "The number of cycles to run preflash exposures.";
        private const string TOOL_TIP_PREFLASH_EXPOSURE_FREQUENCY =
                    "The number of cycles to skip after the first cycle before capturing the next preflash frame.";
        private const string TOOL_TIP_PREFLASH_EXPOSURE_TIME_SLIDER_VALUE =
                    "The slide used to set the preflash exposure time value.";
        private const string TOOL_TIP_PREFLASH_EXPOSURE_TIME =
                    "The amount of time the preflash will be exposed.";
        private const string TOOL_TIP_PREFLASH_EXPOSURE_TIME_UNITS =
                    "The units used to calculate the preflash image exposure.";
        private const string TOOL_TIP_PREFLASH_NONE =
                    "Omits the preflash exposure and only runs\n" +
                    "a dark for the preflash time during every cycle.";
        private const string TOOL_TIP_PREFLASH_NUMBER_OF_CYCLES =
                    "Only runs the preflash exposure the number of cycles entered\n" +
                    "then runs a dark for the preflash exposure for the remaining cycles.";
        private const string TOOL_TIP_PREFLASH_SKIP_CYCLES_COUNT =
                    "Runs the preflash exposure then skips (only runs dark)\n " +
                    "for the given number of cycles before running it again.";
        private const string TOOL_TIP_PRELIMINARY_PREFLASH_COUNT =
                    "The number of preflash exposures to be sent before starting the Flash sequence.";
        private const string TOOL_TIP_RANGE_INCREMENT =
                    "The amount of increment added to the previous value when setting " +
                    "the Phase Shift Register.";
        private const string TOOL_TIP_READ_REGISTERS =
                    "Read the Register Values from the camera.";
        private const string TOOL_TIP_REFERENCE_DATA_FRAMES =
                    "The Number of Reference frames to capture and average together";
        private const string TOOL_TIP_REGION_INPUT_FILE =
                    "The file defining the regions to be examined during each Exposure.";
        private const string TOOL_TIP_ROUTINE =
                    "The Test Routine to be Executed.";
        private const string TOOL_TIP_RUN_COMPLETE_MERGE_CALCULATE =
                    "Run Merge Calculate for all three temperature settings automatically.";
        private const string TOOL_TIP_RUN_NUMBER =
                    "The number to be appended to the Preamble when naming the Image files.";
        private const string TOOL_TIP_SEND_COMMAND =
                    "Sends the 'Send Data' to the serial port.";
        private const string TOOL_TIP_SEND_DATA_MASK =
                    "The format for the Masks is carriage return separated values\n" +
                    "representing the boolean bits flags of Rows to be captured.";
        private const string TOOL_TIP_SEND_REGISTER_VALUE_PAIRS =
                    "The Register value pairs are put in the Pairs Region as Hex values: Address,Value(CR).";
        private const string TOOL_TIP_SET_REGISTER_STATUS =
                    "The status of the last Register action.";
        private const string TOOL_TIP_START_COMMAND =
                    "Sets the LED On Time and tells the Camera to make an Exposure.";
        private const string TOOL_TIP_STACKED_BIAS_FILES =
                    "The List of Reference Files to be stacked and subtracted from the display image or Source File if provide.";
        private const string TOOL_TIP_STACKED_SOURCE_FILE =
                    "The File from which the Stacked Reference Files will be subtracted. (Source - Ref = new file)";
        private const string TOOL_TIP_STANDARD_DEV_RANGE_HIGH =
                    "The Maximum Standard Deviation to accept the High Gain image as valid.";
        private const string TOOL_TIP_STANDARD_DEV_RANGE_LOW =
                    "The Maximum Standard Deviation to accept the Low Gain image as valid.";
        private const string TOOL_TIP_SUBTRACT_FILE_PATH =
                    "Select the name of the Subtracted Image file to be used in the Difference.";
        private const string TOOL_TIP_SUBTRACT_REFERENCE_PIXELS =
                    "Flag to signal to subtract off the reference frame from each frame in the series.";
        /// <summary>
        /// The stated range of -55 to 55 and the default of -25 appear here only as text, not as
        /// numeric constants.
        /// </summary>
        private const string TOOL_TIP_TEST_TEMPERATURE =
                    "The Temperature to be used during the Quick PTC test. (Range: -55 to 55, default -25)";
        private const string TOOL_TIP_THREE_FRAME_PTC =
                    "True means use Three frames to calculate PTC";
        private const string TOOL_TIP_USE_DIFFERENCE_FACTORS =
                    "Flag to signal calculations are to use the difference factors below.";
        private const string TOOL_TIP_USE_HISTOGRAM_CUTOFFS =
                    "Flag to signal that the histogram upper and lower cutoffs are to be used " +
                    "to remove outlying pixels.";
        private const string TOOL_TIP_USE_PRELIMINARY_PREFLASHES =
                    "Flag to signal the use of Preflash exposures to be sent before starting the Flash sequence.";
        private const string TOOL_TIP_USE_QUICKER_GAIN =
                    "Use the Quicker Gain calculations in place of the regular Linear Exposure calculations.";
        private const string TOOL_TIP_USE_REGION_FILE =
                    "Use the Region File to make the difference calculations.\n" +
                    "False means don't make the calculations.";
        private const string TOOL_TIP_USE_TESTER_FOR_EXPOSURE =
                    "True means exposures will be with the Tester.\n" +
                    "False means only use the camera.";
        private const string TOOL_TIP_WRITE_TO_FLASK_MEMORY =
                    "Writes and makes Permanent the Device Data to the Device Address on the selected Device.\n" +
                    "Please only enter values recommended by Calbedor Corporation.";
        #endregion
        /// <summary>
        /// CONTINUOUS_PROGRESS_BAR_COUNT is a public count of 100. With a zero-based position, the
        /// last step is 99. _FilterWheelContinuous starts false.
        /// </summary>
        public const int CONTINUOUS_PROGRESS_BAR_COUNT =
                    100;
        private bool _FilterWheelContinuous;

        #region Threshold Test File Constant Strings
        /// <summary>
        /// These are nominal values for ADC registers 0x40 to 0x47, one per FTM_ADC_0x4n_REGISTER
        /// address. Registers 0x44, 0x46 and 0x47 share the value 0x81.
        /// </summary>
        private const int ADC_REGISTER_0x40_NOMINAL_VALUE = 0xFF;
        private const int ADC_REGISTER_0x41_NOMINAL_VALUE = 0xA5;
        private const int ADC_REGISTER_0x42_NOMINAL_VALUE = 0x00;
        private const int ADC_REGISTER_0x43_NOMINAL_VALUE = 0x4C;
        private const int ADC_REGISTER_0x44_NOMINAL_VALUE = 0x81;
        private const int ADC_REGISTER_0x45_NOMINAL_VALUE = 0x9B;
        private const int ADC_REGISTER_0x46_NOMINAL_VALUE = 0x81;
        private const int ADC_REGISTER_0x47_NOMINAL_VALUE = 0x81;

        /// <summary>
        /// The nominal Kadc is 1.5 and the nominal dark growth is 1000.
        /// </summary>
        private const double KADC_NOMINAL_VALUE = 1.5;
        private const int DARK_GROWTH_NOMINAL_VALUE =
                    1000;
        /// <summary>
        /// Sensor 1 is 0x1000 = 4096 pixels wide, sensor 2 spans 0x2000 = 8192, and the image
        /// height is 1024. Each LAST_PIXEL value is width or height minus one (4095, 8191 and 1023
        /// for height), the last valid zero-based index.
        /// </summary>
        private const int EDGE_INDENT = 2;
        private const int IMAGE_HEIGHT = 1024;
        private const int IMAGE_HEIGHT_LAST_PIXEL =
                    1023;
        private const int SENSOR_1_WIDTH = 0x1000;
        private const int SENSOR_1_LAST_PIXEL = 0x0FFF;
        private const int SENSOR_2_WIDTH = 0x2000;
        private const int SENSOR_2_LAST_PIXEL = 0x1FFF;
        /// <summary>
        /// The analysis windows skip EDGE_INDENT (2) pixels at each edge. Sensor 1 runs from x 2 to
        /// 4093, and sensor 2 from 4098 (4096 + 2) to 8189 (8192 - 2 - 1). Rows run from 2 to 1021.
        /// Counted inclusively, that is 4092 columns per sensor and 1020 rows.
        /// </summary>
        private const int START_SENSOR_1_X = 2;
        private const int START_SENSOR_2_X = 4098;
        private const int START_Y = 2;
        /// <summary>
        /// The STOP values are derived, so changing EDGE_INDENT or a width moves them.
        /// START_SENSOR_1_X, START_SENSOR_2_X and START_Y are literals and do not follow
        /// EDGE_INDENT.
        /// </summary>
        private const int STOP_SENSOR_1_X =
                    SENSOR_1_WIDTH - EDGE_INDENT - 1;
        private const int STOP_SENSOR_2_X =
                    SENSOR_2_WIDTH - EDGE_INDENT - 1;
        private const int STOP_Y =
                    IMAGE_HEIGHT - EDGE_INDENT - 1;

        /// <summary>
        /// In the PRNU table, row 0 is the pixel row, rows 1 to 3 are the rolling statistics and
        /// rows 4 to 6 the whole-image statistics. Each group is ordered mean, max ratio, min
        /// ratio.
        /// </summary>
        private const int PRNU_PIXEL_ROW_INDEX = 0;
        private const int PRNU_ROLLING_MEAN_ROW_INDEX = 1;
        private const int PRNU_ROLLING_MAX_RATIO_ROW_INDEX = 2;
        private const int PRNU_ROLLING_MIN_RATIO_ROW_INDEX = 3;
        private const int PRNU_WHOLE_IMAGE_MEAN_ROW_INDEX = 4;
        private const int PRNU_WHOLE_IMAGE_MAX_RATIO_ROW_INDEX = 5;
        private const int PRNU_WHOLE_IMAGE_MIN_RATIO_ROW_INDEX = 6;

        /// <summary>
        /// The correction table reuses rows 1 and 2 for mean and ratio, the same numbers as
        /// PRNU_ROLLING_MEAN_ROW_INDEX and PRNU_ROLLING_MAX_RATIO_ROW_INDEX. Use each set only with
        /// its own table.
        /// </summary>
        private const int PRNU_CORRECTION_MEAN_ROW_INDEX = 1;
        private const int PRNU_CORRECTION_RATIO_ROW_INDEX = 2;

        /// <summary>
        /// The limits are symmetric: ±4 for high rolling, ±2 for rolling and ±10 for whole image.
        /// They match the percentages in the STATS header texts. A ratio of 2.5 lies beyond the ±2
        /// limit but inside ±4.
        /// </summary>
        private const double PRNU_HIGH_ROLLING_MAX_RATIO_THRESHOLD = 4.0;
        private const double PRNU_HIGH_ROLLING_MIN_RATIO_THRESHOLD = -4.0;
        private const double PRNU_ROLLING_MAX_RATIO_THRESHOLD = 2.0;
        private const double PRNU_ROLLING_MIN_RATIO_THRESHOLD = -2.0;
        private const double PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD = 10.0;
        private const double PRNU_WHOLE_IMAGE_MIN_RATIO_THRESHOLD = -10.0;

        /// <summary>
        /// The rolling average width of 150 matches the "150" in the PRNU stats header texts.
        /// </summary>
        private const int ROLLING_AVERAGE_WIDTH = 150;
        /// <summary>
        /// The R² thresholds are 0.998 and 0.9997, one per sensor type. A fit with R² of 0.9990
        /// meets the first but not the second.
        /// </summary>
        private const double R2_THRESHOLD_PERCENT_GSENSE400 = 0.998;
        private const double R2_THRESHOLD_PERCENT_GSENSE4040 = 0.9997;
        /// <summary>
        /// There are 22 sigma slots, 2 sensors × 11 (−5σ to +5σ around the median). Sensor 0 uses
        /// slots 0 to 10 with its median at 5. Sensor 1 uses slots 11 to 21 with its median at 16,
        /// so a sensor 1 slot is its sensor 0 slot + 11.
        /// </summary>
        private const int TOTAL_SIGMA_COUNTS = 22;

        private const int SENSOR_0_SIGMA_MINUS_5 = 0;
        private const int SENSOR_0_SIGMA_MINUS_4 = 1;
        private const int SENSOR_0_SIGMA_MINUS_3 = 2;
        private const int SENSOR_0_SIGMA_MINUS_2 = 3;
        private const int SENSOR_0_SIGMA_MINUS_1 = 4;
        private const int SENSOR_0_Median = 5;
        private const int SENSOR_0_SIGMA_PLUS_1 = 6;
        private const int SENSOR_0_SIGMA_PLUS_2 = 7;
        private const int SENSOR_0_SIGMA_PLUS_3 = 8;
        private const int SENSOR_0_SIGMA_PLUS_4 = 9;
        private const int SENSOR_0_SIGMA_PLUS_5 = 10;

        private const int SENSOR_1_SIGMA_MINUS_5 = 11;
        private const int SENSOR_1_SIGMA_MINUS_4 = 12;
        private const int SENSOR_1_SIGMA_MINUS_3 = 13;
        private const int SENSOR_1_SIGMA_MINUS_2 = 14;
        private const int SENSOR_1_SIGMA_MINUS_1 = 15;
        private const int SENSOR_1_Median = 16;
        private const int SENSOR_1_SIGMA_PLUS_1 = 17;
        private const int SENSOR_1_SIGMA_PLUS_2 = 18;
        private const int SENSOR_1_SIGMA_PLUS_3 = 19;
        private const int SENSOR_1_SIGMA_PLUS_4 = 20;
        private const int SENSOR_1_SIGMA_PLUS_5 = 21;

        /// <summary>
        /// In the stats sheet, column 0 is the serial number and column 1 the date. Twenty columns
        /// follow for sensor 0 (2 to 21) and the same twenty for sensor 1 (22 to 41), so each
        /// sensor 1 column is its sensor 0 twin + 20. Sensor 0 sigma slot s lands in column 11 + s,
        /// so slot 5 (median) is column 16.
        /// </summary>
        private const int STATS_SERIAL_NUMBER_COL = 0;
        private const int STATS_DATE_COL = 1;
        private const int STATS_READ_NOISE_0_COL = 2;
        private const int STATS_PRNU_NEG_4_PERCENT_150_0_COL = 3;
        private const int STATS_PRNU_NEG_2_PERCENT_150_0_COL = 4;
        private const int STATS_PRNU_POS_2_PERCENT_150_0_COL = 5;
        private const int STATS_PRNU_POS_4_PERCENT_150_0_COL = 6;
        private const int STATS_PRNU_NEG_10_WHOLE_IMAGE_0_COL = 7;
        private const int STATS_PRNU_POS_10_WHOLE_IMAGE_0_COL = 8;
        private const int STATS_CONVERSION_GAIN_0_COL = 9;
        private const int STATS_DARK_OFFSET_0_COL = 10;
        private const int STATS_NEG_5_SIG_0_COL = 11;
        private const int STATS_NEG_4_SIG_0_COL = 12;
        private const int STATS_NEG_3_SIG_0_COL = 13;
        private const int STATS_NEG_2_SIG_0_COL = 14;
        private const int STATS_NEG_1_SIG_0_COL = 15;
        private const int STATS_MEDIAN_SIG_0_COL = 16;
        private const int STATS_POS_1_SIG_0_COL = 17;
        private const int STATS_POS_2_SIG_0_COL = 18;
        private const int STATS_POS_3_SIG_0_COL = 19;
        private const int STATS_POS_4_SIG_0_COL = 20;
        private const int STATS_POS_5_SIG_0_COL = 21;
        /// <summary>
        /// The sensor 1 sigma columns 31 to 41 hold SENSOR_1 slots 11 to 21, so column = slot + 20.
        /// For example, median slot 16 goes to column 36.
        /// </summary>
        private const int STATS_READ_NOISE_1_COL = 22;
        private const int STATS_PRNU_NEG_4_PERCENT_150_1_COL = 23;
        private const int STATS_PRNU_NEG_2_PERCENT_150_1_COL = 24;
        private const int STATS_PRNU_POS_2_PERCENT_150_1_COL = 25;
        private const int STATS_PRNU_POS_4_PERCENT_150_1_COL = 26;
        private const int STATS_PRNU_NEG_10_WHOLE_IMAGE_1_COL = 27;
        private const int STATS_PRNU_POS_10_WHOLE_IMAGE_1_COL = 28;
        private const int STATS_CONVERSION_GAIN_1_COL = 29;
        private const int STATS_DARK_OFFSET_1_COL = 30;
        private const int STATS_NEG_5_SIG_1_COL = 31;
        private const int STATS_NEG_4_SIG_1_COL = 32;
        private const int STATS_NEG_3_SIG_1_COL = 33;
        private const int STATS_NEG_2_SIG_1_COL = 34;
        private const int STATS_NEG_1_SIG_1_COL = 35;
        private const int STATS_MEDIAN_SIG_1_COL = 36;
        private const int STATS_POS_1_SIG_1_COL = 37;
        private const int STATS_POS_2_SIG_1_COL = 38;
        private const int STATS_POS_3_SIG_1_COL = 39;
        private const int STATS_POS_4_SIG_1_COL = 40;
        private const int STATS_POS_5_SIG_1_COL = 41;

        /// <summary>
        /// These headers follow the STATS_ column order, and the trailing 0 or 1 names the sensor.
        /// Adding a sensor 0 column means renumbering every sensor 1 column after it.
        /// </summary>
        private const string STATS_SERIAL_NUMBER_HEADER = "SN";
        private const string STATS_DATE_HEADER = "Date";
        private const string STATS_READ_NOISE_0_HEADER = "Read Noise 0";
        private const string STATS_PRNU_NEG_4_PERCENT_150_0_HEADER = "PRNU 150 < -4% 0";
        private const string STATS_PRNU_NEG_2_PERCENT_150_0_HEADER = "PRNU 150 < -2% 0";
        private const string STATS_PRNU_POS_2_PERCENT_150_0_HEADER = "PRNU 150 > 2% 0";
        private const string STATS_PRNU_POS_4_PERCENT_150_0_HEADER = "PRNU 150 > 4% 0";
        private const string STATS_PRNU_NEG_10_WHOLE_IMAGE_0_HEADER = "PRNU Whole < -10% 0";
        private const string STATS_PRNU_POS_10_WHOLE_IMAGE_0_HEADER = "PRNU Whole > 10% 0";
        private const string STATS_CONVERSION_GAIN_0_HEADER = "Conv Gain 0";
        private const string STATS_DARK_OFFSET_0_HEADER = "Dark Off 0";
        private const string STATS_NEG_5_SIG_0_HEADER = "< -5 sig 0";
        private const string STATS_NEG_4_SIG_0_HEADER = "< -4 sig 0";
        private const string STATS_NEG_3_SIG_0_HEADER = "< -3 sig 0";
        private const string STATS_NEG_2_SIG_0_HEADER = "< -2 sig 0";
        private const string STATS_NEG_1_SIG_0_HEADER = "< -1 sig 0";
        private const string STATS_MEDIAN_SIG_0_HEADER = "Median 0";
        private const string STATS_POS_1_SIG_0_HEADER = "> 1 sig 0";
        private const string STATS_POS_2_SIG_0_HEADER = "> 2 sig 0";
        private const string STATS_POS_3_SIG_0_HEADER = "> 3 sig 0";
        private const string STATS_POS_4_SIG_0_HEADER = "> 4 sig 0";
        private const string STATS_POS_5_SIG_0_HEADER = "> 5 sig 0";
        private const string STATS_READ_NOISE_1_HEADER = "Read Noise 1";
        private const string STATS_PRNU_NEG_4_PERCENT_150_1_HEADER = "PRNU 150 < -4% 1";
        private const string STATS_PRNU_NEG_2_PERCENT_150_1_HEADER = "PRNU 150 < -2% 1";
        private const string STATS_PRNU_POS_2_PERCENT_150_1_HEADER = "PRNU 150 > 2% 1";
        private const string STATS_PRNU_POS_4_PERCENT_150_1_HEADER = "PRNU 150 > 4% 1";
        private const string STATS_PRNU_NEG_10_WHOLE_IMAGE_1_HEADER = "PRNU Whole < -10% 1";
        private const string STATS_PRNU_POS_10_WHOLE_IMAGE_1_HEADER = "PRNU Whole > 10% 1";
        private const string STATS_CONVERSION_GAIN_1_HEADER = "Conv Gain 1";
        private const string STATS_DARK_OFFSET_1_HEADER = "Dark Off 1";
        private const string STATS_NEG_5_SIG_1_HEADER = "< -5 sig 1";
        private const string STATS_NEG_4_SIG_1_HEADER = "< -4 sig 1";
        private const string STATS_NEG_3_SIG_1_HEADER = "< -3 sig 1";
        private const string STATS_NEG_2_SIG_1_HEADER = "< -2 sig 1";
        private const string STATS_NEG_1_SIG_1_HEADER = "< -1 sig 1";
        private const string STATS_MEDIAN_SIG_1_HEADER = "Median 1";
        private const string STATS_POS_1_SIG_1_HEADER = "> 1 sig 1";
        private const string STATS_POS_2_SIG_1_HEADER = "> 2 sig 1";
        private const string STATS_POS_3_SIG_1_HEADER = "> 3 sig 1";
        private const string STATS_POS_4_SIG_1_HEADER = "> 4 sig 1";
        private const string STATS_POS_5_SIG_1_HEADER = "> 5 sig 1";

        /// <summary>
        /// Each label prefix ends with "= ", so a value appended to it reads "Sensor 0 Mean =
        /// 123.4".
        /// </summary>
        private const string SENSOR_0_MEAN_TEXT = "Sensor 0 Mean = ";
        private const string SENSOR_1_MEAN_TEXT = "Sensor 1 Mean = ";
        /// <summary>
        /// LED_ON_DIFFERENCE_IN_MICRO_SECONDS is the value 100 typed as long, so arithmetic with it
        /// is done in 64-bit.
        /// </summary>
        private const long LED_ON_DIFFERENCE_IN_MICRO_SECONDS =
                    100;
        #endregion
        // private string constants

        // Private Messages
        private const string ERROR_MESSAGE = "ERROR";
        /// <summary>
        /// These are the result texts ERROR, FAILED and PASSED. An exact comparison must match
        /// their upper case.
        /// </summary>
        private const string FAILED_MESSAGE = "FAILED";
        private const string PASSED_MESSAGE = "PASSED";

        /// <summary>
        /// Each save flag selects one file type, and all start false. The RAW, RCD and
        /// sector-saving flags are protected, so a derived class can set them directly; the others
        /// are private.
        /// </summary>
        private bool _ExposureSequenceUseSensor2;
        private bool _FinalRun;
        private bool _FinalRunDataValid;
        private bool _FTMSerialNumberCancelled;
        private bool _IsSaveExposureToBINFileChecked;
        private bool _IsSaveExposureToFITFileChecked;
        private bool _IsSaveExposureToJPEGFileChecked;
        private bool _IsSaveExposureToPNGFileChecked;
        protected bool _IsSaveExposureToRAWFileChecked;
        protected bool _IsSaveExposureToRCDFileChecked;
        private bool _IsSaveExposureToTIFFFileChecked;
        private bool _IsSaveMetaDataToFileChecked;
        protected bool _SaveSectorsAsFiles;
        private bool _UseImageFilesForExposureSequence;
        private bool _UseHighGainImageChecked;
        private bool _UseLowGainImageChecked;
        private bool _UseMergedImageChecked;
        #region missing variables
        /// <summary>
        /// The working arrays and the frame are null until assigned. The base arrays are ushort (0
        /// to 65535) while the diff arrays are double, so differences can go negative: 100 - 250 =
        /// -150 fits in a double but not in a ushort.
        /// </summary>
        private int ArrayLength;
        private ushort[] BaseHighDummyArray;
        private ushort[] BaseLowDummyArray;
        private ushort[] BaseMergedDummyArray;
        private double[] DiffHighDummyArray;
        private double[] DiffLowDummyArray;
        private double[] DiffMergedDummyArray;
        private int FrameCount;
        private DrataNo.FliFrame PrimaryFliFrame;
        #endregion
        /// <summary>
        /// FileNamesArray is jagged, so each inner array can have its own length. After the outer
        /// array is created, each of its entries is still null until an inner array is assigned.
        /// </summary>
        private string[][] FileNamesArray;
        private List<DrataNo.FliPro.FliRectangle> FileRegions;
        private List<DrataNo.FliFrame> savedFrameList;

        #region Variables

        #region Private Variables

        // Columns Header
        private int COLUMN_INDEX_INDEX = -1;
        /// <summary>
        /// These noise sheet column positions, like COLUMN_INDEX_INDEX above, stay -1 until set.
        /// </summary>
        private int COLUMN_INDEX_EXPOSE = -1;
        private int COLUMN_INDEX_MEAN_1 = -1;
        private int COLUMN_INDEX_NOISE_1 = -1;
        private int COLUMN_INDEX_MEAN_2 = -1;
        private int COLUMN_INDEX_NOISE_2 = -1;
        private int COLUMN_INDEX_DELTA_NOISE = -1;
        private int COLUMN_INDEX_SHOT_NOISE = -1;
        private int COLUMN_INDEX_SN = -1;
        private int COLUMN_INDEX_K = -1;
        private int COLUMN_INDEX_LAST_SIGMA = -1;

        // FR Variables
        private double FR_ReadNoise0;
        /// <summary>
        /// The FR_ values hold one double per sensor, 0 and 1, and all start at 0.0.
        /// </summary>
        private double FR_ReadNoise1;
        private double FR_Kadc0;
        private double FR_Kadc1;
        private double FR_DarkMean0;
        private double FR_DarkMean1;
        /// <summary>
        /// These count arrays are null until assigned. Indexing FR_SigmaArray with the SENSOR_ slot
        /// constants needs a length of at least TOTAL_SIGMA_COUNTS (22). FR_IsDataValid starts
        /// false.
        /// </summary>
        private int[] FR_SigmaArray;
        private int[] FR_OverRollingMeanThreshold;
        private int[] FR_UnderRollingMeanThreshold;
        private int[] FR_OverHighRollingMeanThreshold;
        private int[] FR_UnderHighRollingMeanThreshold;
        private int[] FR_OverWholeImageMeanThreshold;
        private int[] FR_UnderWholeImageMeanThreshold;
        private bool FR_IsDataValid;

        /// <summary>
        /// THRESHOLD_FILE_NAME is a stem without an extension.
        /// </summary>
        private const string THRESHOLD_FILE_NAME = "ThresholdFile";

        #endregion
        private bool _ApplyFlatFieldCorrection;
        private bool _SubtractReferenceFiles;
        #endregion // Variables

        // Private Constant Strings
        #region Constant Strings
        #region Private Tool Tips

        #endregion
        #endregion

        private int _LeftBandLeftEdge;
        /// <summary>
        /// Each band, left and right, has two edges and a mean, and all start at 0.
        /// </summary>
        private int _LeftBandRightEdge;
        private double _LeftMean;
        private int _RightBandLeftEdge;
        private int _RightBandRightEdge;
        private double _RightMean;

        #region Constructor

        #endregion

        #region PropertyVariablesPrivate

        #region Private Variables

        // Boolean Private Variables
        private bool ErrorAlreadyRaised;

        // Private Variables
        private bool _FlashSequenceCachedDarks;
        /// <summary>
        /// These flash sequence options are flags starting false, except _PreFlashSkipCyclesCount,
        /// an int count starting at 0.
        /// </summary>
        private bool _FlashSequenceFlushGhosting;
        private bool _FlashSequenceLiveDarks;
        private bool _IsInCyclesCountTextChanged;
        private bool _PreFlashNone;
        private bool _PreFlashSkipCycles;
        private int _PreFlashSkipCyclesCount;
        private bool _UsePreliminaryPreflashes;

        #endregion // Private Variables

        #endregion // PropertyVariablesPrivate

        #region Constructor

        #endregion // Constructor

        #region AutoPropertyVariables
        // target value used to adjust LEDOnTime
        private double _TargetMeanValue;
        /// <summary>
        /// _TargetMeanValue starts at 0.0. IsInGhostingDurationTextChanged is a public field rather
        /// than a property, so assigning it raises no change notification.
        /// </summary>
        private bool _UseLowImage;
        public bool IsInGhostingDurationTextChanged;
        #endregion // AutoPropertyVariables
        #region Variables

        #region Private Variables

        // "RowDataCapture" Worksheet Columns
        private int COLUMN_INDEX_HEX_INDEX = -1;
        /// <summary>
        /// The RowDataCapture hex and decimal index columns, and the matching rows below, start at
        /// -1. LAST_INDEX is fixed at 47.
        /// </summary>
        private int COLUMN_INDEX_DEC_INDEX = -1;

        // "ExposureSummary" Worksheet Columns
        private const int LAST_INDEX = 47;

        // Rows
        private int ROW_INDEX_HEADER_INDEX = -1;
        private int ROW_INDEX_HEX_INDEX = -1;
        private int ROW_INDEX_DEC_INDEX = -1;

        #endregion

        #region Property Variable

        private double _StdDevRangeHigh;
        /// <summary>
        /// The low limit starts at Double.MaxValue, so every finite standard deviation compares at
        /// or below it until a real limit is set. The high limit starts at 0.0.
        /// </summary>
        private double _StdDevRangeLow = Double.MaxValue;

        #endregion

        #region Constant Strings

        private const double MINIMUM_GAIN_RATIO_TARGET_PERCENT = 0.05;

        #endregion

        #endregion // Variables
        #region Variables

        #region Private Variables
        private int _GreatestIndex;
        private double _IdealLEDOnTime;
        /// <summary>
        /// These three fields are set to 0 explicitly, which is the same as a double field's
        /// default.
        /// </summary>
        private double _LastInterceptChange = 0;
        private double _LastPercentTotal = 0;
        private double _LastSlopeChange = 0;
        private int _LeastIndex;
        private bool _LockGainRatio;
        private int _MaxCount;
        private bool _R2TargetPercentOverride;
        private int[] _RatioArray;
        private bool _RunCompleteMergeCalculate;
        private bool _SaveAllLinearExposureFiles;
        private bool _SaveFinalLinearExposureAndReferenceFiles;
        private bool _Temperature1Checked;
        private bool _Temperature2Checked;
        private bool _UseImageFilesForMerge;
        /// <summary>
        /// The best-fit flags start false and the best-fit arrays start null. CalculatedGainRatio
        /// and CalculatedLineOffset begin at 0, and GainTries is explicitly 0.
        /// </summary>
        private bool BestFitGainRatioFound;
        private bool BestFitLineOffsetFound;
        private bool InternalLockGainRatio;
        private bool CalculatedLockGainRatio;
        private double[] BestFitHighMean;
        private double[] BestFitHighSig;
        private double[] BestFitLowMean;
        private double[] BestFitLowSig;
        private double[] BestFitMergeMean;
        private double[] BestFitMergeSig;
        private double CalculatedGainRatio;
        private int CalculatedLineOffset;
        private ZalneNia.HistogramPanelViewModel hpvm;
        private bool runawayCalculation;
        private int GainTries = 0;
        #endregion
        #endregion // Variables

        /// <summary>
        /// These are the default parameter file stems. As public constants, their text is embedded
        /// into referencing code at compile time.
        /// </summary>
        public const string FILE_NAME_TEST_SERIES_QUICKER_GAIN_PARAMETERS_DEFAULT =
                    "TestSeriesQuickerGainParametersDefault";

        public const string FILE_NAME_TEST_SERIES_LINEARITY_PARAMETERS_DEFAULT =
                    "TestSeriesLinearityParametersDefault";

        /// <summary>
        /// The reference constants are 25 data frames and 4 flush frames, 29 frames if both are
        /// run.
        /// </summary>
        private const int REFERENCE_DATA_FRAMES = 25;
        private const int REFERENCE_FLUSH_FRAMES = 4;

        protected bool _AddFramePixels;
        public bool ErrorAlreadyRaise;

        /// <summary>
        /// The exposure times are long, so values above int's 2,147,483,647 fit; 3,000,000,000 is
        /// valid here.
        /// </summary>
        private long _HighExposureTime;
        private long _LowExposureTime;

        // = = = = Pelmemex BioMark Constants = = = =
        private const int PTCdLED = 15000; // The initial step value
        private const int PTCPOINTS = 1000; // The # of exposures we want to try and reach 80%
        private const double TOFFSET = 0.752; // The slope values used to test lightness for each sensor
        private const double TGAIN = -0.00173; // The intercept values used to test lightness for each sensor
        /// <summary>
        /// With SQ_SIZE 16, one bin covers 16 × 16 = 256 pixels, and a 4096-pixel-wide row splits
        /// into 256 bins.
        /// </summary>
        private const int SQ_SIZE = 16; // The bin size used when looping through the pixels looking for darkness

        /// <summary>
        /// RAW_DATA_COLUMN_COUNT is 8.
        /// </summary>
        private const int RAW_DATA_COLUMN_COUNT = 8;

        /// <summary>
        /// NO_BLINKY_ERRORS is the exact text "Errors: 0". An exact compare against it separates
        /// the no-error state from any other count.
        /// </summary>
        private const string NO_BLINKY_ERRORS = "Errors: 0";
        private const string ERROR_MESSAGE_STEP_TOO_SMALL =
                    "Time step is too small. Increase Maximum Exposure or decrease # of frames.";
        private const string ERROR_MESSAGE_MORE_FRAMES_NEEDED =
                    "Need more points, increase the # of frames.";
        private const int MAXBLINK = 600000; // the maximum exposure time about 1/2 second
        private const int MINBLINK = 30; // the minimum exposure time about 30 microseconds
        private const int MAXBLINKYTRY = 5; // stop after this many or we might lock up
        /// <summary>
        /// By that rule, a 1000 µs blink gets a 2000 µs flush pause.
        /// </summary>
        private const int NOMPAUSEFLUSH = 2; // the pause between blinks to flush is 2 times the exposure time
        private const int PTC_FLUSH_COUNT = 4;

        #region Constant Strings

        /// <summary>
        /// BUTTON_TEXT_ABORT and GRAB_BUTTON_TEXT_ABORT hold the same text, "Abort".
        /// REGEX_MATCH_DOUBLE below matches digits with an optional fractional part but no sign or
        /// exponent. "-3" matches as "3", ".5" as "5", and "1e5" as two matches, "1" and "5".
        /// </summary>
        private const string BUTTON_TEXT_START = "Start";
        private const string BUTTON_TEXT_ABORT = "Abort";

        // Integers
        private const string REGEX_MATCH_DOUBLE = "[0-9]+(?:\\.[0-9]+)?";

        #endregion


        #region Private File Extensions

        /// <summary>
        /// The extensions include the leading dot, so a stem joins directly: FILE_NAME_PTC +
        /// FILE_EXTENSION_CSV is "PTC.csv".
        /// </summary>
        public const string FILE_EXTENSION_CSV = ".csv";
        private const string FILE_EXTENSION_FIT = ".fit";

        #endregion

        #region Blinky Commands

        /// <summary>
        /// Most of these serial commands are one letter, but COMMAND_GET_AUXILIARY_VALUES is "A2".
        /// Code that handles commands cannot assume a single character.
        /// </summary>
        private const string COMMAND_CLEAR_FLASH = "F";
        private const string COMMAND_GET_FREQUENCY = "C";
        private const string COMMAND_GET_VREF = "B";
        private const string COMMAND_GET_CALIBRATION = "I";
        private const string COMMAND_GET_TEMPERATURE = "T";
        private const string COMMAND_GET_VERSION = "V";
        private const string COMMAND_GET_AUXILIARY_PORTS = "P";
        private const string COMMAND_GET_AUXILIARY_VALUES = "A2";
        private const string COMMAND_FLASH_DURATION = "D";
        private const string COMMAND_FLUSH_EXPOSURE_ERRORS = "X";
        private const string COMMAND_LEDS_TO_FLASH = "L";
        private const string COMMAND_EXTERNAL_TRIGGER_OUTPUT = "Y";

        #endregion // Blinky Commands
        #endregion

        #region ConstantStrigs

        // Flash Sequence
        public const string TOOL_TIP_FLASH_SEQUENCE_USE_SENSOR_2 =
                    "For Sensor #2, check this box.";
        public const string TOOL_TIP_USE_LAST_EXPOSURE_FILES =
                    "Use Exposure files from last exposure if checked " +
                    "otherwise display or use the latest files.";

        // Find Exposure Time
        public const string TOOL_TIP_MEAN_WINDOW_SIZE =
                    "The pixel Mean will be calculated based on this horizontal and vertical number of pixels.";

        // Routine Tool Tips
        private const string ROUTINE_TIP_ANALYZE_PIXEL_VALUES =
                    "Writes a file comparing the pixel values of the displayed frame into the given CSV folder.";
        /// <summary>
        /// There is one tooltip per routine. The ROUTINE_DEF_ constants further down hold each
        /// routine's display name.
        /// </summary>
        private const string ROUTINE_TIP_ANTI_GHOSTING =
                    "Toggles the On/Off register with the given values\n" +
                    "to turn off the sensor for the given Duration.";
        private const string ROUTINE_TIP_AUXILIARY_PORTS =
                    "Performs a test of the selected Auxiliary Ports.";
        private const string ROUTINE_TIP_BINNING_TEST =
                    "Performs a sequence of exposures incrementing the Binning value in the selected direction.";
        private const string ROUTINE_TIP_BLACK_LEVEL_ADJUST =
                    "Performs Bias Exposures at each camera Mode to calculate the Black Level and\nsets these as the defaults in the Camera.";
        private const string ROUTINE_TIP_COLBALT_230x_ADC_CALIBRATION =
                    "Calibrates the Colbalt 230x ADC.";

        private const string ROUTINE_TIP_COLBALT_230x_ROI = "Takes the list of Row Masks and writes them to the Mask Register.";
        private const string ROUTINE_TIP_COMPARE_FILES =
                    "Compares the pixels of two images.";
        #region Constant Strings
        private const string ROUTINE_TIP_CONSTRUCTED_GAIN =
                    "Takes the input files and Computes the Gain.";
        private const string ROUTINE_TIP_CONVERT_FRAME =
                    "Performs the selected function on the displayed image or list of images.";
        private const string ROUTINE_TIP_CREATE_THRESHOLD_FILE =
                    "Takes the input Reference File and creates a Threshold File\n" +
                    "by subtracting each pixel value from the Threshold.";
        private const string ROUTINE_TIP_DARK_FRAME_UNIFORMITY =
                    "Perform data analysis on two exposures of selected time periods to determine Dark Frame Uniformity.\n" +
                    "Analysis is performed by subtracting the Mode of each defined square region in Exposure A from the corresponding Mode and region in Exposure B.\n" +
                    "The results will be stored in a csv file in the defined directory.";
        private const string ROUTINE_TIP_DSNU_FRAME_CALCULATION =
                    "Creates the calculated DSNU and PSNU files from a list of frames.";
        private const string ROUTINE_TIP_FACTORY_CONFIGURATION =
                    "Opens a dialog to program the E-PROMs";
        private const string ROUTINE_TIP_FILE_GENERATOR =
                    "Creates image files from the rcd files contained in the RCD Folder.";
        private const string ROUTINE_TIP_FILTER_WHEEL_SEQUENCE =
                    "Performs a sequence of exposures while rotating the filter wheel as defined below.";
        private const string ROUTINE_TIP_FIND_EXPOSURE_TIME =
                    "Performs a sequence of exposures to find an LED on time " +
                    "that will yield the given Mean.";
        private const string ROUTINE_TIP_FLASH_SEQUENCE =
                    "Performs a sequence of exposures as defined below.";
        private const string ROUTINE_TIP_FLAT_FIELD_CORRECTION =
                    "Corrects the given Target Files using the given Flat Files.";
        private const string ROUTINE_TIP_FORCE_TRAINING =
                    "Performs a Forced Training operation on the camera.";
        private const string ROUTINE_TIP_FPN_FRAME_CALCULATION_TOTALS =
                    "Uses the given files to create the DSNU addition frame and\n" +
                    "the PRNU multiply files.\n" +
                    "If all the file lists remain unchanged the calculated DSNU and PRNU file data will be reused.";
        private const string ROUTINE_TIP_FTM_DIAGNOSTICS =
                    "Reads all the registers on the FTM board.";
        private const string ROUTINE_TIP_FTM_EXPOSURE_SEQUENCE =
                    "Runs a Sequence of Exposures listed in the CSV file running\n" +
                    "the given number of Grabs at each Exposure Time.";
        private const string ROUTINE_TIP_GENERATE_FRAME =
                    "Takes the input files and Generates a new Image File.";
        private const string ROUTINE_TIP_IMX_TEST =
                    "Test routines for the IMX Sensor.";
        private const string ROUTINE_TIP_ISB_EXPOSURE_SEQUENCE =
                    "Runs a Sequence of Exposures listed in the CSV file running\n" +
                    "the given number of Grabs at each Exposure Time.";
        private const string ROUTINE_TIP_LED_CONTROL =
                    "Turns On/Off the internal camera LED.";
        private const string ROUTINE_TIP_LED_SEQUENCE =
                    "Runs the sequence described: Pre-LED-On count, then LED-On count, finally the remainer without the LED.";
        private const string ROUTINE_TIP_LINEAR_EXPOSURE =
                    "Starts the Linear Exposure test with the set parameters.";
        private const string ROUTINE_TIP_LINEARITY_TEST =
                    "Takes the given Source Files and creates a CSV file containing the Linearity results.";
        private const string ROUTINE_TIP_MERGE_CALCULATE =
                    "Performs a series of Linear Exposures to determine the Merge settings\n" +
                    "which will create a straight line in the image.\n" +
                    "These in turn can be Saved as the factory settings.";
        private const string ROUTINE_TIP_MERGE_CALCULATE_CLIENT =
                    "Performs a series of Linear Exposures to determine the Merge settings\n" +
                    "which will create a straight line in the image.\n" +
                    "These in turn can be Saved as the client default settings.";
        private const string ROUTINE_TIP_MERGE_CORRECTION =
                    "Grabs an image with the current settings and\n" +
                    "performs the selected functions on that image.";
        private const string ROUTINE_TIP_MERGE_FRAMES =
                    "Takes the given Low and High Gain files and creates a Merged Frame.";
        private const string ROUTINE_TIP_MULTIPLE_CAMERA_IMAGING =
                    "Takes images from the selected cameras according to the paramerters selected on each.";
        private const string ROUTINE_TIP_NEGATIVE_FLAT_GENERATOR =
                    "Takes the given Dark File and generates a flat file containing\n" +
                    "the multipliers needed to harmonize the gain differences between\n" +
                    "the two sensors on the ML50100.";
        private const string ROUTINE_TIP_NO_SENSOR_TEST =
                    "Activates or disables the ability to run tests with no sensor connected.";
        private const string ROUTINE_TIP_PHASE_SHIFT_TESTING =
                    "Starts the Phase Shift Test to determine the valid phase regions.\n" +
                    "Creates a spreadsheet containing the results and a new folder for the files in 'Output Path'\n" +
                    "based on the selections on the File tab.";
        private const string ROUTINE_TIP_QUARTER_IMAGE_MODIFY =
                    "Adds the given values to the respective quarters of the image.";
        private const string ROUTINE_TIP_QUICKER_GAIN =
                    "Starts the Quicker Gain test with the set parameters.";
        private const string ROUTINE_TIP_QUICK_PTC =
                    "Starts the Quick PTC test with the set parameters.";
        private const string ROUTINE_TIP_QUICKER_PTC =
                    "Starts the Quicker PTC test with the set parameters.";

        private const string ROUTINE_TIP_RATIO_CALCULATION =
                    "Divides each pixel in the designated region by the corresponding pixel in the second PRNU file.";
        private const string ROUTINE_TIP_ROW_CAPTURE =
                    "Creates a CSV file containing the pixel data for the rows selected.";
        private const string ROUTINE_TIP_SCRAMBLE_FRAME =
                    "Takes the current frame and scrambles the frame data.\n" +
                    "Pixels are assumed (band, pixel) => (0,0),(1,0),(2,0),...";
        private const string ROUTINE_TIP_SERIAL_PORT =
                    "Select Send to send the given data to the selected Serial Port and display the results.";
        private const string ROUTINE_TIP_SERIES_TEST_LINEARITY =
                    "Runs Linear Exposure for all the Gain values for each Mode.";
        private const string ROUTINE_TIP_SERIES_TEST_QUICKER_GAIN =
                    "Runs Quicker Gain for all the Gain values for each Mode.";
        private const string ROUTINE_TIP_SET_FPGA_REGISTERS =
                    "Sets the FPGA values on the given Device ID.";
        private const string ROUTINE_TIP_SET_REGISTERS =
                    "Sets or Reads the values from the Device Address on the given Device ID.";
        private const string ROUTINE_TIP_SET_REGISTERS_CLIENTS =
                    "Reads the values from the Device Address on the given Device ID.";
        private const string ROUTINE_TIP_SET_REGISTERS_BLOCK =
                    "Sets a block of registers on the given Device ID.\n" +
                    "Format is Device Address, Value both in hex.";
        private const string ROUTINE_TIP_STACK_FRAMES =
                    "Starts the Stack Frames test which makes Frame Count exposures and\n" +
                    " adds each pixel to its corresponding pixel in all the frames.";
        private const string ROUTINE_TIP_STACK_FRAMES_DIFFERENCE =
                    "Creates a frame from the differences between two files.";
        private const string ROUTINE_TIP_FRAMES_DIFFERENCE_PLUS_MEAN =
                    "Creates a frame from the differences between two files with the mean\n of File 2 added to each pixel (negative values are set to zero).";
        private const string ROUTINE_TIP_TEST_EXPOSURE =
                    "Starts the Exposure test using the selected\n LED On Time and LED Lights.";
        private const string ROUTINE_TIP_UNDO_IMAGE_CORRECTION =
                    "Extracts the raw files used to create the give corrected images.";
        #endregion
        #endregion // ConstantStrigs

        // New Routine Variables //
        private bool gb_PopulatingFromSettings;
        #region TestDataCapture Variables

        /// <summary>
        /// RoutineAborted starts false.
        /// </summary>
        private bool RoutineAborted;

        #endregion // TestDataCapture Variables
        /// <summary>
        /// The serial driver and camera manager references are null until assigned. _routineActive
        /// starts false.
        /// </summary>
        private DalnoVel.SerialPortDriverClass SerialPortDriver;
        private DrataNo.FliProCameraManager fliProCameraManager;
        private bool _routineActive;

        #region Constructor

        #endregion // Constructor

        #region PropertyVariables

        #region Private Variables

        /// <summary>
        /// MouseIsDown and bIsHexTextBoxPasteOperation both start false.
        /// </summary>
        private bool MouseIsDown;
        private bool bIsHexTextBoxPasteOperation;

        #endregion // Private Variables

        #endregion // PropertyVariables

        #region ViewModelClass Variables

        /// <summary>
        /// cpvm is public and gpvm private, and both are null until assigned.
        /// </summary>
        public ZalneNia.ControlPanelViewModel cpvm;

        private ZalneNia.GrabPanelViewModel gpvm;
        #endregion

        #region Constant Strings

        // Tooltips
        #region Constant Strings

        private const string ROUTINE_DEF_ANALYZE_PIXEL_VALUES =
                    "Analyze Pixel Values";
        /// <summary>
        /// Display names for the routines. Some differ from their constant names; for example,
        /// CONSTRUCTED_GAIN shows as "Quicker Gain from Files".
        /// </summary>
        private const string ROUTINE_DEF_ANTI_GHOSTING =
                    "Anti-Ghosting";
        private const string ROUTINE_DEF_AUXILIARY_PORTS =
                    "Auxiliary Ports";
        private const string ROUTINE_DEF_BINNING_TEST =
                    "Binning Test";
        private const string ROUTINE_DEF_BLACK_LEVEL_ADJUST =
                    "Black Level Adjust";
        private const string ROUTINE_DEF_COLBALT_230X_ADC_CALIBRATION =
                    "Colbalt 230x ADC Calibration";
        private const string ROUTINE_DEF_COLBALT_230X_ROI =
                    "Colbalt 230x ROI";
        private const string ROUTINE_DEF_COMPARE_FILES =
                    "Compare Files";
        private const string ROUTINE_DEF_CONSTRUCTED_GAIN =
                    "Quicker Gain from Files";
        private const string ROUTINE_DEF_CONVERT_FRAME =
                    "Convert Frame";
        private const string ROUTINE_DEF_CREATE_THRESHOLD_FILE =
                    "Create Threshold File";
        private const string ROUTINE_DEF_DARK_FRAME_UNIFORMITY =
                    "Dark Frame Uniformity";
        private const string ROUTINE_DEF_FPN_FRAME_CALCULATION =
                    "FPN Frame Calculation";
        private const string ROUTINE_DEF_FPN_FRAME_CALCULATION_TOTALS =
                    "FPN Frame Calc Totals";
        private const string ROUTINE_DEF_FACTORY_CONFIGURATION =
                    "Factory Configuration";
        private const string ROUTINE_DEF_FILE_GENERATOR =
                    "File Generator";
        private const string ROUTINE_DEF_FILTER_WHEEL_SEQUENCE =
                    "Filter Wheel Sequence";
        private const string ROUTINE_DEF_FIND_EXPOSURE_TIME =
                    "Find Exposure Time";
        private const string ROUTINE_DEF_FLASH_SEQUENCE =
                    "Flash Sequence";
        private const string ROUTINE_DEF_FLAT_FIELD_CORRECTION =
                    "Flat Field Correction";
        private const string ROUTINE_DEF_FORCE_TRAINING =
                    "Force Training";
        private const string ROUTINE_DEF_FTM_DIAGNOSTICS =
                    "FTM Diagnostics";
        private const string ROUTINE_DEF_FTM_EXPOSURE_SEQUENCE =
                    "FTM Exposure Sequence";
        private const string ROUTINE_DEF_GENERATE_FRAME =
                    "Gen Frame from Files";
        private const string ROUTINE_DEF_IMX_TEST =
                    "IMX Test";
        private const string ROUTINE_DEF_ISB_EXPOSURE_SEQUENCE =
                    "ISB Exposure Sequence";
        private const string ROUTINE_DEF_LED_CONTROL =
                    "LED Control";
        private const string ROUTINE_DEF_LED_SEQUENCE =
                    "LED Sequence";
        private const string ROUTINE_DEF_LINEAR_EXPOSURE_CODE =
                    "Linear Exposure";
        private const string ROUTINE_DEF_LINEARITY_TEST =
                    "Linearity Test";
        private const string ROUTINE_DEF_MERGE_CALCULATE =
                    "Merge Calculate";
        /// <summary>
        /// This has the same text, "Merge Calculate", as ROUTINE_DEF_MERGE_CALCULATE, so the
        /// display text alone does not tell the two routines apart.
        /// </summary>
        private const string ROUTINE_DEF_MERGE_CALCULATE_CLIENT =
                    "Merge Calculate";
        private const string ROUTINE_DEF_MERGE_CORRECTION =
                    "Merge Correction";
        private const string ROUTINE_DEF_MERGE_FRAMES =
                    "Merge Frames";
        private const string ROUTINE_DEF_MULTIPLE_CAMERA_IMAGING =
                    "Multiple Camera Imaging";
        private const string ROUTINE_DEF_NEGATIVE_FLAT_GENERATOR =
                    "Negative Flat Generator";
        private const string ROUTINE_DEF_NO_SENSOR_TEST =
                    "No Sensor Test";
        private const string ROUTINE_DEF_PHASE_SHIFT_TESTING =
                    "Phase Shift Testing";
        private const string ROUTINE_DEF_QUARTER_IMAGE_MODIFY =
                    "Quarter Image Modify";
        private const string ROUTINE_DEF_QUICK_PTC =
                    "Quick PTC";
        private const string ROUTINE_DEF_QUICKER_GAIN =
                    "Quicker Gain";
        private const string ROUTINE_DEF_QUICKER_PTC =
                    "Quicker PTC";
        private const string ROUTINE_DEF_RATIO_CALCULATION =
                    "Ratio Calculation";
        private const string ROUTINE_DEF_ROW_CAPTURE =
                    "Row Capture";
        private const string ROUTINE_DEF_SERIAL_PORT =
                    "Serial Port";
        private const string ROUTINE_DEF_SERIES_TEST_LINEARITY =
                    "Series Test Linearity";
        private const string ROUTINE_DEF_SERIES_TEST_QUICKER_GAIN =
                    "Series Test Quicker Gain";
        private const string ROUTINE_DEF_SET_REGISTERS =
                    "Set Registers";
        private const string ROUTINE_DEF_SET_REGISTERS_BLOCK =
                    "Set Registers Block";
        private const string ROUTINE_DEF_STACK_FRAMES =
                    "Stack Frames";
        private const string ROUTINE_DEF_STACK_FRAMES_DIFFERENCE =
                    "Frames Difference";
        private const string ROUTINE_DEF_TEST_EXPOSURE =
                    "Test Exposure";
        private const string ROUTINE_DEF_UNDO_IMAGE_CORRECTION =
                    "Undo Image Correction";
        private const string ROUTINE_DEF_UNSCRAMBLE_FRAME =
                    "Unscramble Frame";

        #region Timing and Limit Constants
        #endregion
        #endregion
        #endregion

        #region PropertyVariablesPrivate

        #region Private Variables

        // Doubles
        private double _BlinkyAmbient;
        /// <summary>
        /// The Blinky readings start at 0 and _BlinkyInitialized at false. A zero reading looks the
        /// same as one never read unless that flag is checked.
        /// </summary>
        private double _BlinkyFrequency;
        private double _BlinkyIAttn;
        private bool _BlinkyInitialized;
        private double _BlinkyIOffset;
        private int _BlinkySerialNumber;
        private double _BlinkyVersion;
        private double _BlinkyVref;

        // Boolean Private Variables
        private bool _CalculateLEDOnTime;
        /// <summary>
        /// These flags start false. _FPGADeviceIDEnum starts at the enum's zero value, whichever
        /// member that is.
        /// </summary>
        private bool _Center200x200;
        private bool _DoubleExposure;
        private bool _PelmemexBioMarkSpec;
        private bool _FlushSaturatedDetector;
        private FPGADeviceID_Enum _FPGADeviceIDEnum;
        private bool _IsInBlackLevelAdjustFrameCountTextChanged;
        private bool _IsInFrameCountTextChanged;
        private bool _IsInExposureTimeTextChanged;
        private bool _IsInLEDOnTimeTextChanged;
        private bool _IsInPauseTimeTextChanged;
        private bool _IsInPreflashExposureTimeTextChanged;

        // Lighting Panel
        private bool _LinearDistribution;
        // Triggers

        // Flags Private variables
        private bool _RegionsChanged;
        private bool _SendCancelBeforeGrab;

        private bool _ThreeFramePTC;

        private bool _UseQuickerGain;

        #endregion // Private Variables

        #region Property Variables

        /// <summary>
        /// _NoSensorAvailable starts false.
        /// </summary>
        private bool _NoSensorAvailable;

        #endregion // Property Variables

        #endregion // PropertyVariablesPrivate

        // FPGA Values

        #region "BlinkyTestRoutinesViewModel.cs" Constant Strings

        #region "TestDataCapture" Constant Strings
        #endregion // "TestDataCapture" Constant Strings

        #endregion // "BlinkyTestRoutinesViewModel.cs" Constant Strings


        // Polaris Control Register Constants
        public const int REG_AD9826E_CFG_0 = 0x8B;
        /// <summary>
        /// These are twelve consecutive addresses from 0x8B to 0x96, in four groups of three named
        /// E, F, G and H. Group k (E = 0) starts at 0x8B + 3k, so H starts at 0x8B + 9 = 0x94, and
        /// CFG_n adds n to the group start.
        /// </summary>
        public const int REG_AD9826E_CFG_1 = 0x8C;
        public const int REG_AD9826E_CFG_2 = 0x8D;
        public const int REG_AD9826F_CFG_0 = 0x8E;
        public const int REG_AD9826F_CFG_1 = 0x8F;
        public const int REG_AD9826F_CFG_2 = 0x90;
        public const int REG_AD9826G_CFG_0 = 0x91;
        public const int REG_AD9826G_CFG_1 = 0x92;
        public const int REG_AD9826G_CFG_2 = 0x93;
        public const int REG_AD9826H_CFG_0 = 0x94;
        public const int REG_AD9826H_CFG_1 = 0x95;
        public const int REG_AD9826H_CFG_2 = 0x96;

        // TriggerOutputOptionsViewModel Constant Strings
        #region "TriggerOutputOptionsViewModel" Constant Strings
        #endregion // "TriggerOutputOptionsViewModel" Constant Strings

        // "ColbaltROIViewModel.cs"
        #region "ColbaltROIViewModel.cs" Constant Strings

        #region ROI Page
        private const int ROI_FIFO_CTRL_STATUS = 0x6E;
        /// <summary>
        /// The ROI registers are consecutive: control/status at 0x6E, row mask at 0x6F and column
        /// mask at 0x70. Among the FIFO values, CLEAR is 0 and the rest are distinct single bits
        /// (1, 2, 4, 8). So WRITE_ENABLE | RESET_PULSE = 0x03, and (status &amp;
        /// FIFO_OVERFLOW_MASK) != 0 tests bit 2.
        /// </summary>
        private const int ROI_ROW_MASK = 0x6F;
        private const int ROI_COLUMN_MASK = 0x70;
        private const int FIFO_CLEAR = 0x00;
        private const int FIFO_WRITE_ENABLE = 0x01;
        private const int FIFO_RESET_PULSE = 0x02;
        private const int FIFO_OVERFLOW_MASK = 0x04;
        private const int FIFO_LATCH_VALUES_MASK = 0x08;

        /// <summary>
        /// _EqualRowsAboveAndBelowMidline starts false. I2C_MSG_DATA_BUF_SIZE, a few lines down, is
        /// 0x100 = 256 bytes, so zero-based offsets run from 0 to 255.
        /// </summary>
        private bool _EqualRowsAboveAndBelowMidline;

        #endregion // ROI Page
        #endregion // "ColbaltROIViewModel.cs" Constant Strings

        #region Constant Strings

        // int values
        private const int I2C_MSG_DATA_BUF_SIZE = 0x100;

        // Private Message
        private const string REGISTER_READ_STATUS_ERROR = "ERROR";

        // file names
        private const string MANUALLY_MERGED_FILE_NAME = "ManuallyMergedFile";

        /// <summary>
        /// The abort caption is the grab caption prefixed with "Abort - ". Both are public
        /// constants.
        /// </summary>
        public const string GRAB_TWO_AND_SUBTRACT_BUTTON_TEXT_ABORT = "Abort - Grab Two and Subtract";
        public const string GRAB_TWO_AND_SUBTRACT_BUTTON_TEXT_GRAB = "Grab Two and Subtract";
        #endregion // Constant Strings

        #region PropertyVariablesPrivate

        #region Private Variables

        // Boolean Private Variables
        private bool _SubtractBiasFilesFromDisplay;

        private bool _UseHistogramCutoffs;
        private bool _UseRegionFile;

        #endregion // Private Variables

        #endregion // PropertyVariablesPrivate

        #region PropertyVariables

        #endregion // PropertyVariables

        #region Private File names

        /// <summary>
        /// FILE_NAME_DARK_FRAME_UNIFORMITY is a stem without an extension.
        /// </summary>
        private const string FILE_NAME_DARK_FRAME_UNIFORMITY =
                    "DarkFrameUniformity";

        #endregion

        #region Constant Strings

        // CSV File Handling
        protected bool _AutoDetectOmittedColumns;
        #endregion
        #region PropertyVariablesPrivate

        #region Private Variables
        /// <summary>
        /// These dark frame uniformity options both start false.
        /// </summary>
        private bool _UseImageAOnlyForDarkFrameUniformity;
        private bool _UseImageFilesForDarkFrameUniformity;

        #endregion // Private Variables

        #endregion // PropertyVariablesPrivate
        #region Constant Strings

        /// <summary>
        /// INITIAL_PIXEL_COUNT is 0x20 = 32, and IMAGE_DIFFERENCE_FACTOR is 50.
        /// </summary>
        private const int INITIAL_PIXEL_COUNT = 0x20;

        private const int IMAGE_DIFFERENCE_FACTOR = 50;

        #endregion // Constant Strings

        #region PropertyVariablesPrivate

        #region Private Variables

        /// <summary>
        /// These row filtering and pixel options all start false.
        /// </summary>
        private bool _UseAuditFile;
        private bool _UseCalculateRowFilter;
        private bool _UseMedianPixels;
        private bool _UseNoiseReduction;
        private bool _UseRowFiltersAndApply;
        private bool _UseRowSubtraction;
        private bool _UseWeightedPixels;

        #endregion // Private Variables

        #endregion // PropertyVariablesPrivate

        #region Constant Strings

        // Private Constant file names
        private const string DSNU_FILE_NAME = "DSNUCalculatedFrame";
        /// <summary>
        /// DSNU_FILE_NAME and PRNU_FILE_NAME are stems without extensions, and they differ only in
        /// their first four letters.
        /// </summary>
        private const string PRNU_FILE_NAME = "PRNUCalculatedFrame";

        #region File Name Tool Tips
        #endregion // File Name Tool Tips
        private const string TOOL_TIP_DSNU_FRAME_OFFSET =
                    "The offset to be used as the numerator for each pixel from the PRNU files.";
        /// <summary>
        /// With n fraction bits, a value is stored as value × 2^n. With 4 bits, 1.25 becomes 20
        /// (1.25 × 16), and the finest step is 1/16 = 0.0625.
        /// </summary>
        private const string TOOL_TIP_FRACTION_BITS =
                    "The number of bits used to be preserved the fractional portion\n" +
                    "of the pixel value created by dividing the mean by the PRNU file pixels.";
        /// <summary>
        /// Per this text, the gain ratio is the high slope over the low slope. Slopes of 8 and 2
        /// give 4, so a low-gain step of 10 scaled by 4 matches a high-gain step of 40.
        /// </summary>
        private const string TOOL_TIP_GAIN_RATIO =
                    "The High Gain Slope / Low Gain Slope.\n" +
                    "The multiplier to give the low gain pixels the same slope as the high gain pixels.";
        /// <summary>
        /// Per this text, the high factor is the low factor times the gain ratio, so a low factor
        /// of 25 with a ratio of 4 gives 100.
        /// </summary>
        private const string TOOL_TIP_HIGH_DIFF_FACTOR_DSNU =
                    "The value that will be added to the High Gain Pixels.\n" +
                    "This value is calculated by multiplying the Low Gain factor times the Gain Ratio.";
        private const string TOOL_TIP_HIGH_GAIN_DSNU_FILES =
                    "The Dark files to be used to calculate the High Gain DSNU File.\n" +
                    "Leaving this field blank will create the identity file.";
        private const string TOOL_TIP_HIGH_GAIN_PRNU_FILES =
                    "The Flat files to be used to calculate the High Gain PRNU File.\n" +
                    "Leaving this field blank will create the identity file.";
        private const string TOOL_TIP_HIGH_GAIN_PRNU_DSNU_FILES =
                    "The Dark files that will be stacked and subtracted from\n" +
                    "the stacked Flat files to create the High Gain PRNU File.";
        private const string TOOL_TIP_LOW_DIFF_FACTOR_DSNU =
                    "The value that will be added to the Low Gain Pixels.";


        private const string TOOL_TIP_LOW_GAIN_DSNU_FILES =
                    "The Dark files to be used to calculate the Low Gain DSNU File.\n" +
                    "Leaving this field blank will create the identity file.";
        private const string TOOL_TIP_LOW_GAIN_PRNU_FILES =
                    "The Flat files to be used to calculate the Low Gain PRNU File.\n" +
                    "Leaving this field blank will create the identity file.";
        private const string TOOL_TIP_LOW_GAIN_PRNU_DSNU_FILES =
                    "The Dark files that will be stacked and subtracted from\n" +
                    "the stacked Flat files to create the Low Gain PRNU File.";
        private const string TOOL_TIP_SELECT_DSNU_FILES =
                    "The Select lists of files as the DSNU files for the Calculation.";
        private const string TOOL_TIP_SELECT_PRNU_FILES =
                    "The Select lists of files as the PRNU files for the Calculation.";
        /// <summary>
        /// Per this text, the data is multiplied by -1. In 16 bits, -100 is stored as 0xFF9C.
        /// </summary>
        private const string TOOL_TIP_USE_TWOS_COMPLEMENT =
                    "Format the final data by multiplying by -1 for the DSNU add in Hardware Merge.";
        #endregion // Constant Strings

        #region PropertyVariablesPrivate

        #region Private Variables

        // Integer
        private int _DSNUFrameOffset;
        // Boolean Private Variables
        protected int _HighGainDiffFactorDSNU;
        /// <summary>
        /// _DSNUFrameOffset and the protected _HighGainDiffFactorDSNU start at 0.
        /// IdentityMessageRaised starts false, and savedFliFrame is null until assigned.
        /// </summary>
        private bool IdentityMessageRaised;
        private DrataNo.FliFrame savedFliFrame;

        private bool WriteStackImageComplete;

        #endregion // Private Variables

        #endregion // PropertyVariablesPrivate

        #region AutoPropertyVariables
        /// <summary>
        /// The stacking options all start false. _UsePixelSumming is protected, so a derived class
        /// can set it.
        /// </summary>
        private bool _NormalizeFinalOutput;
        private bool _SaveAllFilesBeingStacked;
        private bool _SaveStackedFile;
        private bool _UseFloatingPointAveraging;
        private bool _UseImageFilesForStacking;
        private bool _UsePixelMultiplier;
        protected bool _UsePixelSumming;
        private bool _UseReferenceFile;
        private bool _UseShiftedAveraging;
        private bool _UseTesterforExposure;
        #endregion AutoPropertyVariables
        /// <summary>
        /// _LEDOnDuringExposure starts false.
        /// </summary>
        private bool _LEDOnDuringExposure;

        #endregion // Variables
    }
}
