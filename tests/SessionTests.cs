/*
 * Exercises a ModuleHost-built viewport stack with xUnit: the viewport manager's initialize, pause
 * and shutdown lifecycle, the render driver's cluster connection and preview-mode rules, the view
 * complexity estimate, and the texture path helpers. Each test creates its own ModuleHost inside a
 * using block, resolves services through Get<T>, changes user settings, camera or the current
 * model set, and asserts on the service state that results. The complexity tests expect a value of
 * log2(load / 10000) / Span * 0.5 times a coverage factor. They share the static Log2Floor and
 * Span to predict that value, or to invert it back into a material weight.
 */
using System;
using System.IO;
using System.Linq;
using Daldarix.Common.Asset.Asset;
using Daldarix.Common.Asset.Direct3DWrapper;
using Daldarix.Common.Base.Renderer;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.Graphics.Geometry;
using Daldarix.Common.Graphics.Material;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Common.Interfaces.Raytrace.Drawing;
using Daldarix.Common.Interfaces.System;
using Daldarix.Raytrace.Drawing.Viewer.Extensions;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.Drawing.Viewer.View;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Raytrace.RendererInterface;
using Xunit;

namespace Daldarix.Raytrace.Drawing.Viewer.Tests
{
    public class SessionTests
    {
        // log2 of the 10000 floor and the span up to log2 = 22 that maps onto the 0..0.5 geometric term.
        private static readonly double Log2Floor = Math.Log(10000.0, 2);
        /// <summary>
        /// Span is 22 - log2(10000) ≈ 22 - 13.2877 = 8.7123. A load of 30000 therefore gives
        /// log2(3) / 8.7123 * 0.5 ≈ 0.0910.
        /// </summary>
        private static readonly double Span = 22 - Log2Floor;

        /// <summary>
        /// The cast to the concrete RenderDriver exposes members the tests read directly, such as
        /// IsInitialized and the cluster calls. It throws InvalidCastException if the registered
        /// IRenderDriver is some other type.
        /// </summary>
        private static RenderDriver Driver(ModuleHost module)
        {
            return (RenderDriver)module.Get<IRenderDriver>();
        }

        /// <summary>
        /// Puts the camera on the z axis at distance z, using the identity rotation plus a
        /// translation in the d column. It also sets the projection type, and the complexity tests
        /// use that type to choose their coverage branch.
        /// </summary>
        private static void PlaceCamera(ModuleHost module, float z, CameraTypes type = CameraTypes.Perspective)
        {
            var matrix = Matrix34.Identity;
            matrix.d = new Float3(0f, 0f, z);
            module.Camera.CameraMatrix = matrix;
            module.Camera.CameraType = type;
        }

        // A model set of one model whose single part carries the given mesh and material.
        private static PartDataModel UseSinglePart(ModuleHost module, Mesh mesh, IInventoryMaterialDataModel material)
        {
            // The inventory part is the key under which the mesh is stored in module.Meshes. The
            // part is found there through its InventoryPart.
            var inventoryPart = new InventoryPartDataModel { Name = "custom" };
            module.Meshes.SetValue(inventoryPart, new MeshWrapper(mesh));
            var part = new PartDataModel { Name = "custom_body", InventoryPart = inventoryPart, Material = material };
            var model = new ModelDataModel { Name = "custom" };
            model.Parts.Add(part);
            var modelSet = new ModelSetDataModel { Name = "custom" };
            modelSet.Models.Add(model);
            // Replacing the current model set discards the module's default scene, so only this
            // one part counts toward complexity.
            module.Currents.CurrentModelSet = modelSet;
            return part;
        }

        /// <summary>
        /// Every face reuses vertices 0, 1 and 2, and the strip entries cycle 0, 1, 2. Only the
        /// counts matter to the analyzer: a strip of N entries is expected to count as N - 2
        /// triangles.
        /// </summary>
        private static Mesh FacesMesh(int faces, int stripEntries = 0)
        {
            var mesh = new Mesh();
            for (var i = 0; i < faces; i++)
            {
                mesh.Faces.Add(new Face(0, 1, 2));
            }
            for (var i = 0; i < stripEntries; i++)
            {
                mesh.FacesStrip.Add(i % 3);
            }
            return mesh;
        }

        // Job 2: the session brings up renderer, documents, targets, scene and driver, and only once.
        [Fact]
        public void InitializeViewportRenderingBringsUpEverySubsystemOnce()
        {
            using (var module = new ModuleHost())
            {
                var manager = module.Get<IRenderViewportManager>();
                var renderer = module.Get<IRendererApiManager>();
                // After Initialize(true) the manager starts paused, and the renderer is not yet
                // created.
                manager.Initialize(true);
                Assert.True(manager.IsPaused);
                Assert.False(renderer.IsInitialized);

                // This first call is what creates the renderer, documents, render targets, scene
                // and driver. The driver stays paused because the manager is still paused.
                manager.InitializeViewportRendering();
                var store = module.Store;
                Assert.True(renderer.IsInitialized);
                Assert.True(module.Get<IRendererDocumentManager>().IsInitialized);
                // The document manager is expected to register store entries whose names start
                // with model0_.
                Assert.Contains(store.Names, name => name.StartsWith("model0_"));
                Assert.True(module.Get<IRenderTargets>().IsInitialized);
                Assert.NotNull(module.Get<IRenderTargets>().NormalModeTarget);
                Assert.IsType<Scene>(store.Get(module.Get<IRenderViewManager>().SceneName));
                Assert.True(Driver(module).IsInitialized);
                Assert.True(Driver(module).IsPaused);

                // The renderer API instance and the store Version are captured so the second call
                // can be shown to do nothing. The API must stay the same object, and Version must
                // not change, meaning nothing was written to the store.
                var api = renderer.RendererApi;
                var version = store.Version;
                manager.InitializeViewportRendering();
                Assert.Same(api, renderer.RendererApi);
                Assert.Equal(version, store.Version);
            }
        }

        // Job 2: nested pauses must neither reach the driver nor start rendering when unwound to the outer pause.
        [Fact]
        public void NestedPausesStayInsideTheOutstandingPause()
        {
            using (var module = new ModuleHost())
            {
                var manager = module.Get<IRenderViewportManager>();
                // Counts IsPausedChanged so the test can prove that nested pause/unpause pairs
                // raise no event.
                var raised = 0;
                manager.IsPausedChanged += (s, e) => raised++;
                manager.Initialize(true);
                // Initialize(true) already holds one pause. These two extra pauses nest on top of
                // it, and two unpauses only return to that outer pause, so IsPaused stays true.
                manager.Pause();
                manager.Pause();
                manager.Unpause();
                Assert.True(manager.IsPaused);
                manager.Unpause();
                Assert.True(manager.IsPaused);
                Assert.Equal(0, raised);
                // Because the outer pause is never released, neither the renderer nor the driver
                // is ever brought up.
                Assert.False(module.Get<IRendererApiManager>().IsInitialized);
                Assert.False(Driver(module).IsInitialized);
            }
        }

        // Job 2: Shutdown tears down scene, targets, documents, driver and cluster, is a no-op when
        // not running (or repeated), and a later InitializeViewportRendering sets everything up again.
        [Fact]
        public void ShutdownIsIdempotentAndAllowsReinitialization()
        {
            using (var module = new ModuleHost())
            {
                var manager = module.Get<IRenderViewportManager>();
                var driver = Driver(module);
                var docs = module.Get<IRendererDocumentManager>();
                var targets = module.Get<IRenderTargets>();
                var sceneName = module.Get<IRenderViewManager>().SceneName;
                // Shutting down before anything is running must leave the renderer uninitialized
                // and must not throw.
                manager.Shutdown(false);
                Assert.False(module.Get<IRendererApiManager>().IsInitialized);

                // A VCA cluster at localhost makes the driver reserve one node, so the shutdown
                // below can be shown to release it.
                module.UserSettings.ClusterAddress = "localhost";
                module.UserSettings.IsVcaCluster = true;
                manager.Initialize(true);
                manager.InitializeViewportRendering();
                Assert.True(driver.ReinitializeClusterFromUserSettings());
                Assert.Single(driver.GetReservedVcaNodes());

                // A real shutdown removes the scene and the model0_ documents from the store,
                // clears the normal-mode target, uninitializes the driver and drops the cluster
                // connection.
                manager.Shutdown(false);
                var store = module.Store;
                Assert.Null(store.Get(sceneName));
                Assert.DoesNotContain(store.Names, name => name.StartsWith("model0_"));
                Assert.False(docs.IsInitialized);
                Assert.Null(targets.NormalModeTarget);
                Assert.False(driver.IsInitialized);
                Assert.Null(driver.GetReservedVcaNodes());
                Assert.Equal(ConnectionStatus.None, driver.ClusterConnectionStatus);

                // A repeated shutdown must leave the store Version unchanged.
                var version = store.Version;
                manager.Shutdown(false);
                Assert.Equal(version, store.Version);

                // Reinitialization needs only InitializeViewportRendering; Initialize is not
                // called again.
                manager.InitializeViewportRendering();
                Assert.IsType<Scene>(store.Get(sceneName));
                Assert.True(docs.IsInitialized);
                Assert.NotNull(targets.NormalModeTarget);
                Assert.True(driver.IsInitialized);
            }
        }

        // Job 5: a bridge connection to a reachable address is kept and reports the tracked status.
        [Fact]
        public void ClusterConnectsToReachableBridge()
        {
            using (var module = new ModuleHost())
            {
                // The renderer must exist first, otherwise the driver keeps no cluster connection
                // (see ClusterReconnectReleasesTheOldConnection).
                module.Get<IRendererApiManager>().InitializeRenderer(false);
                var driver = Driver(module);
                var events = 0;
                driver.ClusterStatusChanged += (s, e) => events++;
                module.UserSettings.ClusterAddress = "localhost";

                Assert.True(driver.ReinitializeClusterFromUserSettings());
                // The driver's reported status follows IStatistics.ConnectionStatus while a
                // connection is held.
                module.Get<IStatistics>().ConnectionStatus = ConnectionStatus.Rendering;
                Assert.Equal(ConnectionStatus.Rendering, driver.ClusterConnectionStatus);
                Assert.Null(driver.GetReservedVcaNodes());
                // Exactly one ClusterStatusChanged event is raised for the connect, and a non-VCA
                // connection reserves no nodes.
                Assert.Equal(1, events);
            }
        }

        // Job 5: empty, unreachable and VCA addresses: result, kept connection, reserved nodes, notifications.
        [Theory]
        [InlineData("", false, true, -1, 1)]
        [InlineData("no-such-host.invalid", false, false, -1, 1)]
        [InlineData("localhost", true, true, 1, 2)]
        [InlineData("no-such-host.invalid", true, false, -1, 2)]
        public void ClusterConnectionFollowsAddress(string address, bool vca, bool connected, int reservedNodes, int events)
        {
            using (var module = new ModuleHost())
            {
                module.Get<IRendererApiManager>().InitializeRenderer(false);
                var driver = Driver(module);
                var raised = 0;
                driver.ClusterStatusChanged += (s, e) => raised++;
                module.UserSettings.ClusterAddress = address;
                module.UserSettings.IsVcaCluster = vca;
                // Presetting the status to Connected shows whether a connection was kept.
                // ClusterConnectionStatus reports Connected only when the driver holds a
                // connection, and None otherwise.
                module.Get<IStatistics>().ConnectionStatus = ConnectionStatus.Connected;

                Assert.Equal(connected, driver.ReinitializeClusterFromUserSettings());
                // An empty address returns true but holds no connection. Worked through the rows:
                // the "" case gives true, None and no nodes. Localhost with VCA gives true,
                // Connected and nodes ["localhost"] with 2 events. An unreachable host gives false
                // and None in both modes.
                var kept = connected && address.Length > 0;
                Assert.Equal(kept ? ConnectionStatus.Connected : ConnectionStatus.None, driver.ClusterConnectionStatus);
                var nodes = driver.GetReservedVcaNodes();
                // Only the sign of reservedNodes is used. Any non-negative value means exactly the
                // single localhost node.
                if (reservedNodes < 0)
                {
                    Assert.Null(nodes);
                }
                else
                {
                    Assert.Equal(new[] { "localhost" }, nodes.Select(n => n.Address));
                }
                Assert.Equal(events, raised);
            }
        }

        // Job 5: no connection before the renderer exists; a reconnect drops the old connection and its handlers.
        [Fact]
        public void ClusterReconnectReleasesTheOldConnection()
        {
            using (var module = new ModuleHost())
            {
                var driver = Driver(module);
                var raised = 0;
                driver.ClusterStatusChanged += (s, e) => raised++;
                module.UserSettings.ClusterAddress = "localhost";
                module.UserSettings.IsVcaCluster = true;
                // Before the renderer exists, the call still returns true but does nothing: it
                // reserves no nodes and raises no event.
                Assert.True(driver.ReinitializeClusterFromUserSettings());
                Assert.Null(driver.GetReservedVcaNodes());
                Assert.Equal(0, raised);

                module.Get<IRendererApiManager>().InitializeRenderer(false);
                Assert.True(driver.ReinitializeClusterFromUserSettings());
                Assert.Single(driver.GetReservedVcaNodes());
                // The counter is reset so that only events from the reconnect are counted.
                // Switching to an empty address must release the VCA node and raise exactly one
                // event.
                raised = 0;
                module.UserSettings.ClusterAddress = "";
                Assert.True(driver.ReinitializeClusterFromUserSettings());
                Assert.Null(driver.GetReservedVcaNodes());
                Assert.Equal(ConnectionStatus.None, driver.ClusterConnectionStatus);
                Assert.Equal(1, raised);
            }
        }

        // Render driver: only Depth and Hilt are single-pass layers.
        [Fact]
        public void OnlyDepthAndHiltLayersDoNotAccumulate()
        {
            // Enum.GetValues returns the values in ascending numeric order, so the expected array
            // also fixes Depth before Hilt in RenderLayers.
            var single = Enum.GetValues(typeof(RenderLayers)).Cast<RenderLayers>().Where(l => !RenderDriver.IsAccumulatingRenderLayer(l)).ToArray();
            Assert.Equal(new[] { RenderLayers.Depth, RenderLayers.Hilt }, single);
        }

        // Render driver: PreviewMode is refused (or dropped) wherever AllowPreviewMode is false.
        [Fact]
        public void PreviewModeIsRefusedWherePreviewIsNotAllowed()
        {
            using (var module = new ModuleHost())
            {
                var driver = Driver(module);
                var settings = module.UserSettings;
                // With default settings, preview is allowed and the setter accepts true.
                driver.PreviewMode = true;
                Assert.True(driver.PreviewMode);

                Action<UserSettings>[] refusing =
                {
                    s => s.RendererSelection = RenderingMethodEnum.Cluster,
                    s => s.RendererSelection = RenderingMethodEnum.Denoiser,
                    s => s.DisplayMethod = DisplayMethodEnum.Wait,
                    s => s.RenderLayer = RenderLayers.Depth,
                };
                // Each pass resets to an allowed baseline of IRT, Progressive and Shadow, then
                // changes one setting. That isolates which single setting turns AllowPreviewMode
                // off and makes the setter ignore true.
                foreach (var refuse in refusing)
                {
                    settings.RendererSelection = RenderingMethodEnum.IRT;
                    settings.DisplayMethod = DisplayMethodEnum.Progressive;
                    settings.RenderLayer = RenderLayers.Shadow;
                    driver.PreviewMode = false;
                    Assert.True(driver.AllowPreviewMode);
                    refuse(settings);
                    Assert.False(driver.AllowPreviewMode);
                    driver.PreviewMode = true;
                    Assert.False(driver.PreviewMode);
                }

                // Beauty is an allowed layer, so a later refusal can only come from the explicit
                // AllowPreviewMode = false.
                settings.RenderLayer = RenderLayers.Beauty;
                driver.PreviewMode = true;
                // Setting AllowPreviewMode to false clears an active preview, and further requests
                // for preview stay refused.
                driver.AllowPreviewMode = false;
                Assert.False(driver.PreviewMode);
                driver.PreviewMode = true;
                Assert.False(driver.PreviewMode);
            }
        }

        // Job 16: 4 sphere parts of 1024 faces at material weight 5, seen from z = 2 (coverage about 0.483).
        [Fact]
        public void ComplexityWeighsPolygonsAndCoverage()
        {
            using (var module = new ModuleHost())
            {
                // The default model set supplies four 1024-face parts. Worked number: 4 * 1024 * 5
                // = 20480, and log2(2.048) / 8.7123 * 0.5 ≈ 0.0593539. This is multiplied by the
                // coverage of about 0.483 at z = 2.
                PlaceCamera(module, 2f);
                var value = module.Get<IViewComplexityHeuristicAnalyzer>().EstimateCurrentViewComplexity();
                Assert.Equal(0.0593539 * 0.4827975, value, 5);
            }
        }

        // Job 16: faces and strips (N - 2) summed, meshless parts skipped, and the 10000 floor.
        [Fact]
        public void ComplexityCountsFacesAndStripsAboveTheFloor()
        {
            using (var module = new ModuleHost())
            {
                // A turntable camera fixes coverage at 1, so the result is the geometric term
                // alone. The null material gives the base weight 5.
                PlaceCamera(module, 10f, CameraTypes.TurntableCamera);
                var analyzer = module.Get<IViewComplexityHeuristicAnalyzer>();
                var part = UseSinglePart(module, FacesMesh(4000), null);
                var model = module.Currents.CurrentModelSet.Models[0];
                var strip = new InventoryPartDataModel { Name = "strip" };
                module.Meshes.SetValue(strip, new MeshWrapper(FacesMesh(0, 2002)));
                model.Parts.Add(new PartDataModel { Name = "strip", InventoryPart = strip });
                // The part with no inventory part, and the one whose inventory part has no stored
                // mesh, must add nothing and must not throw.
                model.Parts.Add(new PartDataModel { Name = "none" });
                model.Parts.Add(new PartDataModel { Name = "unstored", InventoryPart = new InventoryPartDataModel() });
                // (4000 + 2000) * 5 = 30000 = 3 * 10000.
                Assert.Equal(Math.Log(3, 2) / Span * 0.5, analyzer.EstimateCurrentViewComplexity(), 5);

                // 100 faces * 5 = 500 is below the 10000 floor, and the result is exactly 0 rather
                // than a negative logarithm.
                module.Meshes.SetValue(part.InventoryPart, new MeshWrapper(FacesMesh(100)));
                model.Parts.Remove(model.Parts.Single(p => p.Name == "strip"));
                Assert.Equal(0f, analyzer.EstimateCurrentViewComplexity());
                // 2100 * 5 = 10500, which gives log2(1.05) / Span * 0.5 ≈ 0.0020.
                module.Meshes.SetValue(part.InventoryPart, new MeshWrapper(FacesMesh(2100)));
                Assert.Equal(Math.Log(1.05, 2) / Span * 0.5, analyzer.EstimateCurrentViewComplexity(), 5);
            }
        }

        // Job 16: each map and material type adds its own weight to the base 5.
        [Fact]
        public void ComplexityWeighsMaterialFeatures()
        {
            // One texture instance is reused everywhere, because only the presence of a map
            // affects the weight.
            var texture = new InventoryTextureDataModel();
            Tuple<Action<InventoryMaterialDataModel>, double>[] cases =
            {
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.Material = new ColorMaterial(), 5),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.DiffuseMap = texture, 6),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.SpecularMap = texture, 6),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.TransparencyMap = texture, 7),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.AnisotropicMap = texture, 6),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.BumpMap = texture, 7),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => { m.BumpMap = texture; m.BumpAsDisplacement = true; }, 17),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.BumpAsDisplacement = true, 5),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.Material = new MetallicPaintMaterial(), 6),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.Material = new GenericMaterial(), 6),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.Material = new GlassMaterial(), 6),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.Material = new ThinFilmMaterial(), 6),
                Tuple.Create<Action<InventoryMaterialDataModel>, double>(m => m.Material = new SubsurfaceMaterial(), 13),
            };
            using (var module = new ModuleHost())
            {
                PlaceCamera(module, 10f, CameraTypes.TurntableCamera);
                var analyzer = module.Get<IViewComplexityHeuristicAnalyzer>();
                // 10000 faces: the result is log2(weight) / Span * 0.5, so the weight can be read back.
                var part = UseSinglePart(module, FacesMesh(10000), null);
                // With 10000 faces the load divided by 10000 equals the weight, so weight =
                // 2^(value * 2 * Span). For example, weight 5 corresponds to value ≈ 2.3219 /
                // 8.7123 * 0.5 ≈ 0.1333.
                Func<double> weight = () => Math.Pow(2, analyzer.EstimateCurrentViewComplexity() * 2 * Span);
                Assert.Equal(5, weight(), 3);
                foreach (var c in cases)
                {
                    // Each case gets a fresh material so weights from earlier cases do not add up.
                    // Expected increments: diffuse, specular and anisotropic maps add 1 each,
                    // transparency adds 2 and bump adds 2. Bump as displacement adds 12 but only
                    // when a bump map is present. The listed paint, generic, glass and thin-film
                    // types add 1 each, and subsurface adds 8.
                    var material = new InventoryMaterialDataModel();
                    c.Item1(material);
                    part.Material = material;
                    Assert.Equal(c.Item2, weight(), 3);
                }
            }
        }

        // Job 16: coverage clamps to [0.2, 1]; turntable or missing camera count as full coverage.
        [Fact]
        public void ComplexityCoverageClampsAndCameraBranches()
        {
            using (var module = new ModuleHost())
            {
                var analyzer = module.Get<IViewComplexityHeuristicAnalyzer>();
                const double geometric = 0.0593539;
                // At z = 10 in perspective the raw coverage falls below 0.2 and is raised to 0.2.
                // At z = 0.5 it exceeds 1 and is capped at 1.
                PlaceCamera(module, 10f);
                Assert.Equal(geometric * 0.2, analyzer.EstimateCurrentViewComplexity(), 5);
                PlaceCamera(module, 0.5f);
                Assert.Equal(geometric, analyzer.EstimateCurrentViewComplexity(), 5);
                PlaceCamera(module, 10f, CameraTypes.TurntableCamera);
                Assert.Equal(geometric, analyzer.EstimateCurrentViewComplexity(), 5);
                // With no current camera, coverage falls back to 1, the same as the turntable
                // case.
                module.Currents.CurrentCamera = null;
                Assert.Equal(geometric, analyzer.EstimateCurrentViewComplexity(), 5);
            }
        }

        // Job 17: an absolute file URI gives back the local path, spaces unescaped.
        [Fact]
        public void TexturePathOfAbsoluteUriIsTheLocalPath()
        {
            // The directory and file names contain spaces, which new Uri escapes as %20.
            // GetImagePath must return the original local path with the spaces.
            var path = Path.Combine(Path.GetTempPath(), "tex dir", "my tex.png");
            var texture = new InventoryTextureDataModel { AssetHandle = new UriImageHandle { Uri = new Uri(path) } };
            Assert.Equal(path, texture.GetImagePath());
        }

        // Job 17: relative URIs are unescaped as written; non-URI or missing handles give null.
        [Fact]
        public void TexturePathOfRelativeAndNonUriHandles()
        {
            // A relative URI keeps its escaped text, and GetImagePath is expected to unescape %20
            // to a space.
            var relative = new InventoryTextureDataModel { AssetHandle = new UriImageHandle { Uri = new Uri("maps/my%20tex.png", UriKind.Relative) } };
            Assert.Equal("maps/my tex.png", relative.GetImagePath());
            // A handle that is not a UriImageHandle yields null for both the URI and the path, as
            // does a texture with no AssetHandle at all.
            var plain = new InventoryTextureDataModel { AssetHandle = new ImageHandle() };
            Assert.Null(plain.GetImageUri());
            Assert.Null(plain.GetImagePath());
            Assert.Null(new InventoryTextureDataModel().GetImagePath());
        }
    }
}
