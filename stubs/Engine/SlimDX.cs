// Stand-in for SlimDX (Direct3D 11 through SlimDX): CPU-memory textures, mapping, sampler and shader-resource binding.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace SlimDX
{
    public struct Color4
    {
        public float Alpha;
        public float Red;
        public float Green;
        public float Blue;

        public Color4(int argb)
        {
            Alpha = ((argb >> 24) & 0xFF) / 255f;
            Red = ((argb >> 16) & 0xFF) / 255f;
            Green = ((argb >> 8) & 0xFF) / 255f;
            Blue = (argb & 0xFF) / 255f;
        }
    }

    public class DataStream : IDisposable
    {
        public DataStream(IntPtr dataPointer, long length)
        {
            DataPointer = dataPointer;
            Length = length;
        }

        public IntPtr DataPointer { get; private set; }

        public long Length { get; private set; }

        public long Position { get; set; }

        /// <summary>
        /// Keeps any resulting Position, even a negative one or one past Length; SlimDX throws when
        /// a seek leaves the stream.
        /// </summary>
        public long Seek(long offset, SeekOrigin origin)
        {
            if (origin == SeekOrigin.Begin)
            {
                Position = offset;
            }
            else if (origin == SeekOrigin.Current)
            {
                Position += offset;
            }
            else
            {
                Position = Length + offset;
            }
            return Position;
        }

        public void Dispose()
        {
        }
    }

    public class DataBox
    {
        public DataBox(int rowPitch, int slicePitch, DataStream data)
        {
            RowPitch = rowPitch;
            SlicePitch = slicePitch;
            Data = data;
        }

        public int RowPitch { get; private set; }

        public int SlicePitch { get; private set; }

        public DataStream Data { get; private set; }
    }
}

namespace SlimDX.DXGI
{
    public enum Format
    {
        Unknown = 0,
        R8G8B8A8_UNorm = 28,
        B8G8R8A8_UNorm = 87
    }

    public struct SampleDescription
    {
        public SampleDescription(int count, int quality)
        {
            Count = count;
            Quality = quality;
        }

        public int Count { get; set; }

        public int Quality { get; set; }
    }
}

namespace SlimDX.Direct3D11
{
    [Flags]
    public enum BindFlags
    {
        None = 0,
        VertexBuffer = 1,
        IndexBuffer = 2,
        ConstantBuffer = 4,
        ShaderResource = 8,
        RenderTarget = 32,
        DepthStencil = 64
    }

    [Flags]
    public enum CpuAccessFlags
    {
        None = 0,
        Write = 0x10000,
        Read = 0x20000
    }

    [Flags]
    public enum ResourceOptionFlags
    {
        None = 0,
        Shared = 2
    }

    public enum ResourceUsage
    {
        Default = 0,
        Immutable = 1,
        Dynamic = 2,
        Staging = 3
    }

    public enum MapMode
    {
        Read = 1,
        Write = 2,
        ReadWrite = 3,
        WriteDiscard = 4,
        WriteNoOverwrite = 5
    }

    [Flags]
    public enum MapFlags
    {
        None = 0,
        DoNotWait = 0x100000
    }

    [Flags]
    public enum FormatSupport
    {
        None = 0,
        Buffer = 0x1,
        Texture1D = 0x10,
        Texture2D = 0x20,
        Texture3D = 0x40,
        TextureCube = 0x80,
        ShaderLoadIntrinsic = 0x100,
        ShaderSampleIntrinsic = 0x200,
        MipMap = 0x1000,
        RenderTarget = 0x4000
    }

    public enum Comparison
    {
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8
    }

    public enum Filter
    {
        MinMagMipPoint = 0,
        MinMagPointMipLinear = 0x1,
        MinPointMagLinearMipPoint = 0x4,
        MinLinearMagMipPoint = 0x10,
        MinMagLinearMipPoint = 0x14,
        MinMagMipLinear = 0x15,
        Anisotropic = 0x55
    }

    public enum TextureAddressMode
    {
        Wrap = 1,
        Mirror = 2,
        Clamp = 3,
        Border = 4,
        MirrorOnce = 5
    }

    public class Device : IDisposable
    {
        /// <summary>
        /// Creates no Direct3D device, unlike SlimDX, whose Device constructors create one on a
        /// driver or adapter.
        /// </summary>
        public Device()
        {
            ImmediateContext = new DeviceContext();
        }

        public DeviceContext ImmediateContext { get; private set; }

        /// <summary>
        /// Answers from a fixed rule, not from the driver as SlimDX does: the two 8-bit
        /// four-channel formats get five flags, and all other formats get None.
        /// </summary>
        public FormatSupport CheckFormatSupport(SlimDX.DXGI.Format format)
        {
            if (format == SlimDX.DXGI.Format.B8G8R8A8_UNorm || format == SlimDX.DXGI.Format.R8G8B8A8_UNorm)
            {
                return FormatSupport.Texture2D | FormatSupport.ShaderSampleIntrinsic | FormatSupport.ShaderLoadIntrinsic
                    | FormatSupport.MipMap | FormatSupport.RenderTarget;
            }
            return FormatSupport.None;
        }

        public void Dispose()
        {
        }
    }

    public abstract class Resource : IDisposable
    {
        public bool Disposed { get; private set; }

        public virtual void Dispose()
        {
            Disposed = true;
        }
    }

    public struct Texture2DDescription
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public int MipLevels { get; set; }

        public int ArraySize { get; set; }

        public SlimDX.DXGI.Format Format { get; set; }

        public SlimDX.DXGI.SampleDescription SampleDescription { get; set; }

        public ResourceUsage Usage { get; set; }

        public BindFlags BindFlags { get; set; }

        public CpuAccessFlags CpuAccessFlags { get; set; }

        public ResourceOptionFlags OptionFlags { get; set; }
    }

    public class Texture2D : Resource
    {
        /// <summary>
        /// Allocates zeroed CPU memory of Width * 4 * Height bytes and ignores the format, mip
        /// levels, array size, usage and flags. Rows are exactly Width * 4 bytes (300 pixels give
        /// 1200), where a driver may pad them. A zero width or height gives a 1-byte block, where
        /// SlimDX throws.
        /// </summary>
        public Texture2D(Device device, Texture2DDescription description)
        {
            Description = description;
            RowPitch = description.Width * 4;
            SizeInBytes = RowPitch * description.Height;
            DataPointer = Marshal.AllocHGlobal(Math.Max(SizeInBytes, 1));
            unsafe
            {
                byte* bytes = (byte*)DataPointer.ToPointer();
                for (int i = 0; i < SizeInBytes; ++i)
                {
                    bytes[i] = 0;
                }
            }
        }

        public Texture2DDescription Description { get; private set; }

        public int RowPitch { get; private set; }

        public int SizeInBytes { get; private set; }

        public IntPtr DataPointer { get; private set; }

        public override void Dispose()
        {
            if (DataPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(DataPointer);
                DataPointer = IntPtr.Zero;
            }
            base.Dispose();
        }
    }

    public class ShaderResourceView : IDisposable
    {
        public ShaderResourceView(Device device, Resource resource)
        {
            Device = device;
            Resource = resource;
        }

        public Device Device { get; private set; }

        public Resource Resource { get; private set; }

        public bool Disposed { get; private set; }

        public void Dispose()
        {
            Disposed = true;
        }
    }

    public struct SamplerDescription
    {
        public Filter Filter { get; set; }

        public TextureAddressMode AddressU { get; set; }

        public TextureAddressMode AddressV { get; set; }

        public TextureAddressMode AddressW { get; set; }

        public float MipLodBias { get; set; }

        public int MaximumAnisotropy { get; set; }

        public Comparison ComparisonFunction { get; set; }

        public SlimDX.Color4 BorderColor { get; set; }

        public float MinimumLod { get; set; }

        public float MaximumLod { get; set; }
    }

    public class SamplerState : IDisposable
    {
        private SamplerState(Device device, SamplerDescription description)
        {
            Device = device;
            Description = description;
        }

        public Device Device { get; private set; }

        public SamplerDescription Description { get; private set; }

        public static SamplerState FromDescription(Device device, SamplerDescription description)
        {
            return new SamplerState(device, description);
        }

        public void Dispose()
        {
        }
    }

    public class PixelShaderWrapper
    {
        private readonly Dictionary<int, SamplerState> samplers = new Dictionary<int, SamplerState>();
        private readonly Dictionary<int, ShaderResourceView> shaderResources = new Dictionary<int, ShaderResourceView>();

        public void SetSampler(SamplerState sampler, int slot)
        {
            samplers[slot] = sampler;
        }

        public void SetShaderResource(ShaderResourceView resourceView, int slot)
        {
            shaderResources[slot] = resourceView;
        }

        public SamplerState[] GetSamplers(int startSlot, int count)
        {
            var result = new SamplerState[count];
            for (int i = 0; i < count; ++i)
            {
                samplers.TryGetValue(startSlot + i, out result[i]);
            }
            return result;
        }

        public ShaderResourceView[] GetShaderResources(int startSlot, int count)
        {
            var result = new ShaderResourceView[count];
            for (int i = 0; i < count; ++i)
            {
                shaderResources.TryGetValue(startSlot + i, out result[i]);
            }
            return result;
        }
    }

    public class DeviceContext : IDisposable
    {
        private readonly Dictionary<Resource, DataBox> mapped = new Dictionary<Resource, DataBox>();

        public DeviceContext()
        {
            PixelShader = new PixelShaderWrapper();
        }

        public PixelShaderWrapper PixelShader { get; private set; }

        /// <summary>
        /// Returns the texture's own buffer whatever the slices, mode and flags, so WriteDiscard
        /// keeps the old contents. A texture without CPU access still maps, where SlimDX throws,
        /// and a resource that is not a Texture2D throws InvalidCastException.
        /// </summary>
        public DataBox MapSubresource(Resource resource, int mipSlice, int arraySlice, MapMode mode, MapFlags flags)
        {
            var texture = (Texture2D)resource;
            var box = new DataBox(texture.RowPitch, texture.SizeInBytes, new DataStream(texture.DataPointer, texture.SizeInBytes));
            mapped[resource] = box;
            return box;
        }

        /// <summary>
        /// The subresource index is ignored.
        /// </summary>
        public void UnmapSubresource(Resource resource, int subresource)
        {
            mapped.Remove(resource);
        }

        public bool IsMapped(Resource resource)
        {
            return mapped.ContainsKey(resource);
        }

        public void Dispose()
        {
        }
    }
}
