// Stand-in for the host application's start-up: one instance of every host service the module's
// constructors ask for, registered in a new context beside the module's context interfaces.
using System;
using System.IO;
using Daldarix.Common.DataModel.Asset;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.DataProvider;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.DataModel.Manage;
using Daldarix.Common.DataModel.Project;
using Daldarix.Common.DataModel.Selections;
using Daldarix.Common.Image;
using Daldarix.Common.Image.RasterFormatExplorer;
using Daldarix.Common.Interfaces;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Image;
using Daldarix.Common.Interfaces.IO;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Interfaces.System;
using Daldarix.Common.Interfaces.Threading;
using Daldarix.Common.Interfaces.Thumbnail;
using Daldarix.Common.Interfaces.UI;
using Daldarix.Common.Interfaces.ViewModels;
using Daldarix.ObjectPanarchy.Panarchy;
using Daldarix.ObjectPanarchy.Panarchy.Attributes;
using Daldarix.Raytrace.RendererApi.Mapper;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Mappers;
using Daldarix.Raytrace.RendererInterface;
using Daldarix.UDrive.Drawing.Base;
using Daldarix.UDrive.Drawing.Interfaces;
using Daldarix.UDrive.Drawing.Manage;
using Daldarix.UDrive.Drawing.Pass;
using Daldarix.UDrive.ProjectDrawing;
using Daldarix.UDrive.ProjectDrawing.Interfaces;

namespace Daldarix.StandIn
{
    public class StandInHost : IDisposable
    {
        // Every service is created when first asked for, so those whose members have WPF types
        // (the thumbnail builder, the bitmap translator) load only where WPF is present.
        public StandInHost(string workFolder, IProjectDataModel project, string[] commandLine, params Type[] contextInterfaces)
        {
            Directory.CreateDirectory(workFolder);
            Context = new PanarchyContext(contextInterfaces);
            Context.RegisterInstance<IUserSettings>(new UserSettings(Path.Combine(workFolder, "user.settings")));
            Context.RegisterInstance<ICommandLine>(new CommandLine(commandLine));
            Context.RegisterInstance<IDataProvider>(new DataProvider(project));
            Context.RegisterInstance<IAnimationAssetAccessor>(new AnimationAssetAccessor(workFolder));
            Context.RegisterFactory<IAssetAccessor>(c => c.Get<IAnimationAssetAccessor>());

            Context.RegisterType<IAnimationCurrents, AnimationCurrents>();
            Context.RegisterFactory<IProjectCurrents>(c => c.Get<IAnimationCurrents>());
            Context.RegisterType<IAnimationSelections, AnimationSelections>();
            Context.RegisterType<IChanges, Changes>();
            Context.RegisterType<IAnimationChanges, AnimationChanges>();
            Context.RegisterType<IProjectDocument, ProjectDocument>();
            Context.RegisterType<IUniqueNamer, UniqueNamer>();
            Context.RegisterType<IProjectDocumentHelpers, ProjectDocumentHelpers>();
            Context.RegisterType<IUndoRedoDataProvider, UndoRedoDataProvider>();
            Context.RegisterType<IViewportViewModel, ViewportViewModel>();
            Context.RegisterType<IAnimationDataProvider, AnimationDataProvider>();
            Context.RegisterType<IProjectPackageDataStoreProvider, ProjectPackageDataStoreProvider>();
            Context.RegisterType<IModelHelpers, ModelHelpers>();
            Context.RegisterType<IProjectAssetAcquisitionManager, ProjectAssetAcquisitionManager>();
            Context.RegisterType<IWatermarkImage, WatermarkImage>();
            Context.RegisterType<ImageTranslatorBitmapSource, ImageTranslatorBitmapSource>();
            Context.RegisterType<IComposerProductSettings, ComposerProductSettings>();
            Context.RegisterType<IRenderingProductSettings, RenderingProductSettings>();
            Context.RegisterType<IIdleManager, IdleManager>();
            Context.RegisterType<ISelectingMode, SelectingMode>();
            // The host's one view context is the visible viewport's.
            Context.RegisterInstance<ICurrentViewportContextProvider>(new CurrentViewportContextProvider { VisibleViewportViewContext = Context });
            Context.RegisterType<IImageManager, ImageManager>();
            Context.RegisterType<IProgressManager, ProgressManager>();
            Context.RegisterType<ICudaInfo, CudaInfo>();
            Context.RegisterType<ISystemInfo, SystemInfo>();
            Context.RegisterType<ISlowFrameManager, SlowFrameManager>();
            Context.RegisterType<IProjectThumbnailBuilder, ProjectThumbnailBuilder>();
            Context.RegisterType<IInterfaceEditingState, InterfaceEditingState>();

            Context.RegisterType<IRendererApiManager, RendererApiManager>();
            Context.RegisterFactory<IRendererApiProvider>(c => c.Get<IRendererApiManager>());
            Context.RegisterType<IRendererDocumentManager, RendererDocumentManager>();
            Context.RegisterType<IDelayedBatchOperator, DelayedBatchOperator>();
            Context.RegisterType<ISceneContents, SceneContents>();
            Context.RegisterType<IStatistics, RenderStatistics>();
            Context.RegisterType<IDocumentTransactor, DocumentTransactor>();
            // Each viewport and thumbnail scene maps through mappers of its own.
            Context.RegisterType<ICameraMapper, CameraMapper>(CreationRules.NewInstance);
            Context.RegisterType<IEnvironmentMapper, EnvironmentMapper>(CreationRules.NewInstance);
            Context.RegisterType<ICuttingPlanesMapper, CuttingPlanesMapper>(CreationRules.NewInstance);
            Context.RegisterType<IMaterialMapUpdater, MaterialMapUpdater>(CreationRules.NewInstance);

            Context.RegisterType<IGlobalDrawingSettings, GlobalDrawingSettings>();
            Context.RegisterType<DeviceManager, DeviceManager>();
            Context.RegisterType<IDrawingManager, DrawingManager>();
            Context.RegisterType<IFrameQueueing, FrameQueueing>();
            Context.RegisterType<IToolKit, ToolKit>();
            Context.RegisterType<PostProcessingPassGenerator, PostProcessingPassGenerator>();
            Context.RegisterType<IProjectDocumentContextProvider, ProjectDocumentContextProvider>();
            Context.RegisterType<IProjectDrawingManager, ProjectDrawingManager>();
        }

        public PanarchyContext Context { get; private set; }

        public void Dispose()
        {
            Context.Dispose();
        }
    }
}
