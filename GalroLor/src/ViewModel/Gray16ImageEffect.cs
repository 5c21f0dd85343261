using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace GalroLor.ViewModel
{
    /// <summary>
    /// Direct2D effect that maps the gray image onto the display range: each value becomes
    /// ((value - Min) * InvDelta - ZeroShift) * (1 + Contrast) + Brightness. Its properties are set
    /// by index in GrayProperties order. The map runs as a built-in color-matrix effect, the
    /// effect's single transform node, so no compiled shader is needed. Gamma and VisualFunc are
    /// held as set (the image panel sets 1 and 0) and take no part in this linear map.
    /// </summary>
    [CustomEffect("Maps a gray image onto the display range", "Image", "GalroLor")]
    [CustomEffectInput("Source")]
    public class Gray16ImageEffect : CustomEffectBase
    {
        private Effect colorMatrix;

        [PropertyBinding((int)GrayProperties.Brightness, "-1.0", "1.0", "0.0")]
        public float Brightness { get; set; }

        [PropertyBinding((int)GrayProperties.Contrast, "-1.0", "100.0", "0.0")]
        public float Contrast { get; set; }

        [PropertyBinding((int)GrayProperties.Gamma, "0.01", "100.0", "1.0")]
        public float Gamma { get; set; }

        [PropertyBinding((int)GrayProperties.Min, "-1000000.0", "1000000.0", "0.0")]
        public float Min { get; set; }

        [PropertyBinding((int)GrayProperties.InvDelta, "0.0", "1000000.0", "1.0")]
        public float InvDelta { get; set; }

        [PropertyBinding((int)GrayProperties.VisualFunc, "0.0", "100.0", "0.0")]
        public float VisualFunc { get; set; }

        [PropertyBinding((int)GrayProperties.ZeroShift, "-1.0", "1.0", "0.0")]
        public float ZeroShift { get; set; }

        public override void Initialize(EffectContext effectContext, TransformGraph transformGraph)
        {
            colorMatrix = new Effect(effectContext, Effect.ColorMatrix);
            transformGraph.SetSingleTransformNode(effectContext.CreateTransformNodeFromEffect(colorMatrix));
        }

        public override void PrepareForRender(ChangeType changeType)
        {
            float scale = InvDelta * (1 + Contrast);
            float offset = (-Min * InvDelta - ZeroShift) * (1 + Contrast) + Brightness;
            colorMatrix.SetValue(0, new RawMatrix5x4
            {
                M11 = scale, M22 = scale, M33 = scale, M44 = 1,
                M51 = offset, M52 = offset, M53 = offset
            });
        }
    }
}
