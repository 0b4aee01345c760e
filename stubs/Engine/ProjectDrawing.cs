// Stand-in for the engine's project drawing: the abstract project drawing strategy, the raster viewport and thumbnail strategies, document drawing contexts and the project drawing manager.
using System;
using System.Collections.Generic;
using System.Linq;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.DataModel.Selections;
using Daldarix.Common.Graphics.Material;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.UDrive.Drawing.Interfaces;
using Daldarix.UDrive.Drawing.Low;
using Daldarix.UDrive.Drawing.Pass;
using Daldarix.UDrive.ProjectDrawing.DrawingStrategy.StrategyComponents;

namespace Daldarix.UDrive.ProjectDrawing.DrawingStrategy.AProjectDrawingStrategy
{
    using Daldarix.UDrive.ProjectDrawing.Interfaces;

    public abstract class AProjectDrawingStrategy
    {
        protected readonly IProjectDocumentContextProvider documentContextProvider;
        protected readonly SceneUser sceneUser;
        protected readonly LightUser lightUser;
        protected readonly ModelVisualization modelVisualization;
        protected readonly ModelSceneIDMapping modelSceneIDMapping;
        protected readonly ModelGroundShadowIDMapping modelGroundShadowIDMapping;
        protected readonly CutPlaneUser cutPlaneUser;

        protected AProjectDrawingStrategy(IProjectDocumentContextProvider documentContextProvider, SceneUser sceneUser,
            LightUser lightUser, ModelVisualization modelVisualization, ModelSceneIDMapping modelSceneIDMapping,
            ModelGroundShadowIDMapping modelGroundShadowIDMapping, CutPlaneUser cutPlaneUser)
        {
            this.documentContextProvider = documentContextProvider;
            this.sceneUser = sceneUser;
            this.lightUser = lightUser;
            this.modelVisualization = modelVisualization;
            this.modelSceneIDMapping = modelSceneIDMapping;
            this.modelGroundShadowIDMapping = modelGroundShadowIDMapping;
            this.cutPlaneUser = cutPlaneUser;
        }

        public IAnimationCurrents SimpleCurrents { get; private set; }

        public IAnimationSelections Selection { get; private set; }

        public IAnimationAssetAccessor AssetAccessor { get; private set; }

        public DocumentContext DocumentContext { get; private set; }

        public QueueFrameType FrameType { get; set; }

        public bool EnableStereoVisualization { get; set; }

        public bool EnableSphericalPerspectiveProjection { get; set; }

        public void Initialize(IAnimationCurrents currents, IAnimationSelections selections, IAnimationAssetAccessor assetAccessor)
        {
            SimpleCurrents = currents;
            Selection = selections;
            AssetAccessor = assetAccessor;
            DocumentContext = documentContextProvider.DocumentContext;
            DocumentInitialized();
        }

        protected virtual void DocumentInitialized()
        {
        }

        public abstract int GetWorldPassCount();

        public abstract void BuildWorldPassData(IDrawingPass pass, int worldPassIndex);

        public virtual bool IsSelectionPassRequired()
        {
            return false;
        }

        public virtual void BuildSelectionPassData(IDrawingPass drawingPass)
        {
        }

        public virtual PostProcessingData GetPostProcessingData()
        {
            return null;
        }

        public virtual void BuildEnvironmentPassData(IDrawingPass pass, Guid environmentID)
        {
        }

        public virtual void BuildLocalLightingEnvironmentPassData(IDrawingPass pass, Guid environmentID)
        {
        }

        public virtual void BuildShadowPassData(IDrawingPass pass, Guid lightID)
        {
        }

        public virtual void BuildPlanarReflectionPassData(IDrawingPass pass, Guid planarReflectorID)
        {
        }

        public virtual void BuildPickingPassData(IDrawingPass pass)
        {
        }

        public virtual void BuildEnvironmentShadowPassData(IDrawingPass drawingPass, Guid guid)
        {
        }
    }
}

namespace Daldarix.UDrive.ProjectDrawing.DrawingStrategy
{
    using Daldarix.UDrive.ProjectDrawing.Interfaces;

    // The raster view: clears to the background, uses the current camera and draws the current models
    // and the selected cut planes; the selection pass outlines the selected models and parts.
    public class ViewportProjectDrawingStrategy : DrawingStrategy.AProjectDrawingStrategy.AProjectDrawingStrategy
    {
        private readonly CameraUser cameraUser;
        private readonly CutPlaneVisualizer cutPlaneVisualizer;
        private readonly IGlobalDrawingSettings globalDrawingSettings;

        public ViewportProjectDrawingStrategy(IProjectDocumentContextProvider documentContextProvider,
            CameraVisualization cameraVisualization, CameraUser cameraUser, IGlobalDrawingSettings globalDrawingSettings,
            LightUser lightUser, SceneUser sceneUser, DecalUser decalUser, DropTargetVisualizer dropTargetVisualizer,
            ModelVisualization modelVisualization, LightVisualization lightVisualization, AnimationVisualizer animationVisualizer,
            IToolKit toolKit, ModelSceneIDMapping modelSceneIDMapping, ModelGroundShadowIDMapping modelGroundShadowIDMapping,
            PhysicsPathVisualizer physicsPathVisualizer, CutPlaneVisualizer cutPlaneVisualizer, CutPlaneUser cutPlaneUser)
            : base(documentContextProvider, sceneUser, lightUser, modelVisualization, modelSceneIDMapping, modelGroundShadowIDMapping, cutPlaneUser)
        {
            this.cameraUser = cameraUser;
            this.cutPlaneVisualizer = cutPlaneVisualizer;
            this.globalDrawingSettings = globalDrawingSettings;
        }

        public IBaseDataModel DropTargetHighlight { get; set; }

        public UserMaterial DropTargetHighlightMaterial { get; set; }

        public TextureSet DropTargetHighlightMaterialTextures { get; set; }

        public Guid DropTargetHighlightMaterialNodeGuid { get; set; }

        public override int GetWorldPassCount()
        {
            return 1;
        }

        public override void BuildWorldPassData(IDrawingPass pass, int worldPassIndex)
        {
            pass.DrawingTarget.EnableClearColor = true;
            pass.DrawingTarget.EnableClearDepth = true;
            if (SimpleCurrents.CurrentBackground != null)
            {
                pass.DrawingTarget.ClearColor = SimpleCurrents.CurrentBackground.BackgroundColor.ToColor4();
            }

            cameraUser.UseCurrentCamera(this, pass);
            if (SimpleCurrents.CurrentModelSet != null)
            {
                foreach (var model in SimpleCurrents.CurrentModelSet.Models)
                {
                    modelVisualization.SetupModelComponents(this, pass, model);
                }
            }
            cutPlaneVisualizer.ShowSelectedCutPlanes(SimpleCurrents.CurrentModelSet, Selection.OfType<ICutPlaneDataModel>(), this, pass);
        }

        public override bool IsSelectionPassRequired()
        {
            return Selection.Any();
        }

        public override void BuildSelectionPassData(IDrawingPass drawingPass)
        {
            cameraUser.UseCurrentCamera(this, drawingPass);
            foreach (var selectedObject in Selection)
            {
                if (selectedObject is IModelInstanceDataModel)
                {
                    drawingPass.DrawingState.PickTarget = PickTarget.Model;
                    drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectModelSelectionColor;
                    modelVisualization.SetupModelComponents(this, drawingPass, (IModelInstanceDataModel)selectedObject);
                }
                else if (selectedObject is IPartInstanceDataModel)
                {
                    drawingPass.DrawingState.PickTarget = PickTarget.ModelPartShaded;
                    drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectPartSelectionColor;
                    modelVisualization.SetupModelComponents(this, drawingPass, (IPartInstanceDataModel)selectedObject);
                }
            }
        }
    }

    // The thumbnails' view: clears to the given currents' background and draws the node when it is a model or
    // a part; other nodes (cameras, materials) add no drawables.
    internal class ThumbnailDrawingStrategy : DrawingStrategy.AProjectDrawingStrategy.AProjectDrawingStrategy
    {
        public ThumbnailDrawingStrategy(IProjectDocumentContextProvider documentContextProvider, SceneUser sceneUser,
            LightUser lightUser, ModelVisualization modelVisualization, ModelSceneIDMapping modelSceneIDMapping,
            ModelGroundShadowIDMapping modelGroundShadowIDMapping, CutPlaneUser cutPlaneUser)
            : base(documentContextProvider, sceneUser, lightUser, modelVisualization, modelSceneIDMapping, modelGroundShadowIDMapping, cutPlaneUser)
        {
        }

        public IBaseDataModel Node { get; set; }

        public IProjectCurrents Currents { get; set; }

        public override int GetWorldPassCount()
        {
            return 1;
        }

        public override void BuildWorldPassData(IDrawingPass pass, int worldPassIndex)
        {
            pass.DrawingTarget.EnableClearColor = true;
            pass.DrawingTarget.EnableClearDepth = true;
            if (Currents.CurrentBackground != null)
            {
                pass.DrawingTarget.ClearColor = Currents.CurrentBackground.BackgroundColor.ToColor4();
            }
            if (Node is IModelInstanceDataModel)
            {
                modelVisualization.SetupModelComponents(this, pass, (IModelInstanceDataModel)Node);
            }
            else if (Node is IPartInstanceDataModel)
            {
                modelVisualization.SetupModelComponents(this, pass, (IPartInstanceDataModel)Node);
            }
        }
    }
}

namespace Daldarix.UDrive.ProjectDrawing
{
    using Daldarix.Common.Interfaces.Framework;
    using Daldarix.ObjectPanarchy.Panarchy;
    using Daldarix.UDrive.Drawing.Manage;
    using Daldarix.UDrive.ProjectDrawing.Interfaces;

    // The services of one document, looked up by the type they were added under.
    public class DocumentContext
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }

        public object GetService(Type type)
        {
            object service;
            return services.TryGetValue(type, out service) ? service : null;
        }
    }

    public class ViewportDrawingExtensionManager : IViewportDrawingExtensionManager
    {
        public ViewportDrawingExtensionManager()
        {
            Extensions = new List<IViewportDrawingExtension>();
        }

        public IList<IViewportDrawingExtension> Extensions { get; private set; }
    }

    // A new document context already offers an empty viewport drawing extension manager and the
    // application's selecting mode.
    public class ProjectDocumentContextProvider : IProjectDocumentContextProvider
    {
        public ProjectDocumentContextProvider(ISelectingMode selectingMode)
        {
            DocumentContext = new DocumentContext();
            DocumentContext.AddService<IViewportDrawingExtensionManager>(new ViewportDrawingExtensionManager());
            DocumentContext.AddService<ISelectingMode>(selectingMode);
        }

        public DocumentContext DocumentContext { get; private set; }
    }

    // The drawing components of one document under its device adapter context (Parent), inside the
    // application's container.
    public class DocumentDrawingContext
    {
        private readonly IContext container;

        public DocumentDrawingContext(object parent, IProjectDocumentContextProvider documentContextProvider, IContext container)
        {
            Parent = parent;
            DocumentContextProvider = documentContextProvider;
            this.container = container;
            SceneUser = new SceneUser();
            LightUser = new LightUser();
            ModelVisualization = new ModelVisualization();
            ModelSceneIDMapping = new ModelSceneIDMapping();
            ModelGroundShadowIDMapping = new ModelGroundShadowIDMapping();
            CutPlaneUser = new CutPlaneUser();
            CutPlaneVisualizer = new CutPlaneVisualizer();
            LightVisualization = new LightVisualization();
            CameraUser = new CameraUser();
            CameraVisualization = new CameraVisualization();
            BackgroundUser = new BackgroundUser();
            DecalUser = new DecalUser();
            DropTargetVisualizer = new DropTargetVisualizer();
            AnimationVisualizer = new AnimationVisualizer();
            PhysicsPathVisualizer = new PhysicsPathVisualizer();
        }

        public object Parent { get; private set; }

        public IProjectDocumentContextProvider DocumentContextProvider { get; private set; }

        public SceneUser SceneUser { get; private set; }

        public LightUser LightUser { get; private set; }

        public ModelVisualization ModelVisualization { get; private set; }

        public ModelSceneIDMapping ModelSceneIDMapping { get; private set; }

        public ModelGroundShadowIDMapping ModelGroundShadowIDMapping { get; private set; }

        public CutPlaneUser CutPlaneUser { get; private set; }

        public CutPlaneVisualizer CutPlaneVisualizer { get; private set; }

        public LightVisualization LightVisualization { get; private set; }

        public CameraUser CameraUser { get; private set; }

        public CameraVisualization CameraVisualization { get; private set; }

        public BackgroundUser BackgroundUser { get; private set; }

        public DecalUser DecalUser { get; private set; }

        public DropTargetVisualizer DropTargetVisualizer { get; private set; }

        public AnimationVisualizer AnimationVisualizer { get; private set; }

        public PhysicsPathVisualizer PhysicsPathVisualizer { get; private set; }

        // A constructor argument of the given type: a component, a service of the parent device
        // adapter context, a service of the document context, or what the application's container
        // holds.
        public object Resolve(Type type)
        {
            var adapter = Parent as IDeviceAdapterContext;
            var candidates = new object[]
            {
                DocumentContextProvider, SceneUser, LightUser, ModelVisualization, ModelSceneIDMapping,
                ModelGroundShadowIDMapping, CutPlaneUser, CutPlaneVisualizer, LightVisualization, CameraUser,
                CameraVisualization, BackgroundUser, DecalUser, DropTargetVisualizer, AnimationVisualizer,
                PhysicsPathVisualizer, Parent,
                adapter == null ? null : adapter.ToolKit,
                adapter == null ? null : adapter.PostProcessingPassGenerator,
                adapter == null || adapter.DeviceContext == null ? null : adapter.DeviceContext.GlobalDrawingSettings
            };
            var found = candidates.FirstOrDefault(type.IsInstanceOfType);
            return found ?? DocumentContextProvider.DocumentContext.GetService(type) ?? container.Get(type);
        }
    }

    // One document drawing context per draw control, plus the bridge context used for offscreen strategies.
    public class ProjectDrawingManager : IProjectDrawingManager
    {
        private readonly DeviceManager deviceManager;
        private readonly IProjectDocumentContextProvider documentContextProvider;
        private readonly IContext container;
        private readonly Dictionary<IDrawControl, DocumentDrawingContext> contexts = new Dictionary<IDrawControl, DocumentDrawingContext>();

        public ProjectDrawingManager(DeviceManager deviceManager, IProjectDocumentContextProvider documentContextProvider, IContext container)
        {
            this.deviceManager = deviceManager;
            this.documentContextProvider = documentContextProvider;
            this.container = container;
            BridgeContext = new DocumentDrawingContext(deviceManager.DeviceAdapterContext, documentContextProvider, container);
        }

        public DocumentDrawingContext BridgeContext { get; private set; }

        public DocumentDrawingContext InitializeDocumentDrawingContextForDrawControl(IDrawControl drawControl)
        {
            DocumentDrawingContext context;
            if (!contexts.TryGetValue(drawControl, out context))
            {
                context = new DocumentDrawingContext(deviceManager.DeviceAdapterContext, documentContextProvider, container);
                contexts[drawControl] = context;
            }
            return context;
        }

        public T ConstructStrategyInBridgeContext<T>() where T : DrawingStrategy.AProjectDrawingStrategy.AProjectDrawingStrategy
        {
            var constructor = typeof(T).GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(p => BridgeContext.Resolve(p.ParameterType)).ToArray();
            return (T)constructor.Invoke(arguments);
        }
    }
}

namespace Daldarix.UDrive.ProjectDrawing.Interfaces
{
    public interface IProjectDocumentContextProvider
    {
        DocumentContext DocumentContext { get; }
    }

    public interface IViewportDrawingExtension
    {
        void BuildWorldPass(DrawingStrategy.AProjectDrawingStrategy.AProjectDrawingStrategy strategy, IDrawingPass pass);
    }

    public interface IViewportDrawingExtensionManager
    {
        IList<IViewportDrawingExtension> Extensions { get; }
    }

    public interface IProjectDrawingManager
    {
        DocumentDrawingContext InitializeDocumentDrawingContextForDrawControl(IDrawControl drawControl);

        T ConstructStrategyInBridgeContext<T>() where T : DrawingStrategy.AProjectDrawingStrategy.AProjectDrawingStrategy;
    }

    // The thumbnail draws are WPF images, kept as extensions so the project drawing manager loads where
    // WPF is missing (Mono). Each draws an offscreen frame of the requested size with the thumbnail strategy
    // in the bridge context, read back as the drawing manager does (DrawFrameIntoBitmapImage).
    public static class ProjectDrawingManagerThumbnailExtensions
    {
        public static System.Windows.Media.Imaging.BitmapSource DrawCameraThumbnail(this IProjectDrawingManager manager, IBaseDataModel dataModel,
            IAnimationAssetAccessor assetAccessor, System.Windows.Size size, IAnimationCurrents currents, IProgressState progressState)
        {
            return DrawThumbnail(manager, dataModel, size, currents, progressState);
        }

        public static System.Windows.Media.Imaging.BitmapSource DrawNodeThumbnailWithoutMaterials(this IProjectDrawingManager manager, IBaseDataModel dataModel,
            IAssetAccessor assetAccessor, System.Windows.Size size, IProjectCurrents currents, IProgressState progressState)
        {
            return DrawThumbnail(manager, dataModel, size, currents, progressState);
        }

        public static System.Windows.Media.Imaging.BitmapSource DrawNodeThumbnail(this IProjectDrawingManager manager, IBaseDataModel dataModel,
            IAnimationAssetAccessor assetAccessor, System.Windows.Size size, IAnimationCurrents currents, IProgressState progressState)
        {
            return DrawThumbnail(manager, dataModel, size, currents, progressState);
        }

        private static System.Windows.Media.Imaging.BitmapSource DrawThumbnail(IProjectDrawingManager manager, IBaseDataModel dataModel,
            System.Windows.Size size, IProjectCurrents currents, IProgressState progressState)
        {
            var strategy = manager.ConstructStrategyInBridgeContext<DrawingStrategy.ThumbnailDrawingStrategy>();
            strategy.Node = dataModel;
            strategy.Currents = currents;
            var frame = new BaseFrameContext { DrawingStrategy = strategy };
            frame.DrawIntoOffscreenTarget(new System.Windows.Int32Rect(0, 0, (int)size.Width, (int)size.Height),
                Daldarix.Common.Interfaces.Draw.Format.D2_UnsignedNormInt_Unorm);
            var drawingManager = (IDrawingManager)((ProjectDrawingManager)manager).BridgeContext.Resolve(typeof(IDrawingManager));
            return drawingManager.DrawFrameIntoBitmapImage(frame, false, progressState);
        }
    }
}

namespace Daldarix.UDrive.ProjectDrawing.Controls
{
    public interface IProjectViewDrawingControllerSettings
    {
        bool EnableDrawing { set; }

        IBaseDataModel DropTargetHighlight { set; }

        UserMaterial DropTargetHighlightMaterial { set; }

        TextureSet DropTargetHighlightMaterialTextures { set; }

        Guid DropTargetHighlightMaterialNodeGuid { set; }

        int CurrentAccumulationFrame { get; set; }

        bool NextRasterFrameUseAccumulation { get; set; }

        void DoManualNextRasterAccum();
    }
}
