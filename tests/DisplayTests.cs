/*
 * Checks how frames from the renderer's targets become Direct3D textures and drawables. Each test
 * builds a fresh ModuleHost, sizes and initialises the render targets through Targets, writes
 * pixel data straight into the normal-mode target, and calls Copy to hand it over as a new frame.
 * A texture asset then uploads that frame with BuildTexture and binds it with ActivateTexture, and
 * Texels reads back what is bound. The later tests build drawing strategies through Display or the
 * bridge context and inspect the world and selection passes they fill for a 640 by 480 viewport.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Daldarix.Common.Asset.Direct3DWrapper;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.DataModel.Selections;
using Daldarix.Common.Graphics.Material;
using Daldarix.Common.Image;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Exchange.Imaging.Types;
using Daldarix.Raytrace.Drawing.Viewer.Drawing;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.UDrive.Drawing.Context;
using Daldarix.UDrive.Drawing.Interfaces;
using Daldarix.UDrive.Drawing.Low;
using Daldarix.UDrive.Drawing.Manage;
using Daldarix.UDrive.Drawing.Pass;
using Daldarix.UDrive.ProjectDrawing;
using Daldarix.UDrive.ProjectDrawing.Interfaces;
using SlimDX.Direct3D11;
using Xunit;

namespace Daldarix.Raytrace.Drawing.Viewer.Tests
{
    public class DisplayTests
    {
        /// <summary>
        /// Depth value for a pixel with no hit; the depth test expects it to come out as 255 and to
        /// be left out when the nearest and farthest finite hits are found.
        /// </summary>
        private const float Sky = float.MaxValue;

        // Job 8: a Beauty (Rgb_8) frame lands byte for byte in the texture bound at the given slot, with its sampler.
        [Fact]
        public void BeautyFrameIsUploadedAndBound()
        {
            using (var module = new ModuleHost())
            {
                var targets = Targets(module, 2, 2);
                // Sixteen distinct bytes 1 to 16, four for each of the 2 by 2 pixels, so any
                // reordered or lost byte shows up in the read-back.
                var pixels = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
                Marshal.Copy(pixels, 0, targets.NormalModeTarget.GetData(0, 0), pixels.Length);
                Copy(targets);
                var device = Device(module);

                // The texture goes to shader slot 3 and its sampler to sampler slot 5, so the
                // asserts below read those two slots rather than slot 0.
                var asset = targets.GetTextureAsset(0, 0);
                asset.BuildTexture(device);
                asset.ActivateTexture(device, 3, 5);

                Assert.Equal(pixels, Texels(device, 3));
                var sampler = device.ImmediateContext.PixelShader.GetSamplers(5, 1)[0].Description;
                Assert.Equal(Filter.MinMagLinearMipPoint, sampler.Filter);
                Assert.Equal(TextureAddressMode.Wrap, sampler.AddressV);
                Assert.Equal(-1f, sampler.MipLodBias);
                Assert.True(asset.IsUsableTexture());
                // The asset records the frame it uploaded, here the one made by the single Copy
                // above.
                Assert.Equal(0, asset.CurrentFrameCount);

                // Activating again binds the sampler state built the first time.
                var bound = device.ImmediateContext.PixelShader.GetSamplers(5, 1)[0];
                asset.ActivateTexture(device, 3, 5);
                Assert.Same(bound, device.ImmediateContext.PixelShader.GetSamplers(5, 1)[0]);
            }
        }

        // Job 8: Rgb_8 is copied and Vector3/Scalar floats become clamped bytes with opaque alpha, rows at the padded pitch of a power-of-two texture.
        [Fact]
        public void CanvasesAreConvertedIntoPaddedTexture()
        {
            using (var module = new ModuleHost())
            {
                // Forcing power-of-two textures pads the 3 by 2 frame into a 4 by 4 texture: 16
                // texels of 4 bytes, the 64 bytes expected below.
                module.Get<IGlobalDrawingSettings>().ForcePow2Textures = true;
                var targets = Targets(module, 3, 2);
                // Each value pairs with the byte below it: scaling by 255 and truncating gives
                // 0.25 to 63, 0.5 to 127 and 0.75 to 191, while 2 clamps to 255 and -1 to 0.
                var values = new[] { 0f, 0.25f, 0.5f, 0.75f, 2f, -1f };
                var bytes = new byte[] { 0, 63, 127, 191, 255, 0 };
                Marshal.Copy(Enumerable.Range(1, 24).Select(i => (byte)i).ToArray(), 0, targets.NormalModeTarget.GetData(0, 0), 24);
                // Canvas 1 takes three floats a pixel, the test value followed by 0.5 and 0;
                // canvas 2 takes one float a pixel.
                Marshal.Copy(values.SelectMany(v => new[] { v, 0.5f, 0f }).ToArray(), 0, targets.NormalModeTarget.GetData(1, 0), 18);
                Marshal.Copy(values, 0, targets.NormalModeTarget.GetData(2, 0), 6);
                Copy(targets);
                var device = Device(module);

                for (var canvas = 0; canvas <= 2; canvas++)
                {
                    var asset = targets.GetTextureAsset(canvas, 0);
                    asset.BuildTexture(device);
                    asset.ActivateTexture(device, 0, 0);
                    var expected = new byte[64];
                    for (var i = 0; i < 6; i++)
                    {
                        var q = bytes[i];
                        // Canvas 0 bytes pass through unchanged; canvas 1 turns 0.5 into 127 and 0
                        // into 0 and adds alpha 255; canvas 2 repeats its single value in red,
                        // green and blue with alpha 255.
                        var texel = canvas == 0 ? new[] { (byte)(4 * i + 1), (byte)(4 * i + 2), (byte)(4 * i + 3), (byte)(4 * i + 4) }
                            : canvas == 1 ? new byte[] { q, 127, 0, 255 } : new byte[] { q, q, q, 255 };
                        // Pixel i of the 3-wide frame lands at row i / 3 and column i % 3, with 16
                        // bytes a padded row and 4 a texel; pixel 4, for example, goes to offset
                        // 16 + 4 = 20.
                        Array.Copy(texel, 0, expected, (i / 3) * 16 + (i % 3) * 4, 4);
                    }
                    Assert.Equal(expected, Texels(device, 0));
                    // The texture coordinates cover only the used part of the padded texture: 3 of
                    // 4 columns gives TileS 0.75, and 2 of 4 rows gives TileT -0.5 with ShiftT
                    // 0.5.
                    Assert.Equal(0.75f, asset.TextureOperations.TileS);
                    Assert.Equal(-0.5f, asset.TextureOperations.TileT);
                    Assert.Equal(0.5f, asset.TextureOperations.ShiftT);
                }
            }
        }

        // Job 8: depth is normalised between the nearest and farthest finite hit; small spreads stay raw; sky (and an all-sky frame) saturates.
        [Theory]
        [InlineData(new[] { 2f, 4f, 6f, Sky, 3f, 5f }, new byte[] { 0, 127, 255, 255, 63, 191 })]
        [InlineData(new[] { 1f, 1.0625f, 1.03125f, Sky, 1f, 1f }, new byte[] { 0, 15, 7, 255, 0, 0 })]
        [InlineData(new[] { Sky, Sky, Sky, Sky, Sky, Sky }, new byte[] { 255, 255, 255, 255, 255, 255 })]
        public void DepthCanvasIsNormalised(float[] depths, byte[] grey)
        {
            using (var module = new ModuleHost())
            {
                var targets = Targets(module, 3, 2);
                // Canvas 3 takes one float a pixel. In the first case the finite hits run from 2
                // to 6, so a depth d becomes (d - 2) / 4 * 255 truncated: 3 gives 63, 4 gives 127,
                // 5 gives 191. In the second the spread is only 0.0625 and the bytes are (d - 1) *
                // 255 without that division: 1.0625 gives 15 and 1.03125 gives 7. Sky, and a frame
                // of nothing but sky, give 255.
                Marshal.Copy(depths, 0, targets.NormalModeTarget.GetData(3, 0), 6);
                Copy(targets);
                var device = Device(module);

                var asset = targets.GetTextureAsset(3, 0);
                asset.BuildTexture(device);
                asset.ActivateTexture(device, 0, 0);

                // Each grey byte is expected in red, green and blue, followed by alpha 255.
                Assert.Equal(grey.SelectMany(q => new byte[] { q, q, q, 255 }), Texels(device, 0));
            }
        }

        // Job 8: no activation before a build; an upload happens only for a newer frame; a new frame or a resize makes the texture stale until rebuilt.
        [Fact]
        public void TextureIsStaleUntilTheNewestFrameIsUploaded()
        {
            using (var module = new ModuleHost())
            {
                var targets = Targets(module, 2, 1);
                var device = Device(module);
                // Two 2 by 1 frames of 8 bytes, four a pixel, with different content so the
                // read-back tells which one was uploaded.
                var first = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                var second = new byte[] { 9, 9, 9, 9, 8, 8, 8, 8 };
                Marshal.Copy(first, 0, targets.NormalModeTarget.GetData(0, 0), 8);
                Copy(targets);
                var asset = targets.GetTextureAsset(0, 0);

                // Copy alone uploads nothing: the asset has no texture until BuildTexture, so
                // binding throws and slot 0 stays empty.
                Assert.False(asset.IsUsableTexture());
                Assert.Throws<ApplicationException>(() => asset.ActivateTexture(device, 0, 0));
                Assert.Null(device.ImmediateContext.PixelShader.GetShaderResources(0, 1)[0]);

                asset.BuildTexture(device);
                // The new bytes go into both the target and the copy's buffer without a Copy, so
                // no newer frame exists; the asset stays usable and the rebuild below still shows
                // the first bytes, because a build uploads only a newer copied frame.
                Marshal.Copy(second, 0, targets.NormalModeTarget.GetData(0, 0), 8);
                Marshal.Copy(second, 0, targets.NormalModeCopy.RenderTargetBuffer.GetData(0, 0), 8);
                Assert.True(asset.IsUsableTexture());
                asset.BuildTexture(device);
                asset.ActivateTexture(device, 0, 0);
                Assert.Equal(first, Texels(device, 0));

                // Copy makes a newer frame, so the asset reads as stale until the next build
                // uploads the second bytes and records frame count 1.
                Copy(targets);
                Assert.False(targets.GetTextureAsset(0, 0).IsUsableTexture());
                asset.BuildTexture(device);
                asset.ActivateTexture(device, 0, 0);
                Assert.True(asset.IsUsableTexture());
                Assert.Equal(second, Texels(device, 0));
                Assert.Equal(1, asset.CurrentFrameCount);

                // Kept so the test can check that the rebuild after the resize disposes the
                // texture it replaces.
                var oldTexture = device.ImmediateContext.PixelShader.GetShaderResources(0, 1)[0].Resource;
                // The new resolution reaches the copy with the next Copy, which resets the frame
                // count to -1; the rebuilt 4 by 1 texture holds 16 bytes, four texels of 4 bytes.
                module.Get<IResolutionSettings>().Resolution = new Int2(4, 1);
                Copy(targets);
                Assert.False(targets.GetTextureAsset(0, 0).IsUsableTexture());
                Assert.Equal(-1, asset.CurrentFrameCount);
                asset.BuildTexture(device);
                asset.ActivateTexture(device, 0, 0);
                Assert.True(oldTexture.Disposed);
                Assert.Equal(16, Texels(device, 0).Length);
                Assert.Equal(new Int2(4, 1), asset.Resolution);
                Assert.True(asset.IsUsableTexture());
            }
        }

        // Job 8: a pixel format without a converter (HDR Rgba32) throws and leaves the frame not uploaded.
        [Fact]
        public void UnknownPixelFormatIsRejected()
        {
            using (var module = new ModuleHost())
            {
                var targets = Targets(module, 2, 2);
                // A second target made with the Hdr option and sized like the others is copied
                // over the normal-mode copy, so canvas 0 carries a pixel format that has no
                // converter.
                var hdr = module.Get<IRendererApiManager>().RendererApi.CreateRenderTarget(RenderTargetOptions.Hdr, null);
                hdr.SetSize(2, 2);
                targets.NormalModeCopy.CopyFromRenderTarget(hdr);
                var asset = targets.GetTextureAsset(0, 0);

                // The failed build leaves the frame count at -1 and the asset not usable.
                Assert.Throws<NotImplementedException>(() => asset.BuildTexture(Device(module)));
                Assert.Equal(-1, asset.CurrentFrameCount);
                Assert.False(asset.IsUsableTexture());
            }
        }

        // Job 9: a frame drawn with the render display strategy shows canvas 0 through a replacing copy over the background colour with zero alpha.
        [Fact]
        public void RenderedImageIsDrawnInTheFrame()
        {
            using (var module = new ModuleHost())
            {
                module.Camera.StereoMode = CameraStereoTypes.Mono;
                // Background 51, 102, 153 out of 255 becomes the clear colour 0.2, 0.4, 0.6
                // asserted below, with alpha 0 instead of the background's 255.
                module.Background.BackgroundColor = System.Drawing.Color.FromArgb(255, 51, 102, 153);
                var targets = Targets(module, 2, 2);
                Copy(targets); // The first copied frame (count 0) is already bound.
                var frame = new BaseFrameContext { DrawingStrategy = Display(module, targets) };
                // Draws into a 640 by 480 offscreen target; the single world pass it fills is
                // inspected below.
                frame.DrawIntoOffscreenTarget(new System.Windows.Int32Rect(0, 0, 640, 480), Common.Interfaces.Draw.Format.D2_UnsignedNormInt_Unorm);

                module.Get<IDrawingManager>().DrawFrame(frame, new DummyProgressState());

                var pass = frame.WorldPasses.Single();
                Assert.Equal(new Color4(0.2f, 0.4f, 0.6f, 0f), pass.DrawingTarget.ClearColor);
                var render = pass.DrawList.Drawables.Single(d => d.Category == DrawableSubListCategories.RenderDisplay);
                var material = (PostProcessMaterial)render.Material;
                Assert.Same(targets.GetTextureAsset(0, 0), material.PostProcessMap);
                Assert.Equal(PostProcessFilterEnum.Copy, material.PostProcessFilter);
                Assert.Equal(Matrix34.Identity, render.Transform);
                // With DestinationBlend Zero the rendered image replaces what lies under it
                // instead of blending with it.
                Assert.Equal(Blend.Zero, render.State.DestinationBlend);
                // Nothing is selected, so no selection pass is built.
                Assert.Null(frame.SelectionPass);
                // Drawing the frame left the 2 by 2 image bound at slot 0: 4 texels of 4 bytes.
                Assert.Equal(16, Texels(Device(module), 0).Length);
            }
        }

        // Job 9: stereo shows layer 0 in the lower and layer 1 in the upper half of the toon (Hilt) canvas; black-diff stitches layer 1 with layer 0 as luminance,
        // or shows layer 0 alone while the target has one layer.
        [Fact]
        public void StereoLayoutsUseTheRightCanvasAndLayers()
        {
            using (var module = new ModuleHost())
            {
                module.Camera.StereoMode = CameraStereoTypes.Stereo;
                // With toon enabled the targets put the Hilt canvas at index 1, and the stereo
                // drawables read that canvas instead of canvas 0.
                module.Camera.ToonEnabled = true;
                var targets = Targets(module, 2, 2);
                Copy(targets);
                Assert.Equal(RenderLayers.Hilt, targets.NormalModeTarget.Canvas(1));
                var drawables = RenderDrawables(module, targets);

                Assert.Equal(2, drawables.Length);
                for (var layer = 0; layer < 2; layer++)
                {
                    Assert.Same(targets.GetTextureAsset(1, layer), ((PostProcessMaterial)drawables[layer].Material).PostProcessMap);
                    // Each layer fills half the height, a y scale of 0.5; a y offset of -0.5
                    // centres layer 0 in the lower half, and +0.5 centres layer 1 in the upper
                    // half.
                    Assert.Equal(0.5f, drawables[layer].Transform.b.y);
                    Assert.Equal(layer == 0 ? -0.5f : 0.5f, drawables[layer].Transform.d.y);
                }
            }
            using (var module = new ModuleHost())
            {
                module.Camera.StereoMode = CameraStereoTypes.StereoBlackDiff;
                var targets = Targets(module, 2, 2);
                Copy(targets);
                // Black-diff gives one drawable that takes layer 1 as its map and layer 0 as its
                // luminance input.
                var material = (PostProcessMaterial)RenderDrawables(module, targets).Single().Material;

                Assert.Equal(PostProcessFilterEnum.fillcopystitchluminance, material.PostProcessFilter);
                Assert.Same(targets.GetTextureAsset(0, 1), material.PostProcessMap);
                Assert.Same(targets.GetTextureAsset(0, 0), material.PostProcessLuminance);
            }
            using (var module = new ModuleHost())
            {
                // The targets are built while stereo is off and the mode changes to black-diff
                // only afterwards, so the single drawable falls back to a plain copy of layer 0.
                module.Camera.StereoMode = CameraStereoTypes.None;
                var targets = Targets(module, 2, 2);
                Copy(targets);
                module.Camera.StereoMode = CameraStereoTypes.StereoBlackDiff;
                var material = (PostProcessMaterial)RenderDrawables(module, targets).Single().Material;

                Assert.Equal(PostProcessFilterEnum.Copy, material.PostProcessFilter);
                Assert.Same(targets.GetTextureAsset(0, 0), material.PostProcessMap);
            }
        }

        // Job 9: the watermark quad is the last drawable, in the lower-right corner, shrunk to fit the width, and absent without a host watermark
        // or once the host drops it.
        [Theory]
        [InlineData(0, 0, 0f, 0f)]
        [InlineData(64, 16, 0.1f, 16f / 480)]
        [InlineData(1280, 32, 1f, 16f / 480)]
        public void WatermarkAppearsOnlyWhenTheHostHandsOne(int width, int height, float scaleX, float scaleY)
        {
            using (var module = new ModuleHost())
            {
                // A width of 0 gives a null watermark, the case in which the host hands none.
                var watermark = width == 0 ? null : new Image { PrimaryImageBuffer = new ImageBuffer(ImageBufferFormat.Single, width, height) };
                ((WatermarkImage)module.Get<IWatermarkImage>()).Watermark = watermark;
                module.Camera.StereoMode = CameraStereoTypes.Mono;
                // The pass is 640 by 480, so each quad scale is the watermark's size in pixels
                // over the viewport's: 64 of 640 gives 0.1 and 16 of 480 gives 16/480. The 1280 by
                // 32 watermark is wider than the viewport and is halved on both axes to 640 by 16,
                // giving 1 and 16/480.
                var pass = WorldPass(module, Display(module, Targets(module, 2, 2)));
                var last = pass.DrawList.Drawables.Last();

                if (watermark == null)
                {
                    Assert.DoesNotContain(pass.DrawList.Drawables, d => d.Category == DrawableSubListCategories.FullscreenNoise);
                    return;
                }
                Assert.Equal(DrawableSubListCategories.FullscreenNoise, last.Category);
                Assert.Same(watermark, ((AssetTextureWrapperUsage)last.Textures.DiffuseSurfaceMap).TextureWrapper.AssetImage);
                Assert.Equal(scaleX, last.Transform.a.x, 5);
                Assert.Equal(scaleY, last.Transform.b.y, 5);
                // The offsets push the quad into the lower-right corner: with a scale of 0.1 the x
                // offset 0.9 puts its right edge at 0.9 + 0.1 = 1, and a y offset of scaleY - 1
                // puts its lower edge at -1.
                Assert.Equal(1 - scaleX, last.Transform.d.x, 5);
                Assert.Equal(scaleY - 1, last.Transform.d.y, 5);
                ((WatermarkImage)module.Get<IWatermarkImage>()).Watermark = null;
                // Dropping the watermark on the host side clears the toolkit's wrapper.
                Assert.Null(module.Get<IRenderDrawingToolkit>().WatermarkWrapper);
            }
        }

        // Job 9: the selection pass outlines models, material users, parts (by selecting mode) and other cameras of the current set, and none on a raw spherical image.
        [Fact]
        public void SelectionPassOutlinesTheSelection()
        {
            using (var module = new ModuleHost())
            {
                module.Camera.StereoMode = CameraStereoTypes.Mono;
                var strategy = Display(module, Targets(module, 2, 2));
                var selection = (AnimationSelections)module.Get<IAnimationSelections>();
                // Nothing is selected yet, so no selection pass is needed.
                Assert.False(strategy.IsSelectionPassRequired());

                var model = module.ModelSet.Models[0];
                var part = module.ModelSet.Models[1].Parts[1];
                var otherCamera = new CameraDataModel();
                // The prop is selected too but adds nothing to the expected list, and the current
                // camera shows up first with PickTarget.None.
                foreach (var selected in new IBaseDataModel[] { model, module.Scene.Props[0], module.Material, part, module.Camera, otherCamera })
                {
                    selection.Add(selected);
                }
                Assert.True(strategy.IsSelectionPassRequired());
                var pass = SelectionPass(module, strategy);

                // Selecting the material is expected to outline every part of every model with
                // ModelMaterial, after the selected model's own parts.
                var materialParts = module.ModelSet.Models.SelectMany(m => m.Parts).Select(p => p.Guid);
                // Assert.Equal compares in order: current camera, the model's parts, every part
                // again for the material, the single part with ModelPartSlim under the Joint
                // selecting mode that Initialize sets, then the other camera as Model.
                var expected = new[] { Tuple.Create(module.Camera.Guid, PickTarget.None) }
                    .Concat(model.Parts.Select(p => Tuple.Create(p.Guid, PickTarget.Model)))
                    .Concat(materialParts.Select(g => Tuple.Create(g, PickTarget.ModelMaterial)))
                    .Concat(new[] { Tuple.Create(part.Guid, PickTarget.ModelPartSlim), Tuple.Create(otherCamera.Guid, PickTarget.Model) });
                Assert.Equal(expected, pass.DrawList.Drawables.Select(d => Tuple.Create(d.ObjectGuid, d.State.PickTarget)));

                // A spherical camera in mono needs no selection pass and gets an empty one;
                // switching the same camera to stereo makes the pass required again.
                module.Camera.CameraType = CameraTypes.Spherical;
                Assert.False(strategy.IsSelectionPassRequired());
                Assert.Empty(SelectionPass(module, strategy).DrawList.Drawables);
                module.Camera.StereoMode = CameraStereoTypes.Stereo;
                Assert.True(strategy.IsSelectionPassRequired());
            }
        }

        // Jobs 9, 11: the strategy the snapshots build in the bridge context draws its world pass, watermark
        // last, and outlines a selected part in the application's selecting mode.
        [Fact]
        public void BridgeContextStrategyDrawsItsWorldAndSelectionPasses()
        {
            using (var module = new ModuleHost())
            {
                module.Camera.StereoMode = CameraStereoTypes.Mono;
                ((SelectingMode)module.Get<ISelectingMode>()).CurrentMode = SelectingModes.Part;
                // The Part selecting mode makes the selected part outline with ModelPartShaded,
                // where the Joint mode of the other tests gives ModelPartSlim.
                var part = module.ModelSet.Models[0].Parts[0];
                ((AnimationSelections)module.Get<IAnimationSelections>()).Add(part);
                // Built by the project drawing manager in its bridge context instead of through
                // Display, then given its targets and initialised in the same order Display uses.
                var strategy = module.Get<IProjectDrawingManager>().ConstructStrategyInBridgeContext<RenderDisplayDrawingStrategy>();
                strategy.AssignRenderTargets(Targets(module, 2, 2));
                strategy.Initialize(module.Get<IAnimationCurrents>(), module.Get<IAnimationSelections>(), module.Get<IAnimationAssetAccessor>());
                var frame = new BaseFrameContext { DrawingStrategy = strategy };
                frame.DrawIntoOffscreenTarget(new System.Windows.Int32Rect(0, 0, 640, 480), Common.Interfaces.Draw.Format.D2_UnsignedNormInt_Unorm);

                module.Get<IDrawingManager>().DrawFrame(frame, new DummyProgressState());

                Assert.Equal(DrawableSubListCategories.FullscreenNoise, frame.WorldPasses.Single().DrawList.Drawables.Last().Category);
                Assert.Contains(frame.SelectionPass.DrawList.Drawables, d => d.ObjectGuid == part.Guid && d.State.PickTarget == PickTarget.ModelPartShaded);
            }
        }

        // Job 9: the blend draws the raster scene first and the rendered image over it at the render weight, keeping the raster clear colour.
        [Fact]
        public void BlendDrawsTheRenderedImageOverTheRasterAtItsWeight()
        {
            using (var module = new ModuleHost())
            {
                module.Camera.StereoMode = CameraStereoTypes.Mono;
                module.Background.BackgroundColor = System.Drawing.Color.FromArgb(255, 51, 102, 153);
                var targets = Targets(module, 2, 2);
                Copy(targets);
                var context = ((ProjectDrawingManager)module.Get<IProjectDrawingManager>()).BridgeContext;
                var frame = (IDeviceAdapterContext)context.Parent;
                var strategy = new RenderBlendingDisplayDrawingStrategy(context.DocumentContextProvider, context.SceneUser, context.LightUser,
                    context.ModelVisualization, context.ModelSceneIDMapping, context.ModelGroundShadowIDMapping, frame.ToolKit,
                    context.LightVisualization, context.CameraUser, frame.DeviceContext.GlobalDrawingSettings, context.CameraVisualization,
                    context.BackgroundUser, module.Get<IRenderDrawingToolkit>(), context.DecalUser, context.AnimationVisualizer,
                    context.PhysicsPathVisualizer, frame.PostProcessingPassGenerator, context.CutPlaneUser, context.CutPlaneVisualizer);
                // Weight 0.25 becomes the blend factor: with source BlendFactor and destination
                // InverseBlendFactor a pixel ends up as 0.25 of the rendered image plus 0.75 of
                // the raster scene under it.
                strategy.AssignRenderTextures(targets, 0.25f);
                Initialize(module, strategy);

                var pass = WorldPass(module, strategy);
                var drawables = pass.DrawList.Drawables.ToList();

                var render = drawables.Single(d => d.Category == DrawableSubListCategories.RenderDisplay);
                Assert.Equal(4, drawables.Count(d => d.Category == DrawableSubListCategories.Model));
                // The render quad must come after the last model drawable so that it blends over
                // the finished raster scene.
                Assert.True(drawables.IndexOf(render) > drawables.FindLastIndex(d => d.Category == DrawableSubListCategories.Model));
                Assert.Equal(0.25f, render.State.BlendFactor);
                Assert.Equal(Blend.BlendFactor, render.State.SourceBlend);
                Assert.Equal(Blend.InverseBlendFactor, render.State.DestinationBlend);
                // Unlike the pure display, the blend keeps alpha 1 in the clear colour.
                Assert.Equal(new Color4(0.2f, 0.4f, 0.6f, 1f), pass.DrawingTarget.ClearColor);
                Assert.Equal(DrawableSubListCategories.FullscreenNoise, drawables.Last().Category);
                // The watermark stays last and draws with SourceBlend One, so it is not scaled by
                // the render weight.
                Assert.Equal(Blend.One, drawables.Last().State.SourceBlend);
            }
        }

        private static IRenderTargets Targets(ModuleHost module, int width, int height)
        {
            module.Get<IRendererApiManager>().InitializeRenderer(false);
            // The resolution is set before InitializeTargets, so the targets start at width by
            // height; a later change reaches the copy only with its next Copy, as the
            // stale-texture test shows.
            module.Get<IResolutionSettings>().Resolution = new Int2(width, height);
            var targets = module.Get<IRenderTargets>();
            targets.InitializeTargets();
            return targets;
        }

        private static void Copy(IRenderTargets targets)
        {
            // Each call hands the current target contents to the copy as a new frame, which moves
            // the frame count the texture assets compare against.
            targets.NormalModeCopy.CopyFromRenderTarget(targets.NormalModeTarget);
        }

        private static Direct3DDeviceContext Device(ModuleHost module)
        {
            return module.Get<DeviceManager>().DeviceContext;
        }

        private static byte[] Texels(Direct3DDeviceContext device, int slot)
        {
            // Reads whatever texture is bound at the slot; SizeInBytes covers the whole texture,
            // padding included, so the padded test reads back all 64 bytes.
            var texture = (Texture2D)device.ImmediateContext.PixelShader.GetShaderResources(slot, 1)[0].Resource;
            var bytes = new byte[texture.SizeInBytes];
            Marshal.Copy(texture.DataPointer, bytes, 0, bytes.Length);
            return bytes;
        }

        // As RenderProjectDrawingController.BuildRenderDisplayDrawingStrategy, in the manager's bridge document context.
        private static RenderDisplayDrawingStrategy Display(ModuleHost module, IRenderTargets targets)
        {
            var context = ((ProjectDrawingManager)module.Get<IProjectDrawingManager>()).BridgeContext;
            var frame = (IDeviceAdapterContext)context.Parent;
            var strategy = new RenderDisplayDrawingStrategy(context.DocumentContextProvider, context.SceneUser, context.LightUser,
                context.ModelVisualization, context.ModelSceneIDMapping, context.ModelGroundShadowIDMapping, frame.ToolKit,
                context.LightVisualization, context.CameraUser, frame.DeviceContext.GlobalDrawingSettings, context.CameraVisualization,
                context.BackgroundUser, module.Get<IRenderDrawingToolkit>(), context.DecalUser, context.CutPlaneVisualizer, context.CutPlaneUser);
            strategy.AssignRenderTargets(targets);
            Initialize(module, strategy);
            return strategy;
        }

        private static void Initialize(ModuleHost module, RenderDisplayDrawingStrategy strategy)
        {
            ((SelectingMode)module.Get<ISelectingMode>()).CurrentMode = SelectingModes.Joint;
            // The Joint selecting mode is set before strategy.Initialize, so every strategy built
            // through Display or this helper runs in that mode.
            strategy.Initialize(module.Get<IAnimationCurrents>(), module.Get<IAnimationSelections>(), module.Get<IAnimationAssetAccessor>());
        }

        private static DrawingPass WorldPass(ModuleHost module, RenderDisplayDrawingStrategy strategy)
        {
            var pass = new DrawingPass(new FrameContext(module.Get<DeviceManager>().DeviceAdapterContext), new Int2(640, 480));
            // Fills a 640 by 480 pass outside any frame, so tests can inspect a strategy's world
            // drawables without calling DrawFrame.
            strategy.BuildWorldPassData(pass, 0);
            return pass;
        }

        private static DrawingPass SelectionPass(ModuleHost module, RenderDisplayDrawingStrategy strategy)
        {
            var pass = new DrawingPass(new FrameContext(module.Get<DeviceManager>().DeviceAdapterContext), new Int2(640, 480));
            // Same as WorldPass, but for the selection pass.
            strategy.BuildSelectionPassData(pass);
            return pass;
        }

        private static Drawable[] RenderDrawables(ModuleHost module, IRenderTargets targets)
        {
            // Keeps only the rendered-image quads, dropping models, the watermark and other
            // drawables.
            return WorldPass(module, Display(module, targets)).DrawList.Drawables
                .Where(d => d.Category == DrawableSubListCategories.RenderDisplay).ToArray();
        }
    }
}
