/*
 * Keeps a renderer-owned buffer and copies a render target's contents into it on request, counting
 * each copy. The buffer is created once in the constructor and released by Shutdown, after which
 * copy requests are ignored.
 */
using Daldarix.Common.Base;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;

namespace Daldarix.Raytrace.Drawing.Viewer.View
{
    public class CopiedRenderTargetProvider : ICopiedRenderTargetProvider
    {
        private readonly IRendererApiProvider _rendererApiProvider;
        private static readonly Common.Base.Diagnostics.ILog Log = Common.Base.Diagnostics.LogManager.GetLogger();
        private IRenderTargetBuffer renderTargetBuffer;
        /// <summary>
        /// Starts at -1 so that the first successful copy makes it 0, which is the index of the
        /// frame now held in the buffer.
        /// </summary>
        private int frameCount = -1;

        public CopiedRenderTargetProvider(IRendererApiProvider rendererApiProvider)
        {
            _rendererApiProvider = rendererApiProvider;

            renderTargetBuffer = rendererApiProvider.RendererApi.CreateRenderTargetBuffer(null);
        }

        public void Shutdown()
        {
            renderTargetBuffer.Dispose();
            // Setting the field to null makes any later CopyFromRenderTarget call return at its
            // null check instead of using the disposed buffer.
            renderTargetBuffer = null;
        }

        public IRenderTargetBuffer RenderTargetBuffer
        {
            get { return renderTargetBuffer; }
        }

        public int FrameCount {
            get { return this.frameCount; }
        }

        public void CopyFromRenderTarget(IRenderTarget renderTarget)
        {
           // check for null
            if ( (null == renderTargetBuffer) || (null == renderTarget) )
            {
                // Nothing is stored and the frame count is left unchanged, so a skipped copy never
                // counts as a frame.
                return;
            }

            using (Log.Scope())
            {
                this.renderTargetBuffer.StoreFromRenderTarget(renderTarget);
                // The count is raised only after the store call returns, so it counts frames
                // actually placed in the buffer.
                ++this.frameCount;
            }
        }
    }
}
