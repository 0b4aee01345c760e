using System.Drawing;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Properties
{
    /// <summary>
    /// Hands out the images embedded in this assembly.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap multi_layer64
        {
            get { return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Daldarix.Raytrace.Drawing.Viewer.Resources.multi_layer64.png")); }
        }
    }
}
