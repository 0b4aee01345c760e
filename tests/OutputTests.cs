/*
 * Tests the viewer's output path: the output render driver and its targets over a started viewport
 * session, the composer that turns render target canvases into images, and the output helper's
 * byte swaps and file naming. OutputRender builds the driver in the order it needs: session
 * started, settings and viewport size set, targets initialised, then the driver over them. Helpers
 * create targets through the renderer api manager and fill canvases by writing per-pixel values
 * into native memory. Others read BGRA bytes or half floats back from composed images by row-major
 * offset. Composed images hold rows in reverse of the target, so expected rows are flipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Daldarix.Common.Base.Maths;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Image;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Offline;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Exchange.Imaging.Types;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.Drawing.Viewer.Render;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Xunit;
using Image = Daldarix.Exchange.Imaging.Types.Image;

namespace Daldarix.Raytrace.Drawing.Viewer.Tests
{
    public class OutputTests
    {
        // The output render as the host sets it up (example/Program.cs) over a started viewport session.
        private sealed class OutputRender : IDisposable
        {
            /// <summary>
            /// The module is a field initializer, so it exists before the constructor body asks it
            /// for the viewport manager.
            /// </summary>
            public readonly ModuleHost Module = new ModuleHost();
            public readonly OutputSettings Settings;
            public readonly RenderViewportInformation Viewport = new RenderViewportInformation();
            public readonly OutputRenderTargets Targets;
            public readonly OutputRenderDriver Driver;

            /// <summary>
            /// Defaults give eight frames, no quality constraint and a 32 by 16 viewport.
            /// </summary>
            public OutputRender(RefineUntils refineUntil, int frameCount = 8, double quality = 0, int width = 32, int height = 16)
            {
                var session = Module.Get<IRenderViewportManager>();
                session.Initialize(true);
                session.InitializeViewportRendering();
                Settings = new OutputSettings { RefineUntil = refineUntil, FrameCount = frameCount, QualityConstraint = quality };
                // The targets read the viewport size when they are initialised, as the target test
                // below shows, so the size has to be set before Targets.Initialize.
                Viewport.SetCurrentSize(new Int2(width, height));
                Targets = new OutputRenderTargets(Module.Get<ICopiedRenderTargetProvider>(), Module.Get<IRendererApiProvider>(), Viewport);
                // Passing false asks for a non-HDR target, which the first test checks through
                // IsHdr.
                Targets.Initialize(false);
                Driver = new OutputRenderDriver(Settings, Module.Get<IRendererApiProvider>(), Targets, Module.Get<IRenderViewManager>());
            }

            public object Option(string name)
            {
                // Options live on the scene store node named by the view manager's OptionsName, so
                // this reads what the driver wrote there.
                var options = Module.Store.Get(Module.Get<IRenderViewManager>().OptionsName);
                return options.Attributes[name];
            }

            // The driver's renderer, to run passes synchronously since its own loop posts to the WPF dispatcher.
            public IRenderer Renderer => (IRenderer)typeof(OutputRenderDriver).GetField("renderer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Driver);

            public void Dispose()
            {
                // The targets are shut down while the module's host is still alive, before it is
                // disposed.
                Targets.Shutdown();
                Module.Dispose();
            }
        }

        /// <summary>
        /// Starts the renderer on demand, like ModuleHost.Store, then creates a target with HDR or
        /// default options and sizes it; width and height count pixels.
        /// </summary>
        private static IRenderTarget NewTarget(ModuleHost module, int width, int height, bool hdr)
        {
            var renderer = module.Get<IRendererApiManager>();
            if (!renderer.IsInitialized)
            {
                renderer.InitializeRenderer(false);
            }
            var target = renderer.RendererApi.CreateRenderTarget(hdr ? RenderTargetOptions.Hdr : RenderTargetOptions.Default);
            target.SetSize(width, height);
            return target;
        }

        /// <summary>
        /// Writes pixel(x, y) into every layer of one canvas at a row-major offset counted in
        /// channel elements, so the array length must match the canvas's channel count. Rgba8
        /// canvases take one byte per element, each float truncated by the byte cast; any other
        /// format takes four-byte floats, hence offset * 4. For an 8-wide float canvas with four
        /// channels, pixel (5, 2) starts at element (2*8+5)*4 = 84, byte 336.
        /// </summary>
        private static void Fill(IRenderTarget target, int canvas, Func<int, int, float[]> pixel)
        {
            for (var layer = 0; layer < target.GetLayerCount(canvas); layer++)
            {
                var format = target.GetPixelFormat(canvas);
                for (var y = 0; y < target.Height; y++)
                {
                    for (var x = 0; x < target.Width; x++)
                    {
                        var values = pixel(x, y);
                        var offset = (y * target.Width + x) * values.Length;
                        if (format == PixelFormats.Rgba8)
                        {
                            Marshal.Copy(values.Select(v => (byte)v).ToArray(), 0, IntPtr.Add(target.GetData(canvas, layer), offset), values.Length);
                        }
                        else
                        {
                            Marshal.Copy(values, 0, IntPtr.Add(target.GetData(canvas, layer), offset * 4), values.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Four bytes per pixel in image row order; callers pass the image row, which is h - 1 - y
        /// for target row y. For a 40-wide image, x 10 and row 17 start at byte (17*40+10)*4 =
        /// 2760.
        /// </summary>
        private static byte[] Bgra(Image image, int x, int row)
        {
            var i = (row * image.Width + x) * 4;
            return image.PrimaryImageBuffer.PixelData.Skip(i).Take(4).ToArray();
        }

        /// <summary>
        /// Eight bytes per pixel, read as four two-byte half floats in channel order.
        /// </summary>
        private static float[] Half(Image image, int x, int row)
        {
            var i = (row * image.Width + x) * 8;
            return Enumerable.Range(0, 4).Select(k => BitConverterHalf.ToSingle(image.PrimaryImageBuffer.PixelData, i + 2 * k)).ToArray();
        }

        /// <summary>
        /// Expected bytes go through the same Colors.FloatToByte conversion instead of hand
        /// rounding.
        /// </summary>
        private static byte B(float v) => Colors.FloatToByte(v);

        // Job 12: Initialize writes the iteration-mode render options into the viewport scene's options node.
        [Fact]
        public void OutputRenderInitializeWritesIterationOptionsIntoTheViewportOptions()
        {
            // Quality 0.3 is given in Iteration mode to show it does not reach the error
            // threshold, which stays 0.
            using (var output = new OutputRender(RefineUntils.Iteration, quality: 0.3))
            {
                output.Driver.Initialize();
                Assert.Equal(0.0, Convert.ToDouble(output.Option("iray_progressive_error_threshold")));
                Assert.Equal(10, output.Option("iray_frames_per_progression_step"));
                Assert.Equal(true, output.Option("iray_post_filter"));
                // The target takes the 32 by 16 viewport size.
                Assert.Equal(new[] { 32, 16 }, new[] { output.Targets.Target.Width, output.Targets.Target.Height });
                Assert.False(output.Targets.Target.IsHdr);
                // After Initialize the driver is paused with no frames rendered and a completion
                // of 0.
                Assert.True(output.Driver.IsPaused);
                Assert.Equal(0, output.Driver.GetRenderedFrameCount());
                Assert.Equal(0.0, output.Driver.EstimateCompletionPercentage());
                output.Driver.Shutdown();
            }
        }

        // Only Error mode hands the quality constraint to the renderer, at Initialize and on update.
        [Fact]
        public void ErrorModeWritesTheQualityThresholdAndOtherModesKeepZero()
        {
            using (var output = new OutputRender(RefineUntils.Error, quality: 0.25))
            {
                output.Driver.Initialize();
                // Compared to six decimal places, so a value stored with less precision still
                // matches.
                Assert.Equal(0.25, Convert.ToDouble(output.Option("iray_progressive_error_threshold")), 6);
                output.Settings.QualityConstraint = 0.05;
                // The driver rereads QualityConstraint from the settings object it was built with,
                // so changing the shared settings and calling the update is enough.
                output.Driver.UpdateIrayErrorThreshhold();
                Assert.Equal(0.05, Convert.ToDouble(output.Option("iray_progressive_error_threshold")), 6);
                output.Driver.Shutdown();
            }
            // In Time mode the same update leaves the threshold at 0 despite the new constraint.
            using (var output = new OutputRender(RefineUntils.Time, quality: 0.25))
            {
                output.Driver.Initialize();
                output.Settings.QualityConstraint = 0.05;
                output.Driver.UpdateIrayErrorThreshhold();
                Assert.Equal(0.0, Convert.ToDouble(output.Option("iray_progressive_error_threshold")));
                output.Driver.Shutdown();
            }
        }

        // Completion is the renderer's iterations over the frame count as a fraction; time counts nothing before the first Unpause; Error mode has no estimate.
        [Fact]
        public void CompletionEstimateFollowsTheRefineMode()
        {
            using (var output = new OutputRender(RefineUntils.Iteration, frameCount: 8))
            {
                output.Driver.Initialize();
                // Three passes run synchronously through the driver's renderer; with eight frames
                // the estimate is 3 / 8 = 0.375.
                output.Renderer.Render(output.Targets.Target, false, 3);
                Assert.Equal(3, output.Driver.GetRenderedFrameCount());
                Assert.Equal(0.375, output.Driver.EstimateCompletionPercentage(), 6);
                output.Driver.Shutdown();
            }
            using (var output = new OutputRender(RefineUntils.Time))
            {
                // The time budget is set before Initialize; with no Unpause yet, elapsed time and
                // completion both stay zero.
                output.Settings.TimeSpan = TimeSpan.FromMinutes(1);
                output.Driver.Initialize();
                Assert.Equal(TimeSpan.Zero, output.Driver.GetElapsedRenderingTime());
                Assert.Equal(0.0, output.Driver.EstimateCompletionPercentage());
                output.Driver.Shutdown();
            }
            using (var output = new OutputRender(RefineUntils.Error))
            {
                output.Driver.Initialize();
                // Error mode gives no estimate and throws NotImplementedException.
                Assert.Throws<NotImplementedException>(() => output.Driver.EstimateCompletionPercentage());
                output.Driver.Shutdown();
            }
        }

        // A nested Pause/Unpause in the initial paused state neither starts rendering nor reports a pause change.
        [Fact]
        public void NestedPauseBeforeTheFirstUnpauseStaysPaused()
        {
            using (var output = new OutputRender(RefineUntils.Time))
            {
                output.Driver.Initialize();
                var changes = 0;
                // The handler is attached after Initialize, so only the pause calls below can
                // count.
                output.Driver.IsPausedChanged += (s, e) => changes++;
                // Two pauses then two unpauses, all from the initial paused state, are expected to
                // leave the driver paused, raise no change and accumulate no time.
                output.Driver.Pause();
                output.Driver.Pause();
                output.Driver.Unpause();
                output.Driver.Unpause();
                Assert.True(output.Driver.IsPaused);
                Assert.Equal(0, changes);
                Assert.Equal(TimeSpan.Zero, output.Driver.GetElapsedRenderingTime());
                output.Driver.Shutdown();
            }
        }

        // Output targets: HDR on request, size read at Initialize, the old target disposed on re-Initialize, CopyFrame into the copied target, none after Shutdown.
        [Fact]
        public void OutputTargetsFollowTheViewportSizeAndCopyFrames()
        {
            using (var output = new OutputRender(RefineUntils.Iteration))
            {
                var first = output.Targets.Target;
                // Changing the viewport size alone leaves the current target at 32 wide; only the
                // next Initialize reads it.
                output.Viewport.SetCurrentSize(new Int2(8, 4));
                Assert.Equal(32, first.Width);
                // Re-initialising with true builds a new HDR target at 8 by 4; the old target
                // reporting width 0 is taken as the sign it was disposed.
                output.Targets.Initialize(true);
                var target = output.Targets.Target;
                Assert.NotSame(first, target);
                Assert.Equal(0, first.Width);
                Assert.True(target.IsHdr);
                Assert.Equal(new[] { 8, 4 }, new[] { target.Width, target.Height });

                // Float pixels (x + 0.5, y, 0, 1), so each pixel's position can be read back from
                // its values.
                Fill(target, 0, (x, y) => new[] { x + 0.5f, y, 0f, 1f });
                output.Targets.CopyFrame();
                var copied = output.Targets.CopiedTarget;
                // CopyFrame fills the copied buffer but leaves its FrameCount at 0.
                Assert.Equal(0, copied.FrameCount);
                var pixel = new float[4];
                // Sixteen bytes per float pixel; pixel (5, 2) of the 8-wide buffer starts at
                // (2*8+5)*16 = 336 and holds 5.5, 2, 0, 1, the copy keeping rows in target order.
                Marshal.Copy(IntPtr.Add(copied.RenderTargetBuffer.GetData(0, 0), (2 * 8 + 5) * 16), pixel, 0, 4);
                Assert.Equal(new[] { 5.5f, 2f, 0f, 1f }, pixel);

                // After Shutdown the target is gone and the last one disposed; CopyFrame then does
                // nothing and does not throw.
                output.Targets.Shutdown();
                Assert.Null(output.Targets.Target);
                Assert.Equal(0, target.Width);
                output.Targets.CopyFrame();
                Assert.Equal(0, copied.FrameCount);
            }
        }

        // Job 13: composing a tile of an 8-bit target converts each canvas (RB order, row flip, gray, per-tile depth) and writes only the tile.
        [Fact]
        public void ComposeConvertsATileOfEachCanvasIntoEightBitImages()
        {
            using (var module = new ModuleHost())
            {
                // A 40 by 20 non-HDR target with all four canvases filled so each pixel's source
                // can be recognised.
                const int w = 40, h = 20;
                var target = NewTarget(module, w, h, false);
                // Beauty holds R = x, G = y, B = 7, A = 200.
                Fill(target, 0, (x, y) => new float[] { x, y, 7, 200 });
                Fill(target, 1, (x, y) => new[] { x / 64f, y / 32f, 0.5f });
                Fill(target, 2, (x, y) => new[] { (x + y) / 64f });
                // Depth is x + 2y, except the single pixel (12, 3) set to float.MaxValue as the
                // sky value.
                Fill(target, 3, (x, y) => new[] { x == 12 && y == 3 ? float.MaxValue : x + 2f * y });
                ((WatermarkImage)module.Get<IWatermarkImage>()).Watermark = null;
                var composer = new RenderOutputComposer(module.Get<IWatermarkImage>());

                // The tile spans x 10 to 29 and y 2 to 6; the upper corner is exclusive, as the
                // inside test below uses.
                composer.Compose(target, new Int2(10, 2), new Int2(30, 7));

                // One pixel data entry per canvas, in target canvas order, each with a single
                // image since the target is not stereo.
                Assert.Equal(new[] { RenderLayers.Beauty, RenderLayers.Irradiance, RenderLayers.AmbientOcclusion, RenderLayers.Depth },
                    Enumerable.Range(0, 4).Select(i => composer.PixelDataList[i].RenderLayer).ToArray());
                var images = Enumerable.Range(0, 4).Select(i => Assert.Single(composer.PixelDataList[i].Layers)).ToArray();
                // An 8-bit target yields Single-format images of BGRA bytes.
                Assert.All(images, i => Assert.Equal(ImageBufferFormat.Single, i.PrimaryImageBuffer.Format));
                // Depth range of the tile: 10 + 2*2 = 14 to 29 + 2*6 = 41, the sky value left out.
                for (var y = 0; y < h; y++)
                {
                    for (var x = 0; x < w; x++)
                    {
                        // Target row y lands in image row h - 1 - y.
                        var row = h - 1 - y;
                        var inside = x >= 10 && x < 30 && y >= 2 && y < 7;
                        // Beauty comes out as B, G, R, A, that is 7, y, x, 200, and everything
                        // outside the tile stays zero.
                        Assert.Equal(inside ? new byte[] { 7, (byte)y, (byte)x, 200 } : new byte[4], Bgra(images[0], x, row));
                        // Irradiance keeps its three channels in swapped order with alpha set to
                        // 255.
                        Assert.Equal(inside ? new byte[] { B(0.5f), B(y / 32f), B(x / 64f), 255 } : new byte[4], Bgra(images[1], x, row));
                        var ao = B((x + y) / 64f);
                        // Ambient occlusion's single value is repeated into the three colour
                        // channels.
                        Assert.Equal(inside ? new byte[] { ao, ao, ao, 255 } : new byte[4], Bgra(images[2], x, row));
                        // Depth maps (d - 14) / 27; pixel (20, 4) has d = 28 and gives B(14/27),
                        // about 0.52, while the sky pixel becomes 255.
                        var depth = x == 12 && y == 3 ? (byte)255 : B((x + 2f * y - 14f) * (1f / 27f));
                        Assert.Equal(inside ? new byte[] { depth, depth, depth, 255 } : new byte[4], Bgra(images[3], x, row));
                    }
                }
            }
        }

        // Depth is normalised per tile: a second tile gets its own range, and a spread of 0.1 or less is only shifted.
        [Fact]
        public void DepthIsNormalisedOnEachTilesOwnRange()
        {
            using (var module = new ModuleHost())
            {
                var target = NewTarget(module, 8, 4, false);
                // The first tile below covers target rows 0 and 1, depths 100 to 170; the second
                // covers rows 2 and 3, depths 5 to 5.07.
                Fill(target, 3, (x, y) => new[] { Depth(x, y) });
                ((WatermarkImage)module.Get<IWatermarkImage>()).Watermark = null;
                var composer = new RenderOutputComposer(module.Get<IWatermarkImage>());
                composer.Compose(target, new Int2(0, 0), new Int2(8, 2));
                composer.Compose(target, new Int2(0, 2), new Int2(8, 4));
                var depth = composer.PixelDataList[3].Layers[0];
                for (var x = 0; x < 8; x++)
                {
                    // Target row 0 sits in image row 3 and maps over its tile's spread of 70; x 3
                    // has depth 130 and gives B(30/70).
                    Assert.Equal(B((Depth(x, 0) - 100f) * (1f / 70f)), Bgra(depth, x, 3)[0]);
                    // The second tile's spread is 0.07, so its values are only shifted by their
                    // minimum 5; x 7 gives B(0.07).
                    Assert.Equal(B(Depth(x, 3) - 5f), Bgra(depth, x, 0)[0]);
                }
            }
        }

        /// <summary>
        /// Rows 0 and 1 spread widely, rows 2 and 3 by under 0.1, so the two tiles take the two
        /// normalisation cases.
        /// </summary>
        private static float Depth(int x, int y) => y < 2 ? 100f + 10 * x : 5f + 0.01f * x;

        // An HDR target goes to half floats: colour and vector unclamped in RGBA order, scalar and depth clamped, alpha 1.
        [Fact]
        public void ComposeConvertsAnHdrTargetToHalfFloats()
        {
            using (var module = new ModuleHost())
            {
                // A 4 by 3 HDR target composes into half-float images.
                var target = NewTarget(module, 4, 3, true);
                Fill(target, 0, (x, y) => new[] { 2f, 0.5f, y, 0.25f });
                Fill(target, 1, (x, y) => new[] { 0.25f, 3f, y });
                // The scalar y - 0.5 runs from -0.5 to 1.5, so both clamp ends are reached.
                Fill(target, 2, (x, y) => new[] { y - 0.5f });
                // Depth is 1 + y with the sky value in row 2, leaving a range of 1 to 2.
                Fill(target, 3, (x, y) => new[] { y == 2 ? float.MaxValue : 1f + y });
                ((WatermarkImage)module.Get<IWatermarkImage>()).Watermark = null;
                var composer = new RenderOutputComposer(module.Get<IWatermarkImage>());
                composer.Compose(target, new Int2(0, 0), new Int2(4, 3));

                var images = Enumerable.Range(0, 4).Select(i => composer.PixelDataList[i].Layers[0]).ToArray();
                Assert.All(images, i => Assert.Equal(ImageBufferFormat.Float, i.PrimaryImageBuffer.Format));
                // Image row 2 is target row 0, so B is 0 and alpha 0.25 is kept unchanged.
                Assert.Equal(new[] { 2f, 0.5f, 0f, 0.25f }, Half(images[0], 1, 2));
                // Image row 0 is target row 2, so B is 2 and passes unclamped.
                Assert.Equal(new[] { 2f, 0.5f, 2f, 0.25f }, Half(images[0], 1, 0));
                // The vector keeps 0.25, 3, 1 and gains alpha 1.
                Assert.Equal(new[] { 0.25f, 3f, 1f, 1f }, Half(images[1], 3, 1));
                // -0.5 clamps to 0 and 1.5 clamps to 1.
                Assert.Equal(new[] { 0f, 0f, 0f, 1f }, Half(images[2], 0, 2));
                Assert.Equal(new[] { 1f, 1f, 1f, 1f }, Half(images[2], 0, 0));
                // Target row 0 has depth 1, the minimum, so 0; row 1 has depth 2, so (2 - 1) / 1 =
                // 1; the sky row also gives 1.
                Assert.Equal(new[] { 0f, 0f, 0f, 1f }, Half(images[3], 2, 2));
                Assert.Equal(new[] { 1f, 1f, 1f, 1f }, Half(images[3], 2, 1));
                Assert.Equal(new[] { 1f, 1f, 1f, 1f }, Half(images[3], 2, 0));
            }
        }

        // Images are kept while size and format hold, reallocated (content dropped) on a size or format change, one per stereo layer.
        [Fact]
        public void ComposeReallocatesOnlyOnASizeOrFormatChange()
        {
            using (var module = new ModuleHost())
            {
                var target = NewTarget(module, 8, 4, false);
                // The ambient occlusion canvas is all 1 at first, so kept pixels read 255.
                Fill(target, 2, (x, y) => new[] { 1f });
                ((WatermarkImage)module.Get<IWatermarkImage>()).Watermark = null;
                var composer = new RenderOutputComposer(module.Get<IWatermarkImage>());
                composer.Compose(target, new Int2(0, 0), new Int2(8, 4));
                var first = composer.PixelDataList[2].Layers[0];
                Fill(target, 2, (x, y) => new[] { 0f });
                // A left-half compose after refilling with 0 keeps the same image, leaves x 5 at
                // 255 from before and sets x 2 to 0.
                composer.Compose(target, new Int2(0, 0), new Int2(4, 4));
                Assert.Same(first, composer.PixelDataList[2].Layers[0]);
                Assert.Equal(255, Bgra(first, 5, 1)[0]);
                Assert.Equal(0, Bgra(first, 2, 1)[0]);

                // A new size makes a new 6 by 2 image; x 4 lies outside the 3-wide tile and reads
                // zero, so the old content is not carried over.
                target.SetSize(6, 2);
                Fill(target, 2, (x, y) => new[] { 1f });
                composer.Compose(target, new Int2(0, 0), new Int2(3, 2));
                var resized = composer.PixelDataList[2].Layers[0];
                Assert.Equal(new[] { 6, 2 }, new[] { resized.Width, resized.Height });
                Assert.Equal(new byte[4], Bgra(resized, 4, 0));
                Assert.Equal(255, Bgra(resized, 1, 0)[0]);

                // Switching to an HDR stereo target still gives four canvases, now two images
                // each, newly made in Float format.
                var hdr = NewTarget(module, 6, 2, true);
                hdr.Stereo = true;
                composer.Compose(hdr, new Int2(0, 0), new Int2(6, 2));
                Assert.Equal(4, composer.PixelDataList.Count);
                Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(2, composer.PixelDataList[i].Layers.Count));
                Assert.NotSame(resized, composer.PixelDataList[2].Layers[0]);
                Assert.Equal(ImageBufferFormat.Float, composer.PixelDataList[2].Layers[1].PrimaryImageBuffer.Format);
            }
        }

        // The watermark lands in the bottom-right corner of every canvas, scaled down to the image width when wider.
        [Theory]
        [InlineData(100, 40, 64, 16)]
        [InlineData(32, 20, 32, 8)]
        public void WatermarkIsAnchoredBottomRightAndScaledDown(int width, int height, int markWidth, int markHeight)
        {
            using (var module = new ModuleHost())
            {
                // The module's own watermark is kept here; the target is left unfilled, so only
                // the mark gives non-zero bytes.
                var target = NewTarget(module, width, height, false);
                var composer = new RenderOutputComposer(module.Get<IWatermarkImage>());
                composer.Compose(target, new Int2(0, 0), new Int2(width, height));
                foreach (var canvas in Enumerable.Range(0, 4).Select(i => composer.PixelDataList[i].Layers[0]))
                {
                    for (var row = 0; row < height; row++)
                    {
                        for (var x = 0; x < width; x++)
                        {
                            // The first data row shows a 64 by 16 mark placed unscaled; the second
                            // halves it to 32 by 8 to fit a 32-wide image, keeping its 4:1 ratio.
                            var marked = x >= width - markWidth && row >= height - markHeight;
                            Assert.Equal(marked ? 255 : 0, (int)Bgra(canvas, x, row)[0]);
                        }
                    }
                }
            }
        }

        // Composed tile by tile, over a region composed before, each pixel gets the half-transparent watermark once, as in one whole compose.
        [Fact]
        public void TiledComposeBlendsTheWatermarkOnce()
        {
            using (var module = new ModuleHost())
            {
                // A 4 by 4 mark with every byte 128, alpha included, so blending it twice would
                // give a different result from blending it once.
                var mark = new ImageBuffer(ImageBufferFormat.Single, 4, 4);
                for (var i = 0; i < mark.PixelData.Length; i++)
                {
                    mark.PixelData[i] = 128;
                }
                ((WatermarkImage)module.Get<IWatermarkImage>()).Watermark = new Image { PrimaryImageBuffer = mark };
                var target = NewTarget(module, 8, 4, false);
                var whole = new RenderOutputComposer(module.Get<IWatermarkImage>());
                whole.Compose(target, new Int2(0, 0), new Int2(8, 4));
                var tiled = new RenderOutputComposer(module.Get<IWatermarkImage>());
                // The right half is composed first, then the top and bottom halves cover it again;
                // the result must still equal the single whole compose.
                tiled.Compose(target, new Int2(4, 0), new Int2(8, 4));
                tiled.Compose(target, new Int2(0, 0), new Int2(8, 2));
                tiled.Compose(target, new Int2(0, 2), new Int2(8, 4));

                // The corner pixel must be non-zero, so the equality below does not compare two
                // blank images.
                Assert.NotEqual(new byte[4], Bgra(whole.PixelDataList[0].Layers[0], 7, 3));
                Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(whole.PixelDataList[i].Layers[0].PrimaryImageBuffer.PixelData,
                    tiled.PixelDataList[i].Layers[0].PrimaryImageBuffer.PixelData));
            }
        }

        // A 16-bit RGBA canvas already holds half floats: they are copied as they are, rows mirrored.
        [Fact]
        public void ComposeCopiesAHalfFloatCanvas()
        {
            using (var target = new HalfFloatTarget(3, 2))
            {
                // Twenty-four halves for 3 by 2 pixels of four channels, valued i / 4 in memory
                // order.
                var halves = Enumerable.Range(0, 24).SelectMany(i => BitConverterHalf.GetBytes(i / 4f)).ToArray();
                Marshal.Copy(halves, 0, target.GetData(0, 0), halves.Length);
                // A bare WatermarkImage with no mark; this test needs no module or renderer.
                var composer = new RenderOutputComposer(new WatermarkImage { Watermark = null });
                composer.Compose(target, new Int2(0, 0), new Int2(3, 2));

                var image = composer.PixelDataList[0].Layers[0];
                Assert.Equal(ImageBufferFormat.Float, image.PrimaryImageBuffer.Format);
                // Image row 1 is target row 0; pixel 1 holds halves 4 to 7, that is 1 to 1.75, in
                // unchanged channel order.
                Assert.Equal(new[] { 1f, 1.25f, 1.5f, 1.75f }, Half(image, 1, 1));
                // Image row 0 is target row 1; x 2 is pixel 5, halves 20 to 23.
                Assert.Equal(new[] { 5f, 5.25f, 5.5f, 5.75f }, Half(image, 2, 0));
            }
        }

        // One Beauty canvas of half-float RGBA pixels, as a renderer with 16-bit output hands it.
        private sealed class HalfFloatTarget : IRenderTarget
        {
            /// <summary>
            /// One block of width * height * 8 bytes, four two-byte halves per pixel, freed in
            /// Dispose.
            /// </summary>
            private readonly IntPtr data;

            public HalfFloatTarget(int width, int height)
            {
                Width = width;
                Height = height;
                data = Marshal.AllocHGlobal(width * height * 8);
            }

            public int Width { get; }
            public int Height { get; }
            public int Descaling { get; set; } = 1;
            public int DescaledWidth => Width;
            public int DescaledHeight => Height;
            public bool Stereo { get; set; }
            public bool IsHdr => true;
            public bool ToonEnabled { get; set; }
            public RenderLayers ToonBaseCanvas { get; set; }
            public Color4 ToonEdgeColor { get; set; }
            public float ToonDetailLevel { get; set; }
            public int CanvasCount => 1;
            public RenderLayers ActiveCanvas { get; set; }
            public int ActiveCanvasIndex => 0;
            /// <summary>
            /// The size is fixed at construction; SetSize throws NotSupportedException.
            /// </summary>
            public void SetSize(int width, int height) => throw new NotSupportedException();
            public RenderLayers Canvas(int canvasIndex) => RenderLayers.Beauty;
            public int GetLayerCount(int canvasIndex) => 1;
            public PixelFormats GetPixelFormat(int canvasIndex) => PixelFormats.Rgba16;
            /// <summary>
            /// Every canvas and layer index returns the same block, matching the single canvas with
            /// a single layer.
            /// </summary>
            public IntPtr GetData(int canvasIndex, int layerIndex) => data;
            public void Dispose() => Marshal.FreeHGlobal(data);
        }

        // ModifyPixels edits exactly the pixels composed from the same tile, and rejects an upper corner outside the image.
        [Fact]
        public void ModifyPixelsEditsTheComposedTileAndChecksBounds()
        {
            using (var module = new ModuleHost())
            {
                var target = NewTarget(module, 8, 6, false);
                ((WatermarkImage)module.Get<IWatermarkImage>()).Watermark = null;
                var composer = new RenderOutputComposer(module.Get<IWatermarkImage>());
                composer.Compose(target, new Int2(0, 0), new Int2(8, 6));
                // The region runs from (1, 1) up to but not including (4, 3), in target
                // coordinates, painted red.
                composer.ModifyPixels(new Int2(1, 1), new Int2(4, 3), c => new Color4(1f, 0f, 0f, 1f));
                var beauty = composer.PixelDataList[0].Layers[0];
                for (var y = 0; y < 6; y++)
                {
                    for (var x = 0; x < 8; x++)
                    {
                        var inside = x >= 1 && x < 4 && y >= 1 && y < 3;
                        // Red shows as B, G, R, A bytes 0, 0, 255, 255, in the flipped image row 5
                        // - y.
                        Assert.Equal(inside ? new byte[] { 0, 0, 255, 255 } : new byte[4], Bgra(beauty, x, 5 - y));
                    }
                }
                // An upper corner of 9 past the width of 8, or 7 past the height of 6, throws
                // ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => composer.ModifyPixels(new Int2(0, 0), new Int2(9, 6), c => c));
                Assert.Throws<ArgumentOutOfRangeException>(() => composer.ModifyPixels(new Int2(0, 0), new Int2(8, 7), c => c));
            }
        }

        // Job 14: the Beauty canvas is read out with R and B swapped, rows reversed (odd middle row too) and alpha made opaque; the plain swap keeps rows and alpha.
        [Fact]
        public void OutputHelperSwapsRedBlueAndFlipsTheRenderedRows()
        {
            using (var module = new ModuleHost())
            {
                var target = NewTarget(module, 2, 3, false);
                // A 2 by 3 target with R = 10y + x, G = 100 + y, B = 200 + x, A = 7.
                Fill(target, 0, (x, y) => new float[] { 10 * y + x, 100 + y, 200 + x, 7 });
                var swapped = ImageOutputHelper.ConvertIntPtrToBytesAndFlipRB(target);
                // Rows stay in target order with R and B swapped; pixel (0, 0) gives 200, 100, 0,
                // 7.
                Assert.Equal(new byte[] { 200, 100, 0, 7, 201, 100, 1, 7, 200, 101, 10, 7, 201, 101, 11, 7, 200, 102, 20, 7, 201, 102, 21, 7 }, swapped);
                var flipped = ImageOutputHelper.ConvertIntPtrToBytesAndFlipVerticallyAndSwapRBAndMakeOpaque(target);
                // Rows come out 2, 1, 0, the middle row staying in place, with R and B swapped and
                // every alpha 255.
                Assert.Equal(new byte[] { 200, 102, 20, 255, 201, 102, 21, 255, 200, 101, 10, 255, 201, 101, 11, 255, 200, 100, 0, 255, 201, 100, 1, 255 }, flipped);
            }
        }

        // The next file name is one past the highest number before any underscore, at least 2, or the bare prefix in an empty folder.
        [Fact]
        public void NextOutputFilenameCountsPastTheHighestNumber()
        {
            var folder = Path.Combine(Path.GetTempPath(), "viewer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // In an empty folder the bare prefix plus extension is returned.
                Assert.Equal(Path.Combine(folder, "img.png"), ImageOutputHelper.GetNextAvailableOutputFilename(folder, "img", ".png"));
                File.WriteAllText(Path.Combine(folder, "img.png"), "");
                // Once "img.png" exists the numbering starts at 2.
                Assert.Equal(Path.Combine(folder, "img 2.png"), ImageOutputHelper.GetNextAvailableOutputFilename(folder, "img", ".png"));
                // "img 7_beauty.png" counts as 7 by the digits before its underscore, "img
                // 12x.png" is not a number and "other 40.png" has another prefix, so the highest
                // is 7 and the next is 8.
                foreach (var name in new[] { "img 3.png", "img 7_beauty.png", "img 12x.png", "other 40.png" })
                {
                    File.WriteAllText(Path.Combine(folder, name), "");
                }
                Assert.Equal(Path.Combine(folder, "img 8.png"), ImageOutputHelper.GetNextAvailableOutputFilename(folder, "img", ".png"));
            }
            finally
            {
                // The folder is removed in finally, so a failed assert still cleans up.
                Directory.Delete(folder, true);
            }
        }
    }
}
