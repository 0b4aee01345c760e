/*
 * Builds preview BitmapSources for data-model nodes by dispatching on the node's type to a
 * viewport drawing manager, a project thumbnail builder, material and IES renderers, or a local
 * texture resampler. BuildThumbnail needs a visible viewport context, and it swaps an animation
 * node for its mapped document node before choosing a path. Decal and multi-layer material
 * previews get a small image composited into their top-right corner through System.Drawing.
 * CreateDynamicThumbnailForVideoTexture keeps a list of per-frame texture slots on a video node
 * and picks a slot from the wall-clock time since the last loop restart. It decodes a missing
 * frame with FFmpeg, passes the resulting texture node back through BuildThumbnail, and then
 * removes that temporary node from the project. Two fields persist between calls on one instance:
 * the lazily cached overlay bitmap and the playback start time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Daldarix.Common.Asset;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.Callbacks;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.DataModels.Interfaces;
using Daldarix.Common.DataModel.DataProvider;
using Daldarix.Common.DataModel.Manage;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.DataModel.Project;
using Daldarix.Common.DataModel.ViewModels;
using Daldarix.Common.Graphics.Material;
using Daldarix.Common.Image;
using Daldarix.Common.Image.RasterFormatExplorer;
using Daldarix.Common.Interfaces;
using Daldarix.Common.Interfaces.Asset;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Interfaces.System;
using Daldarix.Common.Interfaces.Thumbnail;
using Daldarix.Common.Interfaces.ViewModels;
using Daldarix.Common.Project.Base;
using Daldarix.Common.Project.Nodes;
using Daldarix.Exchange.FFmpeg;
using Daldarix.Exchange.Imaging.Types;
using Daldarix.ObjectPanarchy.Panarchy;
using Daldarix.Raytrace.RendererApi.Mapper;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Rendering.ApplicationLayer.Controllers;
using Daldarix.UDrive.Drawing;
using Daldarix.UDrive.ProjectDrawing.Interfaces;
using Point = System.Drawing.Point;
using Size = System.Windows.Size;
using Image = Daldarix.Exchange.Imaging.Types.Image;

namespace Daldarix.Raytrace.Drawing.Viewer.Thumbnail
{
   /// <summary>
   /// Type-dispatching thumbnail source for IBaseDataModel nodes; each branch returns its own size,
   /// from 64x64 for parts up to 512 wide for cameras.
   /// </summary>
   public class DataModelThumbnailBuilder : IThumbnailBuilder<IBaseDataModel>
   {
      private readonly IProjectPackageDataStoreProvider projectDataStoreProvider;
      private readonly IProjectDrawingManager projectDrawingManager;
      private readonly IProjectThumbnailBuilder projectThumbnailBuilder;
      private readonly ICurrentViewportContextProvider currentViewportContextProvider;
      private readonly ImageTranslatorBitmapSource imageTranslatorBitmapSource;
      private readonly MaterialThumbnailRenderer materialThumbnailRenderer;
      private readonly IesProfileThumbnailRenderer iesProfileThumbnailRenderer;
      private readonly IRendererApiProvider rendererApiProvider;
      private readonly IAnimationDataProvider animationDataProvider;
      /// <summary>
      /// Converts between WPF BitmapSource and System.Drawing Bitmap in both directions, so the
      /// overlay methods can draw with GDI+ and hand back a WPF image.
      /// </summary>
      private BitmapToBitmapSourceTranslator bitmapSourceConverter;
      private const int DefaultDPI = 96;
      /// <summary>
      /// In seconds; at the 25 fps used for video slots this caps a video's slot list at 250
      /// entries.
      /// </summary>
      private const int MAX_PLAYBACK_TIME = 10;
      /// <summary>
      /// Backing field for MultiLayerOverlay, loaded once per builder instance.
      /// </summary>
      private Bitmap multiLayerOverlay;
      /// <summary>
      /// Start of the current video playback loop, shared by every video this instance handles; it
      /// is reset whenever elapsed time passes a video's loop length.
      /// </summary>
      private DateTime _previousUpdateTime = DateTime.Now;

      public DataModelThumbnailBuilder(ICurrentViewportContextProvider currentViewportContextProvider,
          ImageTranslatorBitmapSource imageTranslatorBitmapSource, IProjectDrawingManager projectDrawingManager, 
          IProjectPackageDataStoreProvider projectDataStoreProvider, MaterialThumbnailRenderer materialThumbnailRenderer,
         IRendererApiProvider rendererApiProvider, IAnimationDataProvider animationDataProvider, IProjectThumbnailBuilder 
          projectThumbnailBuilder, IesProfileThumbnailRenderer iesProfileThumbnailRenderer)

      {
         this.currentViewportContextProvider = currentViewportContextProvider;
         this.animationDataProvider = animationDataProvider;
         this.rendererApiProvider = rendererApiProvider;
         this.materialThumbnailRenderer = materialThumbnailRenderer;
         this.projectDataStoreProvider = projectDataStoreProvider;
         this.projectDrawingManager = projectDrawingManager;
         this.imageTranslatorBitmapSource = imageTranslatorBitmapSource;
         this.projectThumbnailBuilder = projectThumbnailBuilder;
         this.iesProfileThumbnailRenderer = iesProfileThumbnailRenderer;
         bitmapSourceConverter = new BitmapToBitmapSourceTranslator();
      }

      /// <summary>
      /// Loads the multi-layer badge from resources on first use and reuses the same Bitmap
      /// afterwards.
      /// </summary>
      private Bitmap MultiLayerOverlay
      {
         get
         {
            if (multiLayerOverlay == null)
            {
               multiLayerOverlay = Properties.Resources.multi_layer64;
            }
            return multiLayerOverlay;
         }
      }

      /// <summary>
      /// Draws the multi-layer badge onto a copy of the thumbnail and returns the result as a new
      /// BitmapSource. The badge's left edge sits at thumbnail width minus badge width, so a
      /// 128-wide thumbnail with a 64-wide badge gets it at x = 64, y = 0.
      /// </summary>
      private BitmapSource ApplyMaterialOverlay(BitmapSource thumbnail)
      {
         using (var bitmap = bitmapSourceConverter.Translate(thumbnail, new DummyProgressState(), DefaultDPI))
         using (Graphics g = Graphics.FromImage(bitmap))
         {
            var overlay = MultiLayerOverlay;
            // SourceOver blends the badge by its alpha, so transparent parts of it leave the
            // thumbnail visible.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            var overlayInitialPosition = bitmap.Width - overlay.Width;
            g.DrawImage(overlay, new Point(overlayInitialPosition, 0));
            return bitmapSourceConverter.Translate(bitmap, new DummyProgressState(), DefaultDPI);
         }
      }

      /// <summary>
      /// Re-decodes a BitmapSource through a PNG stream so WPF scales it to the given pixel width
      /// while decoding; only the width is set, so the height follows the source aspect.
      /// </summary>
      private BitmapImage BitmapSourceToBitmapImage(BitmapSource source, int width)
      {
         var bitmapImage = new BitmapImage();
         PngBitmapEncoder encoder = new PngBitmapEncoder();
         using (MemoryStream stream = new MemoryStream())
         {
            encoder.Frames.Add(BitmapFrame.Create(source));
            encoder.Save(stream);
            bitmapImage.BeginInit();
            // A separate stream built from a byte copy is handed to the BitmapImage, so it stays
            // readable after the using block disposes the encoding stream.
            bitmapImage.StreamSource = new MemoryStream(stream.ToArray());
            bitmapImage.DecodePixelWidth = width;
            bitmapImage.EndInit();
         }
         return bitmapImage;
      }

      /// <summary>
      /// Converts a WPF BitmapImage into a GDI+ Bitmap by encoding it to PNG and decoding that data
      /// with System.Drawing.
      /// </summary>
      private Bitmap BitmapImageToBitmap(BitmapImage bitmapImage)
      {
         using (MemoryStream memoryStream = new MemoryStream())
         {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
            encoder.Save(memoryStream);
            // Copying into a second Bitmap lets it live on after the stream it was read from is
            // closed; the first one is released at once.
            using (var decoded = new Bitmap(memoryStream))
            {
               return new Bitmap(decoded);
            }
         }
      }

      /// <summary>
      /// Overlays the decal's material thumbnail, taken from the project's ThumbnailStore, in the
      /// top-right corner of the texture thumbnail. When the decal has no material or the store
      /// holds no thumbnail for it, the background comes back unchanged.
      /// </summary>
      private BitmapSource ApplyDecalOverlay(IDecalDataModel decal, BitmapSource thumbnail)
      {
         //null fail check
         if (decal.Material == null)
            return thumbnail;

         //Get a hold of the Sprite overlay's BitmapSource
         var tex = projectDataStoreProvider.ProjectDataStore.ThumbnailStore.GetValue(decal.Material);

         //if the thumbnail creation failed, it will be null, so return the background sans-decal
         if (tex == null)
            return thumbnail;

         //Smooth out the image we need to overlay
         var bitMapImage = BitmapSourceToBitmapImage(tex, 32);

         //Convert it to a System.Drawing.Bitmap so we can overlay it onto the background, make the native
         //black background transparent
         using (var overlay = BitmapImageToBitmap(bitMapImage))
         {
            overlay.MakeTransparent();

            //Translate the background bitmapsource to a bitmap 
            using (var bitmap = bitmapSourceConverter.Translate(thumbnail, 
                new DummyProgressState(), DefaultDPI))
            //Setup graphics for the translated background
            using (Graphics g = Graphics.FromImage(bitmap))
            {
               g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

               //Determine the overlay ulc position relative to the background 
               var overlayInitialPosition = bitmap.Width - overlay.Width;

               //Overlay it
               g.DrawImage(overlay, new Point(overlayInitialPosition, 0));

               //Return a bitmap source for the composite image of the overlay and background
               return bitmapSourceConverter.Translate(bitmap, new DummyProgressState(), DefaultDPI);
            }
         }
      }

      /// <summary>
      /// Returns a thumbnail for the node, or null when no viewport is visible or the node matches
      /// no branch. The type checks run in order and the first match returns, so a node
      /// implementing several of these interfaces takes the earliest branch.
      /// </summary>
      public BitmapSource BuildThumbnail(IBaseDataModel inDataModel, IProgressState progressState)
      {
         // Every path below reads services from this context, so nothing is built without a
         // visible viewport.
         var context = currentViewportContextProvider.FindVisibleViewportViewContext();
         if (context == null)
            return null;

         //If animation exists, get the associated document dataModel
         var dataModel = animationDataProvider.GetMappedDataModelAnimationToDocument(inDataModel);

         //if no association exists, use the inDataModel - this is the normal case
         if (dataModel == null)
            dataModel = inDataModel;

         // Document-side services go with the static node paths, and the animation asset accessor
         // goes with camera and material drawing.
         var projectCurrents = context.Get<IProjectCurrents>();
         var assetAccessor = context.Get<IAssetAccessor>();
         var animationAssetAccessor = context.Get<IAnimationAssetAccessor>();

         if (dataModel is ICameraDataModel)
         {
            var cameraDataModel = dataModel as ICameraDataModel;
            int newWidth = 512;
            // Width is fixed at 512 and the height follows the camera aspect; for a 16:9 aspect,
            // 512 * 9 / 16 gives 288, and the int cast drops any fraction.
            int newHeight = (int)(newWidth * cameraDataModel.AspectRatio.Y / cameraDataModel.AspectRatio.X);
            var animationCurrents = context.Get<IAnimationCurrents>();
            // The active camera reuses the project-file thumbnail path at the computed size, while
            // every other camera is drawn on its own through the drawing manager.
            if (animationCurrents.CurrentCamera.Guid == dataModel.Guid)
            {
               return projectThumbnailBuilder.BuildProjectFileThumbnail(new Size(newWidth, newHeight), progressState);
            }
            else
            {
               return projectDrawingManager.DrawCameraThumbnail(dataModel, animationAssetAccessor, new Size(newWidth, newHeight),
               animationCurrents, progressState);
            }
         }

         if (dataModel is IPartInstanceDataModel
             || dataModel is IModelInstanceDataModel
             || dataModel is IInventoryPartDataModel)
         {
            // Geometry-like nodes are drawn at a fixed 64x64 without their materials.
            return projectDrawingManager.DrawNodeThumbnailWithoutMaterials(dataModel, assetAccessor, new Size(64, 64), projectCurrents, progressState);
         }

         if (dataModel is IInventoryTextureDataModel)
         {
            return BuildThumbnailForTextureNode(dataModel as IInventoryTextureDataModel, new Size(128, 128), progressState);
         }

         if (dataModel is IDecalDataModel)
         {
            // The decal's texture is the background, and the material thumbnail is composited over
            // it afterwards.
            var background = BuildThumbnailForTextureNode((dataModel as IDecalDataModel).Texture, new Size(128, 128), progressState);
            return ApplyDecalOverlay(dataModel as IDecalDataModel, background);
         }

         if (dataModel is IBackgroundDataModel)
         {
            var bkg = (dataModel as IBackgroundDataModel).Texture;
            // The 256x128 box is only a starting point; BuildThumbnailForTextureNode then changes
            // one side to match the texture's aspect.
            return BuildThumbnailForTextureNode(bkg, new Size(256, 128), progressState);
         }

         if (dataModel is IBackgroundPlateDataModel)
         {
            var plate = (dataModel as IBackgroundPlateDataModel).Texture;
            return BuildThumbnailForTextureNode(plate, new Size(256, 144), progressState);
         }

         if (dataModel is IForegroundPlateDataModel)
         {
            var plate = (dataModel as IForegroundPlateDataModel).Texture;
            return BuildThumbnailForTextureNode(plate, new Size(256, 144), progressState);
         }

         BitmapSource bitmapSource = null;
         // A renderer that has not been initialized excludes the IES and material render paths
         // below.
         bool isRendererAvailable = this.rendererApiProvider.IsInitialized;
         if(isRendererAvailable)
         {
            // Rep Preview will give renderer a "Light" context, which will cause renderer to fail and
            // the rep preview image never updates.
            var viewportViewModel = context.Get<IViewportViewModel>();
            // The wireframe check also turns off the renderer path for the material branch, not
            // just for IES lights.
            if(viewportViewModel != null && viewportViewModel.DisplayMethod == DisplayMethodEnum.Wireframe)
            {
               isRendererAvailable = false;
            }
         }
         var lightDataModel = dataModel as LightDataModel;
         // IES lights have no fallback, so the result is null unless the renderer is usable. Other
         // light types fall through to the final null.
         if (lightDataModel != null && lightDataModel.LightType == LightTypes.IES)
         {
            if (isRendererAvailable)
            {
               bitmapSource = iesProfileThumbnailRenderer.RenderThumbnail(lightDataModel, true);
            }

            return bitmapSource;
         }

         if (dataModel is IInventoryMaterialDataModel)
         {
            // Multi-layer and color materials always skip the renderer and use the viewport
            // drawing below, whatever the renderer state.
            isRendererAvailable = isRendererAvailable && !((dataModel as IInventoryMaterialDataModel).Material is MultiLayerRuntimeMaterial) && !((dataModel as IInventoryMaterialDataModel).Material is ColorMaterial);
            if(isRendererAvailable)
            {
               bitmapSource = materialThumbnailRenderer.RenderThumbnail(dataModel as IInventoryMaterialDataModel, true);
            }

            // Covers both a skipped renderer and a render that returned null.
            if (bitmapSource == null)
            {
               var animationCurrents = context.Get<IAnimationCurrents>();
               // The drawing uses the animation-side node together with the animation accessor and
               // currents, which is the reverse of the mapping done at the top of the method.
               var mappedDataModel = animationDataProvider.GetMappedDataModelDocumentToAnimation<IBaseDataModel>(dataModel);

               //We can reach the thumbnail builder without first hovering over the asset widget.
               var materialDataModel = (InventoryMaterialDataModel)mappedDataModel;
               // A generic MDL material with no distilled textures is distilled synchronously
               // first, so the caller blocks until the drawing manager has textures to use.
               if (materialDataModel?.Material is GenericMdlMaterial && materialDataModel.DistTextures.Count == 0)
               {
                  DistillationManager.DistillSync(materialDataModel);
               }

               bitmapSource = projectDrawingManager.DrawNodeThumbnail(mappedDataModel, animationAssetAccessor, new Size(128, 128), animationCurrents, progressState);
            }

            // The multi-layer badge is added after either path, including the render path when it
            // is available.
            if ((dataModel as IInventoryMaterialDataModel).Material is MultiLayerRuntimeMaterial)
               bitmapSource = ApplyMaterialOverlay(bitmapSource);

            return bitmapSource;
         }
         // Types not handled above, including non-IES lights, get no thumbnail.
         return null;
      }

      /// <summary>
      /// Sets the view model's thumbnail to one frame of the video, chosen by time since the shared
      /// playback start. Repeated calls therefore step through the clip. Frames that are not stored
      /// yet are decoded and cached in the node's slot list.
      /// </summary>
      public void CreateDynamicThumbnailForVideoTexture(IContext documentContext, IBaseDataModelViewModel 
         videoViewModel)
      {
         var projectSupport = documentContext.Get<IProjectDocumentHelpers>();
         var undoRedo = documentContext.Get<IUndoRedoDataProvider>();
         IVideoTextureDataModel video;
         var assetWrapperDataStore = documentContext.Get<VideoTextureRefManager>();
         var inmemoryVideo = ((IVideoTextureDataModel)videoViewModel.BaseDataModel);

         // A video with zero width or height gets no thumbnail, and its existing thumbnail is left
         // as it is.
         if (inmemoryVideo.Height == 0 || inmemoryVideo.Width == 0)
         {
            return;//Don't bother creating thumbnail for bad videos
         }
         double previousOffset;
         int textureFrameCount;
         const float defaultFPS = 25f;
         // Without an animation-to-document mapping the in-memory video is its own document node,
         // as in BuildThumbnail, and its frame list is filled and updated once.
         video = animationDataProvider.GetMappedDataModelAnimationToDocument(inmemoryVideo) ?? inmemoryVideo;
         //Temp fix for duplicate video nodes in png animation

         if (!video.IsImageSequence
             && !video.FramesTextureInfoDictionary.Any())
         {
            //Thumbnail currently works at 25fps
            var textureInfo = new InventoryTextureNode
            {
                     TextureConstructionInfo =
                     {
                        ImageHandle = new Common.Asset.Asset.UriImageHandle()
                     }
            };
            //Use min of total length or 10, since thumbnail playback is currently capped at 10 secs
            var durationToUse = System.Math.Min(MAX_PLAYBACK_TIME, video.Duration);
            var frameSlotCount = (int)System.Math.Ceiling(defaultFPS * durationToUse);
            // Fills one placeholder entry per frame slot, all sharing the same
            // InventoryTextureNode instance. A 4.7 s video gives 25 * 4.7 rounded up, so 118
            // slots, and a video shorter than a second still gets at least one; the slots are
            // replaced one by one as frames get decoded.
            video.FramesTextureInfoDictionary.AddRange(Enumerable.Repeat(textureInfo, frameSlotCount));

            //Duplicating into inmemory for video to shitcan the use of converter to document nodes
            if (video != inmemoryVideo)
               inmemoryVideo.FramesTextureInfoDictionary.AddRange(Enumerable.Repeat(textureInfo, frameSlotCount));
         }
         // Seconds since the loop began; once that reaches the loop length (slot count / 25),
         // playback wraps to 0. With 118 slots the loop lasts 4.72 s.
         var thisUpdateTime = DateTime.Now;
         previousOffset = thisUpdateTime.Subtract(_previousUpdateTime).TotalSeconds;
         if (previousOffset >= (float)inmemoryVideo.FramesTextureInfoDictionary.Count / defaultFPS)
         {
            previousOffset = 0;
            _previousUpdateTime = DateTime.Now;
         }
         // Flooring the offset times 25 gives the slot index; 3.0 s into the loop picks slot 75.
         // Because the offset stays below count / 25, the index stays below the slot count.
         textureFrameCount = (int)((previousOffset) * defaultFPS);
         // The slot at that index may still be the shared placeholder, in which case no document
         // texture is produced and the frame is decoded below.
         var document = projectSupport.BuildVideoFrameTexture(inmemoryVideo.FramesTextureInfoDictionary
             [textureFrameCount]);
         // Image sequences are never decoded here; they rely on their stored slots only.
         if (document == null && !inmemoryVideo.IsImageSequence)
         {
            try
            {
               FFmpegMethods ffMethods = new FFmpegMethods();
               // Four bytes per pixel for the R8G8B8A8 buffer built below, so a 1920x1080 frame
               // needs 8,294,400 bytes.
               byte[] pixelData = 
                  new byte[inmemoryVideo.Width * 
                             inmemoryVideo.Height * 4];
               string exception;
               ffMethods.GetFrameAtTime(inmemoryVideo.VideoLocation, previousOffset, 
                  ref pixelData, out exception);
               // A non-empty error text from the decoder is rethrown so the catch below abandons
               // this update.
               if (!string.IsNullOrEmpty(exception))
               {
                  throw new Exception(exception);
               }
               ImageBuffer imageBuffer = new ImageBuffer()
               {
                  Format = ImageBufferFormat.R8G8B8A8,
                  Width = inmemoryVideo.Width,
                  Height = inmemoryVideo.Height,
                  PixelData = pixelData
               };
               Image image = new Image
               { PrimaryImageBuffer = imageBuffer };
               // The temporary texture is named after the video and the time offset of the frame.
               document =
                  projectSupport.BuildTexturefromPixelDataModel(
                     image, string.Format("{0}_{1}",
                     inmemoryVideo.Name, 
                        previousOffset), true);
               // Copies the decoded texture's settings into a standalone node so the slot keeps
               // frame data after the temporary texture is removed from the project.
               var textureInfo = new InventoryTextureNode
               {
                  Active = document.Active,
                  Name = document.Name,
                  Guid = document.Guid,
                  BumpMapTexture = document.BumpMapTexture,
                  TextureConstructionInfo = new Common.Asset.Asset.TextureConstructionInfo
                  {
                     ImageHandle =
                                    document.AssetHandle as Common.
                                    Asset.Asset.ImageHandle,
                                 TextureSettings = document.TextureSettings,
                                 TextureOperations = document.
                                 TextureOperations
                  }
               };
               // The slot is replaced at the same index in both lists, which keeps the document
               // and in-memory lists aligned frame for frame.
               inmemoryVideo.FramesTextureInfoDictionary.RemoveAt(textureFrameCount);
               if (video != inmemoryVideo)
                  video.FramesTextureInfoDictionary.RemoveAt(textureFrameCount);
               inmemoryVideo.FramesTextureInfoDictionary.Insert(textureFrameCount, textureInfo);
               if (video != inmemoryVideo)
                  video.FramesTextureInfoDictionary.Insert(textureFrameCount, textureInfo);
            }
            catch(Exception)
            {
               return;
            }
         }

          using (var state = new DummyProgressState())
          {
              // The frame texture goes through the ordinary texture branch of BuildThumbnail.
              videoViewModel.Thumbnail = BuildThumbnail(document, state);
          }

         //Remove extra created node

         if (undoRedo.Project.Inventory.Textures.Contains(document))
         {
            assetWrapperDataStore.RemoveReference(undoRedo.Project.Inventory, 
               "Textures", document);
         }

         ProjectCleaner.RemoveUnreferencedItemsFromAssetWrapperDataStore(undoRedo.
            ProjectDataStore, undoRedo.Project);
      }

      /// <summary>
      /// Returns null for a node that is missing or not in the asset wrapper store, and throws
      /// MinorApplicationException when the wrapper has no loaded image. Otherwise it fixes one
      /// side of the box and derives the other from the texture aspect.
      /// </summary>
      private BitmapImage BuildThumbnailForTextureNode(IInventoryTextureDataModel dataModel, Size sz, IProgressState progressState)
      {
         if (dataModel == null || !projectDataStoreProvider.ProjectDataStore.AssetWrapperStore.ContainsKey(dataModel))
         {
            return null;
         }

         var textureWrapper = projectDataStoreProvider.ProjectDataStore.AssetWrapperStore.GetValue(dataModel) as ITextureWrapper;

         if (textureWrapper == null || textureWrapper.AssetImage == null)
         {
            throw new MinorApplicationException("Tried to build texture thumbnail, but the asset failed to load.");
         }

         var image = textureWrapper.AssetImage;

         if (dataModel.TextureOperations.EnableRGBEExpansion)
         {
            // Conform to the underlying image instead of the interpreted image.
            image.PrimaryImageBuffer.Format = ImageBufferFormat.R16G16B16A16_HALF;
         }

         // Always conform to the original image aspect.
         var imageAspect = textureWrapper.AspectRatio;

         // Wide images keep the box width and tall ones keep the box height. A 256x128 box with
         // aspect 2.5 becomes 256x102.4, while aspect 1.2 gives 256x213.3, which is taller than
         // the box.
         if (imageAspect >= 1)
         {
            // For wide dimensions
            sz.Height = sz.Width / imageAspect;
         }
         else if (imageAspect < 1)
         {
            // For tall dimensions
            sz.Width = sz.Height * imageAspect;
         }

         // The fractional size is truncated to whole pixels in BuildThumbnailForImage, so 102.4
         // becomes 102.
         return BuildThumbnailForImage(image, sz, progressState);
      }

      /// <summary>
      /// Resamples the image to the requested size, converts it to a BitmapSource, and re-wraps it
      /// as a frozen BitmapImage backed by PNG data. The two progress tasks mark the halfway point
      /// and completion.
      /// </summary>
      private BitmapImage BuildThumbnailForImage(Image image, Size size, IProgressState progressState)
      {
         // Resize the original image data to the thumbnail dimensions using the basic ResizeBySampling() method.

         ImageBuffer resizedImage;

         using (var progressTask = progressState.CreateTask(0.5f))
         {
             resizedImage = ImageBufferResizer.ResizeBySampling(image.PrimaryImageBuffer, (int)size.Width, (int)size.Height, progressState);
         }

         // Use the same code used to make bitmaps that are displayed in the UI to make a UI-ready preview.

         using (var progressTask = progressState.CreateTask(1.0f))
         {
             // Convert our resized image into a BitmapSource:
             var thumbnail = imageTranslatorBitmapSource.Translate(new Image { PrimaryImageBuffer = resizedImage }, progressState, DefaultDPI);
             // The stream is not disposed because the BitmapImage reads its data from it; 64 KiB
             // is only the starting capacity.
             var memoryStream = new MemoryStream(65536);

             var encoder = new PngBitmapEncoder
             {
                 Frames = { BitmapFrame.Create(thumbnail) }
             };

             encoder.Save(memoryStream);

             BitmapImage bitmapImage = new BitmapImage();
             bitmapImage.BeginInit();
             bitmapImage.StreamSource = memoryStream;
             bitmapImage.EndInit();

             // Make it thread safe so we can use the Dispatcher.

             bitmapImage.Freeze();
             return bitmapImage;
         }
      }
   }
}
