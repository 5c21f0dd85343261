
/*
 * Defines a camera whose type is set to generated and which is identified by a pattern name,
 * reused as its serial number. Its initialization override fills the frame count and frame type
 * option lists with fixed display-name and value pairs.
 */
namespace DrataNo
{
    public class FliProCameraGenerated : FliProCamera
    {
        /// <summary>
        /// Passes an empty string to the other constructor, so the pattern name and serial number
        /// both start empty.
        /// </summary>
        public FliProCameraGenerated() : this("") { }

        public FliProCameraGenerated(string patternName = "")
        {
            Type = FliPro.CameraType.GENERATED;
            PatternName = patternName;
            // The serial number copies the pattern name, so two cameras built with the same
            // pattern name report the same serial number.
            SerialNumber = patternName;
        }

        /// <summary>
        /// Each call assigns new collections rather than clearing the old ones, so calling it again
        /// never duplicates entries.
        /// </summary>
        protected override void Initialize()
        {
            //init framecounts
            FliFrameCountList = new System.Collections.ObjectModel.ObservableCollection<FliPro.FliFrameCountNameValueClass>();
            // The order of these Add calls is the order the entries appear in the collection.
            FliFrameCountList.Add(new FliPro.FliFrameCountNameValueClass("Single", FliPro.FliFrameCount.SINGLE));
            FliFrameCountList.Add(new FliPro.FliFrameCountNameValueClass("Multiple", FliPro.FliFrameCount.MULTIPLE));
            FliFrameCountList.Add(new FliPro.FliFrameCountNameValueClass("Continuous", FliPro.FliFrameCount.CONTINUOUS));

            //init frame types
            FliFrameTypeList = new System.Collections.ObjectModel.ObservableCollection<FliPro.FliFrameTypeNameValueClass>();
            // This list holds six entries, in the order added here.
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("Normal", FliPro.FliFrameType.NORMAL));
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("Flat", FliPro.FliFrameType.FLAT));
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("Dark", FliPro.FliFrameType.DARK));
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("Flood", FliPro.FliFrameType.FLOOD));
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("RBI_Flush", FliPro.FliFrameType.RBI_FLUSH));
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("Bias", FliPro.FliFrameType.BIAS));
        }

        #region "public properties"
        /// <summary>
        /// Defines the name of the shown pattern
        /// </summary>
        public string PatternName { get; set; } = "";

        #endregion
    }
}
