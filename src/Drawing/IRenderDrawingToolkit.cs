/*
 * Declares the Direct3D wrapper resources the render view draws with: two screen-circle meshes, a
 * full-arc mesh and a watermark texture, all read-only.
 */
using Daldarix.Common.Asset.Direct3DWrapper;
using System.Reflection;
using Daldarix.ObjectPanarchy.Panarchy.Attributes;

namespace Daldarix.Raytrace.Drawing.Viewer.Drawing
{
    [Obfuscation(Exclude = true)]
    public interface IRenderDrawingToolkit
    {
        MeshWrapper ScreenCircle1 { get; }
        MeshWrapper ScreenCircle2 { get; }
        TextureWrapper WatermarkWrapper { get; }
        MeshWrapper FullArc { get; }
    }
}
