using System.Drawing;
using System.IO;

namespace DrataNo.Properties
{
    /// <summary>
    /// The library's resources: the window icon GalroLor, a blank placeholder icon embedded in the
    /// assembly.
    /// </summary>
    internal static class Resources
    {
        internal static Icon GalroLor
        {
            get
            {
                using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("DrataNo.Properties.GalroLor.ico"))
                {
                    return new Icon(stream);
                }
            }
        }
    }
}
