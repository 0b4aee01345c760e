// The host application's part, done with the stand-in host from stubs/: a small project document,
// the module's context from its four context interfaces, a viewport rendering session and an
// output render set up as the application does.
using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Daldarix.Common.Base.Renderer;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.DataProvider;
using Daldarix.Common.Graphics.Geometry;
using Daldarix.Common.Graphics.Material;
using Daldarix.Common.Asset.Direct3DWrapper;
using Daldarix.Common.Image;
using Daldarix.Common.Interfaces.Offline;
using Daldarix.Common.Interfaces.Raytrace.Drawing;
using Daldarix.Raytrace.Drawing.Viewer.Contexts;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.Drawing.Viewer.Render;
using Daldarix.Raytrace.Drawing.Viewer.Thumbnail;
using Daldarix.Raytrace.Drawing.Viewer.View;
using Daldarix.Raytrace.RendererApi.Mapper.Render;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.StandIn;

namespace Daldarix.Raytrace.Drawing.Viewer.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var project = new ProjectDataModel { Name = "Example" };
            var workFolder = Path.Combine(Path.GetTempPath(), "viewer-example");
            // The using block closes only after both renders and the viewport are shut down, so
            // the host outlives every service taken from its context below.
            using (var host = new StandInHost(workFolder, project, args, typeof(IRenderViewContext), typeof(IRasterViewContext),
                typeof(IRenderContext), typeof(IRenderThumbnailContext)))
            {
                var context = host.Context;
                // The document is built before the resolution is set and before the viewport is
                // initialized, so the currents already hold the model set, scene, camera and
                // background when viewport rendering is set up. The cast to AnimationCurrents
                // throws InvalidCastException if the context hands back another implementation.
                BuildDocument(project, (AnimationCurrents)context.Get<IAnimationCurrents>(),
                    context.Get<IProjectPackageDataStoreProvider>().ProjectDataStore.AssetWrapperStore);
                context.Get<IResolutionSettings>().Resolution = new Int2(640, 360);

                var viewport = context.Get<IRenderViewportManager>();
                viewport.Initialize(true);
                viewport.InitializeViewportRendering();

                var store = ((SoftwareRendererApi)context.Get<IRendererApiManager>().RendererApi).Store;
                // Names are sorted so the printed list does not depend on the store's enumeration
                // order.
                Console.WriteLine("Scene nodes declared: " + string.Join(", ", store.Names.OrderBy(n => n)));
                var targets = context.Get<IRenderTargets>();
                var target = targets.NormalModeTarget;
                // Canvases are fetched by index from 0 to CanvasCount - 1; with a count of 3 the
                // line lists Canvas(0), Canvas(1) and Canvas(2).
                Console.WriteLine("Render target: {0}x{1}, canvases: {2}", target.Width, target.Height,
                    string.Join(", ", Enumerable.Range(0, targets.CanvasCount).Select(i => target.Canvas(i))));
                Console.WriteLine("View complexity: {0:0.###}", context.Get<IViewComplexityHeuristicAnalyzer>().EstimateCurrentViewComplexity());

                // WPF comes with the .NET Framework; Mono has none.
                var wpf = Type.GetType("Mono.Runtime") == null;
                // Type.GetType returns null rather than throwing when a type is not found, so wpf
                // is true on any runtime that has no Mono.Runtime type.
                if (wpf)
                {
                    var driver = (RenderDriver)context.Get<IRenderDriver>();
                    // The driver's event is subscribed inside RunUntilFrames before Unpause runs,
                    // so the first frames after unpausing are counted.
                    RunUntilFrames(handler => driver.FrameRendered += handler, viewport.Unpause);
                }
                else
                {
                    Console.WriteLine("The viewport render loop runs on WPF's dispatcher, which this runtime lacks: stopping before Unpause.");
                }

                // FrameCount 8 is printed below as the iteration total that the output render's
                // progress is shown against.
                var outputSettings = new OutputSettings { RefineUntil = RefineUntils.Iteration, FrameCount = 8 };
                var viewportInformation = new RenderViewportInformation();
                // The output viewport is 320x180, half the 640x360 viewport resolution on each
                // side, and that same size is composed after the output frames.
                viewportInformation.SetCurrentSize(new Int2(320, 180));
                var outputTargets = new OutputRenderTargets(context.Get<ICopiedRenderTargetProvider>(),
                    context.Get<IRendererApiProvider>(), viewportInformation);
                outputTargets.Initialize(false);
                IOutputRenderDriver output = new OutputRenderDriver(outputSettings, context.Get<IRendererApiProvider>(),
                    outputTargets, context.Get<IRenderViewManager>());
                var composer = new RenderOutputComposer(context.Get<IWatermarkImage>());
                // The progress line is printed after Initialize but before Unpause, so it shows
                // the state before any output frame is awaited.
                output.Initialize();
                Console.WriteLine("Output render: {0} of {1} iterations, {2:P0} complete", output.GetRenderedFrameCount(),
                    outputSettings.FrameCount, output.EstimateCompletionPercentage());
                if (wpf)
                {
                    RunUntilFrames(handler => output.FrameRendered += handler, output.Unpause);
                    // Composition covers the region from (0, 0) with size 320x180, the whole
                    // output viewport, and runs only after four output frames have arrived.
                    composer.Compose(outputTargets.Target, new Int2(0, 0), new Int2(320, 180));
                    Console.WriteLine("Composed canvases: " + composer.PixelDataList.Count);
                }
                else
                {
                    Console.WriteLine("The output render loop runs on WPF's dispatcher, which this runtime lacks: stopping before Unpause.");
                }
                // Shutdown runs in the reverse order of setup: the output driver first, then the
                // output targets it was built on, then the viewport.
                output.Shutdown();
                outputTargets.Shutdown();

                viewport.Shutdown();
                Console.WriteLine("Viewport shut down.");
            }
            return 0;
        }

        /// <summary>
        /// One procedural sphere mesh is stored in the asset store under the inventory part ball,
        /// and all five parts below share that part, with paint or glass as their material.
        /// </summary>
        private static void BuildDocument(ProjectDataModel project, AnimationCurrents currents, AssetWrapperStore meshes)
        {
            var ball = new InventoryPartDataModel { Name = "ball" };
            var mesh = ProceduralMeshCreator.GenerateProcedural(ProceduralMeshType.Sphere, new ProceduralSphereData(0.5f));
            meshes.SetValue(ball, new MeshWrapper(mesh));
            project.Inventory.Parts.Add(ball);

            var paint = new InventoryMaterialDataModel { Name = "paint", Material = new ColorMaterial() };
            var glass = new InventoryMaterialDataModel { Name = "glass", Material = new GlassMaterial() };
            project.Inventory.Materials.Add(paint);
            project.Inventory.Materials.Add(glass);

            var modelSet = new ModelSetDataModel { Name = "models" };
            // Two models are made: the first vector's x is 2 * i, so model0 gets 0 and model1 gets
            // 2, and both get (1, 1, 1) as the second vector.
            for (var i = 0; i < 2; i++)
            {
                var model = new ModelDataModel { Name = "model" + i, Transform = Matrix34.Compose(new Float3(2 * i, 0, 0), new Float3(1, 1, 1), Float3.Origin) };
                model.Parts.Add(new PartDataModel { Name = "body" + i, InventoryPart = ball, Material = paint });
                model.Parts.Add(new PartDataModel { Name = "window" + i, InventoryPart = ball, Material = glass });
                modelSet.Models.Add(model);
            }
            var scene = new SceneDataModel { Name = "stage" };
            var prop = new ModelDataModel { Name = "prop" };
            prop.Parts.Add(new PartDataModel { Name = "plinth", InventoryPart = ball, Material = paint });
            scene.Props.Add(prop);

            // The currents are set last, after every model and part has been added to its
            // container.
            currents.CurrentModelSet = modelSet;
            currents.CurrentScene = scene;
            currents.CurrentCamera = new CameraDataModel { Name = "camera", CameraMatrix = Matrix34.Compose(new Float3(1, 1, 6), new Float3(1, 1, 1), Float3.Origin) };
            currents.CurrentBackground = new BackgroundDataModel { Name = "background", BackgroundColor = System.Drawing.Color.SteelBlue };
        }

        /// <summary>
        /// Runs a nested dispatcher loop until four frames have been reported; subscribe is called
        /// before start so that no early frame is missed.
        /// </summary>
        private static void RunUntilFrames(Action<EventHandler<FrameReadyEventArgs>> subscribe, Action start)
        {
            var frame = new DispatcherFrame();
            var frames = 0;
            // The handler clears Continue on the fourth frame: after frames 1, 2 and 3 the test
            // ++frames < 4 is true, after frame 4 it is false and PushFrame returns.
            subscribe((s, e) => frame.Continue = ++frames < 4);
            start();
            Dispatcher.PushFrame(frame);
            Console.WriteLine("Frames rendered: " + frames);
        }
    }
}
