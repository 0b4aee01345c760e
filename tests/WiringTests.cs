/*
 * Checks that the test host's container maps the viewer module's interfaces to the expected
 * concrete types, that three interface pairs each resolve to one shared instance, and that copied
 * render target providers come back as separate objects once the renderer is initialized.
 */
using Daldarix.Raytrace.Drawing.Viewer.Drawing;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.Drawing.Viewer.View;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Xunit;

namespace Daldarix.Raytrace.Drawing.Viewer.Tests
{
    public class WiringTests
    {
        [Fact]
        public void ContainerBuildsTheModuleFromTheContextInterfaces()
        {
            using (var module = new ModuleHost())
            {
                Assert.IsType<RenderViewportManager>(module.Get<IRenderViewportManager>());
                Assert.IsType<RenderDrawingToolkit>(module.Get<IRenderDrawingToolkit>());
                Assert.IsType<ViewComplexityHeuristicAnalyzer>(module.Get<IViewComplexityHeuristicAnalyzer>());
                // The test expects one object to serve both interfaces, so resolving either must
                // return the same instance.
                Assert.Same(module.Get<IRenderTargets>(), module.Get<IViewportInformation>());
                Assert.Same(module.Get<IViewportTransactor>(), module.Get<ITransactor>());
                Assert.Same(module.Get<IRenderViewManager>(), module.Get<ISceneSetupNamesSource>());
                // A copier binds to the renderer, which the session starts first.
                module.Get<IRendererApiManager>().InitializeRenderer(false);
                // Two resolutions must give distinct copiers, so each request builds a fresh one.
                Assert.NotSame(module.Get<ICopiedRenderTargetProvider>(), module.Get<ICopiedRenderTargetProvider>());
            }
        }
    }
}
