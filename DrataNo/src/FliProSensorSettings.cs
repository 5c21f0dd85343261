/*
 * Holds camera sensor settings as three enum-valued properties (binning, gain and pixel depth),
 * plus a sensor-mode enum type. Each property has a private backing field with a default and is
 * written through the inherited SetValue.
 */
namespace DrataNo
{
    //
    // class to act as sensor settings for Fidelity Pro cameras
    //
    public class FliProSensorSettings : CalteBex.Mvvm.ObservableProperties
    {
        /// <summary>
        /// The constructor does nothing, so the field initializers alone set the defaults.
        /// </summary>
        public FliProSensorSettings()
        {
        }

        #region public enum Binning_Enum
        /// <summary>
        /// The explicit values fix the underlying integers, so casting an integer outside 0–2 still
        /// compiles but matches no member.
        /// </summary>
        public enum Binning_Enum
        {
            binning_1_1 = 0,
            binning_2_2 = 1,
            binning_2_4 = 2,
        }
        #endregion
        #region private Binning_Enum _BinningEnum
        private Binning_Enum _BinningEnum = Binning_Enum.binning_1_1;
        #endregion
        #region public Binning_Enum BinningEnum
        public Binning_Enum BinningEnum
        {
            get { return _BinningEnum; }
            // Writes pass the field by ref to the inherited SetValue, so the base class performs
            // the store.
            set { SetValue(ref _BinningEnum, value); }
        }
        #endregion

        #region public enum Gain_Enum
        /// <summary>
        /// The underlying values do not follow the labelled gain: gain_1_29 is 0x04, which comes
        /// after gain_3_68 at 0x03. Sorting by value therefore does not rank gain.
        /// </summary>
        public enum Gain_Enum
        {
            gain_0_66 = 0x0,
            gain_1_85 = 0x01,
            gain_2_49 = 0x02,
            gain_3_68 = 0x03,
            gain_1_29 = 0x04,
            gain_3_70 = 0x05,
            gain_4_95 = 0x06,
            gain_7_25 = 0x07,
        };
        #endregion
        #region private Gain_Enum _GainEnum
        private Gain_Enum _GainEnum = Gain_Enum.gain_0_66;
        #endregion
        #region public Gain_Enum GainEnum
        public Gain_Enum GainEnum
        {
            get { return _GainEnum; }
            set { SetValue(ref _GainEnum, value); }
        }
        #endregion

        #region public enum Pixel_Depth
        public enum Pixel_Depth
        {
            pixelDepth_12 = 0,
            pixelDepth_10 = 1,
        }
        #endregion
        #region private Pixel_Depth _PixelDepthEnum
        /// <summary>
        /// The default, pixelDepth_12, is the member with value 0.
        /// </summary>
        private Pixel_Depth _PixelDepthEnum = Pixel_Depth.pixelDepth_12;
        #endregion
        #region public Pixel_Depth PixelDepthEnum
        public Pixel_Depth PixelDepthEnum
        {
            get { return _PixelDepthEnum; }
            set { SetValue(ref _PixelDepthEnum, value); }
        }
        #endregion

        #region public enum Sensor_Modes
        public enum Sensor_Modes
        {
            rolling_LDR = 0,
            rolling_HDR = 1,
            global_HDR = 2,
        }
        #endregion
    }
}
