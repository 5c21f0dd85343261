// Register addresses and bit values of the FTM board and of the IMX board's FPGA and 8051, by the names the
// register routines use; the numbers are the view model's own register constants and the addresses its
// other routines read by number.
namespace SolbeRio.TestViewModel
{
    /// <summary>
    /// FTM board register addresses.
    /// </summary>
    public static class FTMRegister
    {
        public const uint HDL_VERSION = TesterRoutinesViewModel.FTM_HDL_VERSION_REGISTER;
        public const uint FTM_SERIAL = TesterRoutinesViewModel.FTM_SERIAL_NUMBER_REGISTER;
        public const uint STATUS = TesterRoutinesViewModel.FTM_STATUS_REGISTER;
        public const uint R0_CONFIG = TesterRoutinesViewModel.FTM_R0_CONFIG_REGISTER;
        public const uint S0_CONFIG = TesterRoutinesViewModel.FTM_S0_CONFIG_REGISTER;
        public const uint S1_CONFIG = TesterRoutinesViewModel.FTM_S1_CONFIG_REGISTER;
        public const uint EXPOSURE = TesterRoutinesViewModel.FTM_EXPOSURE_REGISTER;
        public const uint NUM_PIXELS = TesterRoutinesViewModel.FTM_NUM_PIXELS_REGISTER;
        public const uint FRAME_COUNT = TesterRoutinesViewModel.FTM_FRAME_COUNT_REGISTER;
        public const uint S0_TEMPERATURE = TesterRoutinesViewModel.FTM_S0_TEMPERATURE_REGISTER;
        public const uint S1_TEMPERATURE = TesterRoutinesViewModel.FTM_S1_TEMPERATURE_REGISTER;
        public const uint IDLE_PATTERN = TesterRoutinesViewModel.FTM_IDLE_PATTERN_REGISTER;
        public const uint ADC1_GAIN_REGISTER = TesterRoutinesViewModel.FTM_ADC1_GAIN_REGISTER;
        public const uint ADC1_OFFSET_REGISTER = TesterRoutinesViewModel.FTM_ADC1_OFFSET_REGISTER;
        public const uint ADC2_GAIN_REGISTER = TesterRoutinesViewModel.FTM_ADC2_GAIN_REGISTER;
        public const uint ADC2_OFFSET_REGISTER = TesterRoutinesViewModel.FTM_ADC2_OFFSET_REGISTER;
        public const uint VOLTAGE_SENSOR_0 = TesterRoutinesViewModel.FTM_ADC_0x40_REGISTER;
        public const uint VOLTAGE_SENSOR_1 = TesterRoutinesViewModel.FTM_ADC_0x41_REGISTER;
        public const uint VOLTAGE_SENSOR_2 = TesterRoutinesViewModel.FTM_ADC_0x42_REGISTER;
        public const uint VOLTAGE_SENSOR_3 = TesterRoutinesViewModel.FTM_ADC_0x43_REGISTER;
        public const uint VOLTAGE_SENSOR_4 = TesterRoutinesViewModel.FTM_ADC_0x44_REGISTER;
        public const uint VOLTAGE_SENSOR_5 = TesterRoutinesViewModel.FTM_ADC_0x45_REGISTER;
        public const uint VOLTAGE_SENSOR_6 = TesterRoutinesViewModel.FTM_ADC_0x46_REGISTER;
        public const uint VOLTAGE_SENSOR_7 = TesterRoutinesViewModel.FTM_ADC_0x47_REGISTER;
        public const uint FTM_ADC_0x44_REGISTER = TesterRoutinesViewModel.FTM_ADC_0x44_REGISTER;
        public const uint FTM_ADC_0x46_REGISTER = TesterRoutinesViewModel.FTM_ADC_0x46_REGISTER;
        public const uint UNDER_TEMPERATURE = TesterRoutinesViewModel.FTM_UNDER_TEMPERATURE_REGISTER;
        public const uint OVER_TEMPERATURE = TesterRoutinesViewModel.FTM_OVER_TEMPERATURE_REGISTER;
        public const uint S0_DESC_1_REGISTER = TesterRoutinesViewModel.FTM_S0_DESC_1_REGISTER;
        public const uint S1_DESC_1_REGISTER = TesterRoutinesViewModel.FTM_S1_DESC_1_REGISTER;
    }

    /// <summary>
    /// Bit values of the FTM R0 configuration register.
    /// </summary>
    public static class R0_Config
    {
        public const ushort IDLE = TesterRoutinesViewModel.FTM_R0_CONFIG_REGISTER_IDLE;
        public const ushort ENABLE_SINGLE_FRAME = TesterRoutinesViewModel.FTM_R0_CONFIG_REGISTER_EXTTRIG_EN_MASK;
        public const ushort EXT_TRIGGER_DATA_CAPTURE = TesterRoutinesViewModel.FTM_R0_CONFIG_REGISTER_EXTTRIG_EN_MASK;
    }
}

namespace FTC100.Device.FPGA
{
    /// <summary>
    /// IMX board registers: the FPGA test pattern register and the 8051 general I/O register that holds
    /// the supply enables.
    /// </summary>
    public enum FPGARegister : uint
    {
        TEST_PATTERN = 0x11,
        GENERAL_IO_1 = 0x46,
    }
}
