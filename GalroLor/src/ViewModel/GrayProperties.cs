/*
 * Lists seven properties as an enum, valued zero (Brightness) through six (ZeroShift) by
 * declaration order.
 */
namespace GalroLor.ViewModel
{
    public enum GrayProperties
    {
        Brightness,
        Contrast,
        Gamma,
        Min,
        InvDelta,
        VisualFunc,
        ZeroShift
    }
}
