namespace DrataNo
{
    /// <summary>
    /// I2C device ids of the parts behind a Gen2 camera, for ReadRegister/WriteRegister and the
    /// raw register commands.
    /// </summary>
    public enum DeviceID_Enum
    {
        I2C_DEVICE_ID_8051 = 0x62,
        I2C_DEVICE_ID_FPGA = 0x31,
        I2C_DEVICE_ID_FX3EEPROM = 0x50,
        I2C_DEVICE_ID_FPGAEEPROM = 0x32,
        I2C_DEVICE_ID_QSFPHOSTIF = 0x33,
        I2C_DEVICE_ID_DAC_1 = 0x4C,
        I2C_DEVICE_ID_DAC_2 = 0x4D,
        I2C_DEVICE_ID_PL_420 = 0x7,
        I2C_DEVICE_ID_420_HMAX = 0x2,
    };
}
