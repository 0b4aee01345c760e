using System.Collections.Generic;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    /// <summary>
    /// The composed canvases of an output render, adding nothing to a list.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public interface IComposedPixelDataList : IList<IComposedPixelData>
    {
    }
}
