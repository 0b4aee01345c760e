/*
 * Uploads one canvas layer of a copied render target buffer into a dynamic Direct3D 11 BGRA
 * texture and binds it to the pixel shader. BuildTexture creates the texture, or recreates it when
 * the buffer size changes, then calls UpdateTextureData, which maps the texture, converts pixels
 * with one of four per-format writers and records the provider's frame count. SetTargetFrameCount
 * sets the frame the texture must reach before IsUsableTexture reports true. ActivateTexture needs
 * a texture from BuildTexture; device loss or disposal releases the GPU objects through Dispose,
 * and buffer reads lock on the buffer object.
 */
using Daldarix.Common.Base.Types;
using Daldarix.Common.Graphics.Direct3DWrapper;
using Daldarix.Common.Interfaces.Draw;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.UDrive;
using Daldarix.Common.Interfaces.UDrive.Drawing;
using Daldarix.Common.Interfaces.UDrive.Presentation.Rendering;
using Daldarix.Exchange.Imaging.Types;
using Daldarix.Raytrace.Drawing.Viewer.Contexts;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.Drawing.Viewer.View;
using Daldarix.UDrive.Drawing.Interfaces;
using Microsoft.Practices.ObjectBuilder2;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using System;
using System.Threading.Tasks;

namespace Daldarix.Raytrace.Drawing.Viewer.Drawing
{
    public class RenderTargetTextureAssetUsage : ITextureUsage, IDisposable
    {
        /// <summary>
        /// Source of pixels and of the frame counter; its RenderTargetBuffer also serves as the
        /// lock object for every read here.
        /// </summary>
        private readonly ICopiedRenderTargetProvider targetProvider;

	    /// <summary>
	    /// Selects the canvas whose pixel format, component layout and data are read; the layer
	    /// index is used only when fetching the data pointer.
	    /// </summary>
	    private readonly int canvasIndex;
	    private readonly int layerIndex;

        private Texture2D texture;
        private ShaderResourceView textureView;
        private SamplerState sampler;
        private TextureOperations texOps = new TextureOperations();
        private TextureSettings texSet = new TextureSettings();
        /// <summary>
        /// Buffer size when the texture was last created, not the padded texture size; starting at
        /// 1x1 keeps ResolutionSpread from dividing by zero before the first build.
        /// </summary>
        private Int2 lastResolution = new Int2(1, 1);

        /// <summary>
        /// Frame count of the last completed upload; -1 means nothing uploaded yet or that
        /// SetTargetFrameCount saw a size change.
        /// </summary>
        private int lastFrameCount = -1;
        private int targetFrameCount = -1;	//	This is where we want to get
                                            //	   upon a new render.

        public RenderTargetTextureAssetUsage(ICopiedRenderTargetProvider targetProvider, int canvasIndex, int layerIndex)
        {
            this.targetProvider = targetProvider;
	        this.canvasIndex = canvasIndex;
	        this.layerIndex = layerIndex;

            // Initial tiling values; BuildTexture overwrites TileS, TileT and ShiftT when it pads
            // the texture to powers of two.
            texOps.FlipRB = true;
            texOps.TileT = -1;
            texOps.ShiftT = 1;
            texSet.AddressU = TextureAddress.Wrap;
            texSet.AddressV = TextureAddress.Wrap;
            texSet.BorderColor = Daldarix.Common.Base.Types.Color4.Black;
            texSet.Filter = TextureFilter.MipPoint;
            texSet.MipBias = -1;
            texOps.EnableTransparencyFromAlpha = true;
            texOps.EnableTextureModulation = true;
        }

        /// <summary>
        /// Returns the size recorded at creation, which can lag the live buffer until the next
        /// BuildTexture.
        /// </summary>
        public Daldarix.Common.Base.Types.Int2 Resolution
        {
            get
            {
                return lastResolution;
            }
        }
        /// <summary>
        /// Half-texel and full-texel sizes in texture coordinates from the recorded resolution; for
        /// 800x600 it gives (0.000625, 0.000833, 0.00125, 0.001667).
        /// </summary>
        public Daldarix.Common.Base.Types.Float4 ResolutionSpread
        {
            get
            {
                Daldarix.Common.Base.Types.Int2 resolution = this.Resolution;
                return new Float4(0.5f / resolution.x, 0.5f / resolution.y, 1f / resolution.x, 1f / resolution.y);
            }
        }

        public int CurrentFrameCount
        {
            get { return lastFrameCount; }
        }

        public TextureOperations TextureOperations
        {
            get { return texOps; }
        }

        public TextureSettings TextureSettings
        {
            get { return texSet; }
        }

        /// <summary>
        /// Only the provider's frame count is checked; any negative count counts as uninitialized.
        /// </summary>
        public bool IsInitialized()
        {
            return targetProvider.FrameCount >= 0;
        }
        /// <summary>
        /// Needs a texture and a last uploaded frame at or past the target; both counters start at
        /// -1, so before SetTargetFrameCount is called any existing texture counts as usable.
        /// </summary>
        public bool IsUsableTexture()
        {
            return texture != null && !(lastFrameCount < targetFrameCount);
        }
        public bool BufferIsInitialized()
        {
            return targetProvider.RenderTargetBuffer.Width > 0;
        }

        /// <summary>
        /// The mask keeps just the 2D texture and shader-sample bits for B8G8R8A8_UNorm, the format
        /// BuildTexture creates, and both must be present.
        /// </summary>
        private bool IsBgrTexturesSupported(Daldarix.Common.Interfaces.Framework.IDeviceContext deviceContext)
        {
            SlimDX.Direct3D11.FormatSupport support = deviceContext.Device.CheckFormatSupport(SlimDX.DXGI.Format.B8G8R8A8_UNorm);
            SlimDX.Direct3D11.FormatSupport onlyNeededSupport = SlimDX.Direct3D11.FormatSupport.Texture2D | SlimDX.Direct3D11.FormatSupport.ShaderSampleIntrinsic;

            return (support & onlyNeededSupport) == onlyNeededSupport;
        }

        /// <summary>
        /// Creates the texture when it is missing or the buffer size has changed, filling it at
        /// once; otherwise uploads only when the provider's frame count passes lastFrameCount.
        /// ActivateTexture throws until this has produced a texture.
        /// </summary>
        public void BuildTexture(IDeviceContext deviceContext)
        {
            // Holding the buffer lock keeps size and data steady across the size check, creation
            // and upload; UpdateTextureData takes the same lock again, which Monitor allows on the
            // same thread.
            lock (targetProvider.RenderTargetBuffer)
            {
                //clean up
                if (texture != null)
                {
                    // A size change releases texture and view and detaches the device handlers, so
                    // the code below rebuilds at the new size.
                    if (lastResolution.x != targetProvider.RenderTargetBuffer.Width ||
                        lastResolution.y != targetProvider.RenderTargetBuffer.Height)
                    {
                        texture.Dispose(); texture = null;
                        if (textureView != null)
                        {
                            textureView.Dispose();
                        }
                        textureView = null;
                        deviceContext.DeviceLostEvent -= deviceContext_DeviceLostEvent;
                        deviceContext.DeviceDisposingEvent -= deviceContext_DeviceLostEvent;
                    }
                }

                // With either dimension negative no texture is created, and after a size change
                // the object is left without one.
                if (targetProvider.RenderTargetBuffer.Width < 0 || targetProvider.RenderTargetBuffer.Height < 0)
                {
                    return;
                }
                if (texture == null)
                {
                    int imageWidth = targetProvider.RenderTargetBuffer.Width;
                    int imageheight = targetProvider.RenderTargetBuffer.Height;
                    // Padding example, assuming the round-down gives 512 for both 800 and 600: the
                    // texture becomes 1024x1024, TileS = 800/1024 = 0.78125, TileT = -600/1024 =
                    // -0.5859375 and ShiftT = 600/1024 = 0.5859375, the ratios of filled to padded
                    // size.
                    if (deviceContext.GlobalDrawingSettings.ForcePow2Textures)
                    {
                        imageWidth = BasicMath.CalcClosestPowerOfTwoRoundDown(imageWidth) * 2;
                        imageheight = BasicMath.CalcClosestPowerOfTwoRoundDown(imageheight) * 2;

                        this.TextureOperations.TileS = (float)targetProvider.RenderTargetBuffer.Width / imageWidth;
                        this.TextureOperations.TileT = -(float)targetProvider.RenderTargetBuffer.Height / imageheight;
                        this.TextureOperations.ShiftT = 1f / ((float)imageheight / targetProvider.RenderTargetBuffer.Height);
                    }

                    // Dynamic usage with CPU write access is what allows the WriteDiscard map in
                    // UpdateTextureData; the texture has one mip level and a single sample.
                    Texture2DDescription descr = new Texture2DDescription()
                    {
                        ArraySize = 1,
                        BindFlags = SlimDX.Direct3D11.BindFlags.ShaderResource,
                        CpuAccessFlags = SlimDX.Direct3D11.CpuAccessFlags.Write,
                        Height = imageheight,
                        MipLevels = 1,
                        OptionFlags = SlimDX.Direct3D11.ResourceOptionFlags.None,
                        SampleDescription = new SlimDX.DXGI.SampleDescription(1, 0),
                        Usage = SlimDX.Direct3D11.ResourceUsage.Dynamic,
                        Width = imageWidth,
                        Format = SlimDX.DXGI.Format.B8G8R8A8_UNorm
                    };

                    texture = new Texture2D(deviceContext.Device, descr);
                    // The unpadded buffer size is recorded, which is what both the size check
                    // above and SetTargetFrameCount compare against.
                    lastResolution = new Int2(targetProvider.RenderTargetBuffer.Width, targetProvider.RenderTargetBuffer.Height);

                    // After a lost device the handlers are still attached, so they are detached
                    // first to be attached once.
                    deviceContext.DeviceLostEvent -= deviceContext_DeviceLostEvent;
                    deviceContext.DeviceDisposingEvent -= deviceContext_DeviceLostEvent;
                    deviceContext.DeviceLostEvent += deviceContext_DeviceLostEvent;
                    deviceContext.DeviceDisposingEvent += deviceContext_DeviceLostEvent;

                    // A new texture is filled immediately whatever the frame counts say, and the
                    // return skips the frame-count branch.
                    UpdateTextureData(deviceContext);
                    return;
                }
                else if (lastFrameCount < targetProvider.FrameCount)
                {
                    // An existing texture is refreshed only when the provider has copied a frame
                    // newer than the last upload; equal counts leave it as is.
                    UpdateTextureData(deviceContext);
                }
            }
        }

        /// <summary>
        /// Serves both device loss and device disposal; after Dispose the texture is null, so the
        /// next BuildTexture creates a new one on the context it is given.
        /// </summary>
        void deviceContext_DeviceLostEvent(object sender, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Sets the target to the provider's current frame, so IsUsableTexture stays false until
        /// that frame is uploaded; e.g. provider at frame 5 and last upload 3 gives false until
        /// BuildTexture uploads frame 5 or later. A size mismatch also drops lastFrameCount to -1,
        /// so the texture awaiting rebuild is not taken as current.
        /// </summary>
        public void SetTargetFrameCount()
        {
            if (targetProvider == null)
            {
                return;
            }
            targetFrameCount = targetProvider.FrameCount;

            if (lastResolution.x != targetProvider.RenderTargetBuffer.Width ||
                lastResolution.y != targetProvider.RenderTargetBuffer.Height)
            {
                lastFrameCount = -1;
            }
        }

        /// <summary>
        /// Reads the selected canvas and layer under the buffer lock and writes width by height
        /// pixels into the mapped texture, which BuildTexture built from this buffer size, padded
        /// only when powers of two are forced.
        /// </summary>
        private unsafe void UpdateTextureData(IDeviceContext deviceContext)
        {
            lock (targetProvider.RenderTargetBuffer)
            {
                int height = targetProvider.RenderTargetBuffer.Height;
                int width = targetProvider.RenderTargetBuffer.Width;
                int componentsPerPixel = targetProvider.RenderTargetBuffer.GetComponentsPerPixel(canvasIndex);
                int bytesPerComponent = targetProvider.RenderTargetBuffer.GetBytesPerComponent(canvasIndex);
                PixelFormats pixelFormat = targetProvider.RenderTargetBuffer.GetPixelFormat(canvasIndex);
                IntPtr data = targetProvider.RenderTargetBuffer.GetData(canvasIndex, layerIndex);

                if (data != IntPtr.Zero)
                {
                    // WriteDiscard hands back memory whose old contents are dropped, and its
                    // RowPitch can exceed width times 4, so each writer steps destination rows by
                    // RowPitch.
                    DataBox dataBox = deviceContext.ImmediateContext.MapSubresource(texture, 0, 0, SlimDX.Direct3D11.MapMode.WriteDiscard, SlimDX.Direct3D11.MapFlags.None);
                    try
                    {
                        if (pixelFormat == PixelFormats.Rgb_8)
                        {
                            WriteRgb_8(data, width, height, componentsPerPixel, bytesPerComponent, dataBox);
                        }
                        else if (pixelFormat == PixelFormats.Scalar_32F)
                        {
                            WriteScalar_32F(data, width, height, dataBox);
                        }
                        else if (pixelFormat == PixelFormats.Depth_32F)
                        {
                            WriteDepth_32F(data, width, height, dataBox);
                        }
                        else if (pixelFormat == PixelFormats.Vector3_32F)
                        {
                            WriteVector3_32F(data, width, height, dataBox);
                        }
                        else
                        {
                            throw new NotImplementedException();
                        }
                    }
                    finally
                    {
                        // Unmapped also when the format has no converter.
                        deviceContext.ImmediateContext.UnmapSubresource(texture, 0);
                    }
                    // The frame count is recorded after the copy, so a failure part-way, or a
                    // layer with no data, leaves the frame marked as not yet uploaded.
                    lastFrameCount = targetProvider.FrameCount;
                }
            }
        }

        /// <summary>
        /// Source rows hold three floats per pixel, e.g. width 640 puts row i at 1920 × i floats;
        /// int and float are both 4 bytes, so the int* offset lands on the same address. Components
        /// go to bytes 0 to 2 in order and byte 3 is set to 255. Each parallel iteration touches
        /// only its own source and destination row.
        /// </summary>
        private unsafe void WriteVector3_32F(IntPtr data, int width, int height, DataBox dataBox)
        {
            int srcRowLen = width * 3;
            int dstRowLen = dataBox.RowPitch;

            Parallel.For(0, height, i =>
            {
                float* floatPtr = (float*)(((int*)data.ToPointer()) + i * srcRowLen);
                byte* uintPtr = ((byte*)dataBox.Data.DataPointer.ToPointer()) + i * dstRowLen;
                for (int j = 0; j < width; ++j)
                {
                    uintPtr[j * 4] = Daldarix.Common.Base.Types.Colors.FloatToByte(floatPtr[j * 3 + 0]);
                    uintPtr[j * 4 + 1] = Daldarix.Common.Base.Types.Colors.FloatToByte(floatPtr[j * 3 + 1]);
                    uintPtr[j * 4 + 2] = Daldarix.Common.Base.Types.Colors.FloatToByte(floatPtr[j * 3 + 2]);
                    uintPtr[j * 4 + 3] = 0xFF;
                }
            });
        }

        /// <summary>
        /// Two passes: a serial scan finds minZ and maxZ among depths below float.MaxValue / 1e5,
        /// then a parallel pass maps each depth to grey as (f - minZ) / range; e.g. depths 2 to 10
        /// give range 8, so depth 6 becomes 0.5 before FloatToByte.
        /// </summary>
        private unsafe void WriteDepth_32F(IntPtr data, int width, int height, DataBox dataBox)
        {
            float max = float.MaxValue / 1e5f;
            float minZ = max;
            float maxZ = -max;

            for (int i = 0; i < height; ++i)
            {
                dataBox.Data.Seek(i * dataBox.RowPitch, System.IO.SeekOrigin.Begin);
                for (int j = 0; j < width; ++j)
                {
                    float f = *(((float*)data.ToPointer()) + i * width + j);
                    //	Sky is not intersectable during parallel ray trace.
                    if (f >= max)
                    {
                        continue;
                    }
                    if (f > maxZ)
                    {
                        maxZ = f;
                    }
                    if (f < minZ)
                    {
                        minZ = f;
                    }
                }
            }

            // If every depth is at or above the cutoff, minZ and maxZ keep their start values and
            // range comes out negative; if all depths are equal it is 0 and invRange infinite.
            // Both cases take the unscaled branch below.
            float range = maxZ - minZ;
            float invRange = 1.0f / range;

            //  Resilience for smallish distant depth.
            const float proximityThreshold = .1f;

            int srcRowLen = width;
            int dstRowLen = dataBox.RowPitch;
            Parallel.For(0, height, i =>
            {
                float* floatPtr = (float*)(((int*)data.ToPointer()) + i * srcRowLen);
                byte* uintPtr = ((byte*)dataBox.Data.DataPointer.ToPointer()) + i * dstRowLen;
                for (int j = 0; j < width; ++j)
                {
                    // Ranges of 0.1 or less skip the scaling and use the raw offset from minZ,
                    // e.g. depths 5.00 to 5.08 give 0 to 0.08 instead of 0 to 1.
                    byte q = range <= proximityThreshold
                        ? Colors.FloatToByte((floatPtr[j] - minZ))
                        : Colors.FloatToByte((floatPtr[j] - minZ) * invRange);
                    uintPtr[j * 4 + 0] = q;
                    uintPtr[j * 4 + 1] = q;
                    uintPtr[j * 4 + 2] = q;
                    uintPtr[j * 4 + 3] = 0xFF;
                }
            });
        }

        /// <summary>
        /// Each float goes through FloatToByte unchanged into the three colour bytes, giving grey
        /// with opaque alpha; unlike depth there is no range normalization.
        /// </summary>
        private unsafe void WriteScalar_32F(IntPtr data, int width, int height, DataBox dataBox)
        {
            int srcRowLen = width;
            int dstRowLen = dataBox.RowPitch;
            Parallel.For(0, height, i =>
            {
                float* floatPtr = (float*)(((int*)data.ToPointer()) + i * srcRowLen);
                byte* uintPtr = ((byte*)dataBox.Data.DataPointer.ToPointer()) + i * dstRowLen;
                for (int j = 0; j < width; ++j)
                {
                    byte q = Colors.FloatToByte((floatPtr[j]));
                    uintPtr[j * 4 + 0] = q;
                    uintPtr[j * 4 + 1] = q;
                    uintPtr[j * 4 + 2] = q;
                    uintPtr[j * 4 + 3] = 0xFF;
                }
            });
        }

        /// <summary>
        /// Copies each row as raw bytes with no conversion or alpha fill; a source row is
        /// components × bytes per component × width, e.g. 4 × 1 × 800 = 3200 bytes, and RowPitch is
        /// passed as the destination capacity, so MemoryCopy throws if a source row is longer.
        /// </summary>
        private unsafe void WriteRgb_8(IntPtr data, int width, int height, int componentsPerPixel, int bytesPerComponent, DataBox dataBox)
        {
            int srcRowLen = componentsPerPixel * bytesPerComponent * width;
            int dstRowLen = dataBox.RowPitch;
            Parallel.For(0, height, i =>
            {
                System.Buffer.MemoryCopy
                    (((byte*)data.ToPointer()) + i * srcRowLen,
                        ((byte*)dataBox.Data.DataPointer.ToPointer()) + i * dstRowLen,
                        dstRowLen, srcRowLen);
            });
        }

        /// <summary>
        /// Builds the sampler from TextureSettings, with a comparison of Always, an anisotropy cap
        /// of 16 and an unbounded LOD range, then hands it to the overload below; TextureOperations
        /// plays no part here.
        /// </summary>
        public void ActivateTexture(IDeviceContext deviceContext, int textureslot, int samplerslot)
        {
            SlimDX.Direct3D11.SamplerDescription des = new SlimDX.Direct3D11.SamplerDescription();
            des.AddressU = TextureSettings.AddressU.ToSlimDX();
            des.AddressV = TextureSettings.AddressV.ToSlimDX();
            des.AddressW = TextureSettings.AddressW.ToSlimDX();
            des.BorderColor = new SlimDX.Color4(TextureSettings.BorderColor.ToInt());
            des.ComparisonFunction = SlimDX.Direct3D11.Comparison.Always;
            des.Filter = TextureSettings.Filter.ToSlimDX();
            des.MaximumAnisotropy = 16;
            des.MaximumLod = float.MaxValue;
            des.MinimumLod = 0;
            des.MipLodBias = TextureSettings.MipBias;
            ActivateTexture(textureslot, samplerslot, deviceContext, des);
        }

        /// <summary>
        /// Throws while there is no texture, including after Dispose or device loss. The view is
        /// made lazily on the first activation after each texture creation, since a size change and
        /// Dispose both clear it.
        /// </summary>
        public void ActivateTexture(int textureunit, int samplerslot, IDeviceContext deviceContext, SamplerDescription samplerDesc)
        {
            if (texture == null) { throw new ApplicationException("Attempted to activate an uninitialized RenderTarget."); }
            // The sampler state is built once and kept while the description stays the same; it
            // is released with the texture.
            if (sampler == null || !sampler.Description.Equals(samplerDesc))
            {
                sampler?.Dispose();
                sampler = SamplerState.FromDescription(deviceContext.Device, samplerDesc);
            }
            if (textureView == null)
            {
                textureView = new ShaderResourceView(deviceContext.Device, texture);
            }

            deviceContext.ImmediateContext.PixelShader.SetSampler(sampler, samplerslot);
            deviceContext.ImmediateContext.PixelShader.SetShaderResource(textureView, textureunit);
        }


        /// <summary>
        /// Releases and nulls texture, view and sampler, so it can be called repeatedly and a later
        /// BuildTexture can rebuild; the device event handlers stay attached.
        /// </summary>
        public void Dispose()
        {
            if (texture != null)
            {
                texture.Dispose();
            }
            texture = null;

            if (textureView != null)
            {
                textureView.Dispose();
            }
            textureView = null;

            if (sampler != null)
            {
                sampler.Dispose();
            }
            sampler = null;
        }
    }
}
