/*
 * Holds a copy of a render target: CopyFromRenderTarget fills RenderTargetBuffer, and
 * RenderTargetTextureAssetUsage compares FrameCount with its last upload to decide when to
 * refresh.
 */
using Daldarix.Common.Interfaces.Raytrace;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    [Obfuscation(Exclude = true)]
    public interface ICopiedRenderTargetProvider
    {
        IRenderTargetBuffer RenderTargetBuffer { get; }
        int FrameCount { get; }
        void Shutdown();
        void CopyFromRenderTarget(IRenderTarget renderTarget);
    }
}
