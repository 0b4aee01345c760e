/*
 * Describes the viewport's render targets: a normal-mode target and its copy, a Descaling factor,
 * canvases with per-canvas layer counts and an active canvas index, and GetTextureAsset returning
 * the RenderTargetTextureAssetUsage for one canvas and layer, matching that class's two
 * constructor indices. It extends IViewportInformation and raises property change notifications.
 */
using Daldarix.Common.Base;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.ObjectPanarchy.Panarchy.Attributes;
using Daldarix.Raytrace.Drawing.Viewer.Contexts;
using Daldarix.Raytrace.Drawing.Viewer.Drawing;
using Daldarix.Raytrace.Drawing.Viewer.View;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using System.ComponentModel;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    [Obfuscation(Exclude = true)]
    public interface IRenderTargets : IViewportInformation, INotifyPropertyChanged
    {
        IRenderTarget NormalModeTarget { get; }
        ICopiedRenderTargetProvider NormalModeCopy { get; }
        int Descaling { get; set; }	

        void InitializeTargets();
        void Shutdown();
        int LayerCount(int canvasIndex);
        int CanvasCount { get; }
        int ActiveCanvasIndex { get; }
        RenderTargetTextureAssetUsage GetTextureAsset(int canvasIndex, int layerIndex);
        bool IsInitialized { get; }
    }
}
