/*
 * Pairs a RenderLayers value with a list of images; the getter returns a List type, which lets
 * callers add or remove entries.
 */
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Exchange.Imaging.Types;
using System.Collections.Generic;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    [Obfuscation(Exclude = true)]
    public interface IComposedPixelData
    {
        RenderLayers RenderLayer { get; }
        List<Image> Layers { get; }
    }
}
