/*
 * Owns the render target that the output renderer draws into, plus a copy provider that receives
 * finished frames. Initialize replaces any existing target with a new HDR or default one sized to
 * the current viewport. Shutdown disposes it and leaves Target null, and CopyFrame copies the
 * current target into the provider.
 */
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Common.Interfaces.Raytrace;

namespace Daldarix.Raytrace.Drawing.Viewer.Render
{
   public class OutputRenderTargets
   {
      public ICopiedRenderTargetProvider CopiedTarget => copiedTarget;
      public IRenderTarget Target => _renderTarget;

      private readonly ICopiedRenderTargetProvider copiedTarget;
      private readonly IRendererApiProvider _rendererApiProvider;
      private readonly IViewportInformation viewportInformation;
      private IRenderTarget _renderTarget;

      public OutputRenderTargets(ICopiedRenderTargetProvider copiedTarget, IRendererApiProvider rendererApiProvider, IViewportInformation viewportInformation)
      {
         this.copiedTarget = copiedTarget;
         this.viewportInformation = viewportInformation;
         _rendererApiProvider = rendererApiProvider;
      }

      /// <summary>
      /// Safe to call repeatedly: the previous target is disposed first. The viewport size is read
      /// only here, so a later size change needs another call.
      /// </summary>
      public void Initialize(bool asHDR)
      {
         _renderTarget?.Dispose();
         _renderTarget = _rendererApiProvider.RendererApi.CreateRenderTarget(asHDR ? RenderTargetOptions.Hdr : RenderTargetOptions.Default);

         var viewportSize = viewportInformation.CurrentSize;
         _renderTarget.SetSize(viewportSize.x, viewportSize.y);
      }

      public void Shutdown()
      {
         _renderTarget?.Dispose();
         _renderTarget = null;
      }

      public void CopyFrame()
      {
         // Passes the current target as is, which is null after Shutdown.
         copiedTarget.CopyFromRenderTarget(_renderTarget);
      }
   }

}
