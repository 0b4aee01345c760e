/*
 * Base for thumbnail renderers that own a renderer, a render target and a set of uniquely named
 * scene elements; derived classes supply ConstructScene and RenderThumbnail. DoRenderThumbnail
 * cancels other renders, renders into RenderTarget and removes the material from the object
 * instance. It then copies the target's pixels with red and blue swapped and wraps them in a
 * frozen 128x128 Bgra32 BitmapSource. Shutdown disposes the renderer and the target while holding
 * a lock on the instance.
 */
using System;
using System.Windows.Media.Imaging;
using Daldarix.Common.Base.Communication.Exceptions;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.General;
using Daldarix.Common.DataModel;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.Interfaces;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Raytrace.Drawing.Viewer.Drawing;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.Drawing.Viewer.Render;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;

namespace Daldarix.Raytrace.Drawing.Viewer.Thumbnail
{
    public abstract class ThumbnailRendererBase : IThumbnailRenderer
    {
        private static readonly ILog _log = LogManager.GetLogger();
        /// <summary>
        /// This is used as both the width and the height of the result, but the pixel buffer's size
        /// comes from the render target itself, so the target is expected to be 128 by 128 (65,536
        /// bytes) for the two to match.
        /// </summary>
        private const int ThumbnailResolution = 128;

        /// <summary>
        /// Optional: when set, its Destroy runs inside the post-render transaction, and a null
        /// value skips that step.
        /// </summary>
        public IMaterialMapUpdater MaterialUpdater;


        public IRendererApiProvider RendererApiProvider { get; set; }

        public ICurrentViewportContextProvider CurrentViewportContextProvider { get; set; }

        public IUniqueNamer UniqueNamer { get; set; }

        public IRenderer SceneRenderer { get; set; }

        public IRenderTarget RenderTarget { get; set; }

        public string ObjectName { get; set; }
        public string ObjectInstanceName { get; set; }
        public string CameraName { get; set; }
        public string CameraInstanceName { get; set; }
        public string SceneName { get; set; }
        public string OptionsName { get; set; }
        public string RootGroupName { get; set; }
        public string GroupName { get; set; }

        public ThumbnailRendererBase(IRendererApiProvider rendererApiProvider,
            ICurrentViewportContextProvider currentViewportContextProvider, IUniqueNamer uniqueNamer)
        {
            RendererApiProvider = rendererApiProvider;
            UniqueNamer = uniqueNamer;
            CurrentViewportContextProvider = currentViewportContextProvider;
            // Each scene element name is passed through the unique namer once here and reused for
            // the lifetime of this instance.
            ObjectName = uniqueNamer.MakeUnique("thumbnail_object");
            ObjectInstanceName = uniqueNamer.MakeUnique("thumbnail_object_instance");
            CameraName = uniqueNamer.MakeUnique("thumbnail_camera");
            CameraInstanceName = uniqueNamer.MakeUnique("thumbnail_camera_instance");
            SceneName = uniqueNamer.MakeUnique("thumbnail_scene");
            OptionsName = uniqueNamer.MakeUnique("thumbnail_options");
            RootGroupName = uniqueNamer.MakeUnique("thumbnail_rootgroup");
            GroupName = uniqueNamer.MakeUnique("thumbnail_group");
        }

        public void Shutdown()
        {
            lock (this)
            {
                ShutdownScene();
            }
        }

        public abstract BitmapSource RenderThumbnail(IBaseDataModel dataModel, bool allowMapperCreation);

        public virtual void ConstructScene()
        {
            throw new NotImplementedException("Should be providing override in derived class");
        }

        public virtual void RenderThumbnail()
        {
            throw new NotImplementedException("Should be providing override in derived class");
        }

        protected virtual void ShutdownScene()
        {
            // Each resource is set to null after disposal, so a repeated shutdown disposes nothing
            // twice.
            if (RenderTarget != null)
            {
                RenderTarget.Dispose();
                RenderTarget = null;
            }

            if (SceneRenderer != null)
            {
                SceneRenderer.Dispose();
                SceneRenderer = null;
            }
        }

        public IEnvironmentMapper FindCurrentEnvironmentMapper()
        {
            // Returns null when no viewport is visible or when its view context has no render view
            // manager.
            var viewContext = CurrentViewportContextProvider.FindVisibleViewportViewContext();
            if (viewContext == null)
            {
                return null;
            }

            var renderManager = viewContext.GetService<IRenderViewManager>();
            if (renderManager == null)
            {
                return null;
            }

            return renderManager.ViewportEnvironment;
        }

        public BitmapSource DoRenderThumbnail()
        {
            var api = RendererApiProvider.RendererApi;

            // All pending renders are cancelled through the API before this one starts.
            RendererApiProvider.RendererApi.CancelAllRenders(false);
            using (_log.Scope("Rendering material thumbnail"))
            {
                SceneRenderer.Render(RenderTarget, true, 50);
            }

            // Cancel is called after Render returns, and before the material cleanup and the pixel
            // copy.
            SceneRenderer.Cancel(true);
            // Delete the material nodes and reset the instance to avoid having strong references to materials
            {
                using (var transaction = api.CreateTransaction(SceneName))
                {
                    transaction.DeleteAttribute(ObjectInstanceName, "material");

                    MaterialUpdater?.Destroy(transaction);

                    transaction.Commit();
                }
            }

            // Copy the bits from the regular render target to renderResult buffer
            byte[] renderResult;
            {
                // Pixels are copied through a buffer created for this scene; only red and blue are
                // swapped here, with no vertical flip and alpha left as rendered.
                using (var rtBuffer = api.CreateRenderTargetBuffer(SceneName))
                {
                    rtBuffer.StoreFromRenderTarget(RenderTarget);
                    renderResult = ImageOutputHelper.ConvertIntPtrToBytesAndFlipRB(rtBuffer);
                }
            }

            // The bitmap is Bgra32 at 72 DPI, with a stride of ThumbnailResolution x 4 = 512 bytes
            // per row.
            var result = BitmapSource.Create(ThumbnailResolution, ThumbnailResolution, 72, 72,
                System.Windows.Media.PixelFormats.Bgra32, null, renderResult, ThumbnailResolution*4);
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            result.Freeze();

            return result;
        }
    }
}
