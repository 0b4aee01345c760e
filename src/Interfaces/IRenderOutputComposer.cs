/*
 * Compose takes a render target and two Int2 pixel corners, blPixel and trPixel, and ModifyPixels
 * applies an ImageTransformerPerColor operator between two such corners; results are exposed
 * through PixelDataList.
 */
using Daldarix.Common.Base.Types;
using Daldarix.Common.Image;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Raytrace.Drawing.Viewer.View;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    [Obfuscation(Exclude = true)]
    public interface IRenderOutputComposer
    {
        IComposedPixelDataList PixelDataList { get; }
        void Compose(IRenderTarget renderTarget, Int2 blPixel, Int2 trPixel);
        void ModifyPixels(Int2 blpixel, Int2 trpixel, ImageTransformerPerColor.PixelOperatorDelegate operation);
    }
}
