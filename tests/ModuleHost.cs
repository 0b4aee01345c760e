using System;
using System.IO;
using Daldarix.Common.Asset.Direct3DWrapper;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.DataProvider;
using Daldarix.Common.Graphics.Geometry;
using Daldarix.Common.Graphics.Material;
using Daldarix.Common.Interfaces.System;
using Daldarix.ObjectPanarchy.Panarchy;
using Daldarix.Raytrace.Drawing.Viewer.Contexts;
using Daldarix.Raytrace.Drawing.Viewer.Thumbnail;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Nodes;
using Daldarix.Raytrace.RendererApi.Mapper.Render;
using Daldarix.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daldarix.Raytrace.Drawing.Viewer.Tests
{
    /// <summary>
    /// The module as the application builds it: the stand-in host's context from the four context
    /// interfaces, over a small document (two models of two parts each, a scene with a prop, a
    /// camera and a background) made current.
    /// </summary>
    public sealed class ModuleHost : IDisposable
    {
        private readonly StandInHost host;

        public ModuleHost()
        {
            // A GUID-named subfolder gives every fixture its own work folder, so fixtures created
            // one after another never share files.
            WorkFolder = Path.Combine(Path.GetTempPath(), "viewer-tests", Guid.NewGuid().ToString("N"));
            Project = new ProjectDataModel { Name = "project" };
            // The host gets the work folder, the project, an empty string array and the four
            // context interface types; Context and every service property below read from it, so
            // it must exist before the seeding that follows.
            host = new StandInHost(WorkFolder, Project, new string[0], typeof(IRenderViewContext), typeof(IRasterViewContext),
                typeof(IRenderContext), typeof(IRenderThumbnailContext));

            Part = new InventoryPartDataModel { Name = "ball" };
            // The sphere mesh of radius 0.5 goes into the asset wrapper store reached through the
            // context, keyed by the inventory part, which is why this step needs the host already
            // built.
            Meshes.SetValue(Part, new MeshWrapper(ProceduralMeshCreator.GenerateProcedural(ProceduralMeshType.Sphere, new ProceduralSphereData(0.5f))));
            Project.Inventory.Parts.Add(Part);
            Material = new InventoryMaterialDataModel { Name = "paint", Material = new ColorMaterial() };
            Project.Inventory.Materials.Add(Material);

            ModelSet = new ModelSetDataModel { Name = "models" };
            // Two models, named "model0" and "model1", each with the two parts NewModel gives.
            for (var i = 0; i < 2; i++)
            {
                ModelSet.Models.Add(NewModel("model" + i));
            }
            Scene = new SceneDataModel { Name = "scene" };
            Scene.Props.Add(NewModel("prop"));
            Camera = new CameraDataModel { Name = "camera" };
            Background = new BackgroundDataModel { Name = "background" };

            // The currents are set only after every data model exists, through the animation
            // currents object cast from the context.
            Currents.CurrentModelSet = ModelSet;
            Currents.CurrentScene = Scene;
            Currents.CurrentCamera = Camera;
            Currents.CurrentBackground = Background;
        }

        public string WorkFolder { get; }
        public PanarchyContext Context => host.Context;
        public ProjectDataModel Project { get; }
        public InventoryPartDataModel Part { get; }
        public InventoryMaterialDataModel Material { get; }
        public ModelSetDataModel ModelSet { get; }
        public SceneDataModel Scene { get; }
        public CameraDataModel Camera { get; }
        public BackgroundDataModel Background { get; }

        public AnimationCurrents Currents => (AnimationCurrents)Context.Get<IAnimationCurrents>();
        public UserSettings UserSettings => (UserSettings)Context.Get<IUserSettings>();
        public AssetWrapperStore Meshes => Context.Get<IProjectPackageDataStoreProvider>().ProjectDataStore.AssetWrapperStore;

        /// <summary>
        /// The renderer's scene store, where every declare of the module lands; the renderer is
        /// created on first use, as InitializeViewportRendering does.
        /// </summary>
        public SceneStore Store
        {
            get
            {
                // The renderer is initialised only when the manager reports it is not, so repeated
                // reads reuse one renderer; the cast to SoftwareRendererApi throws if the manager
                // holds another renderer api.
                var manager = Context.Get<IRendererApiManager>();
                if (!manager.IsInitialized)
                {
                    manager.InitializeRenderer(false);
                }
                return ((SoftwareRendererApi)manager.RendererApi).Store;
            }
        }

        public T Get<T>() => Context.Get<T>();

        /// <summary>
        /// Every model gets two parts, "&lt;name&gt;_body" and "&lt;name&gt;_trim", both pointing
        /// at the shared inventory part and material; NewModel("prop") gives "prop_body" and
        /// "prop_trim".
        /// </summary>
        public ModelDataModel NewModel(string name)
        {
            var model = new ModelDataModel { Name = name };
            model.Parts.Add(new PartDataModel { Name = name + "_body", InventoryPart = Part, Material = Material });
            model.Parts.Add(new PartDataModel { Name = name + "_trim", InventoryPart = Part, Material = Material });
            return model;
        }

        public void Dispose()
        {
            // The host is disposed before the folder is deleted. An IOException, which includes a
            // missing folder or a locked file, is swallowed so Dispose still returns.
            host.Dispose();
            try { Directory.Delete(WorkFolder, true); } catch (IOException) { }
        }
    }
}
