// Stand-in for the engine's asset handles and asset wrappers: image/mesh handles, texture and mesh wrappers, texture usages built from wrappers.
using System;
using System.Collections.Generic;

namespace Daldarix.Common.Asset.Asset
{
    using Daldarix.Common.Graphics.Geometry;
    using Daldarix.Common.Interfaces.Draw;

    public interface IAssetHandle
    {
        Guid Guid { get; }
    }

    public class ImageHandle : IAssetHandle
    {
        public ImageHandle()
        {
            Guid = Guid.NewGuid();
        }

        public Guid Guid { get; set; }
    }

    public class UriImageHandle : ImageHandle
    {
        public Uri Uri { get; set; }
    }

    public class ProceduralMeshHandle : IAssetHandle
    {
        public ProceduralMeshHandle(ProceduralMeshType proceduralMeshType, ProceduralMeshData proceduralMeshData)
        {
            Guid = Guid.NewGuid();
            ProceduralMeshType = proceduralMeshType;
            ProceduralMeshData = proceduralMeshData;
        }

        public Guid Guid { get; set; }

        public ProceduralMeshType ProceduralMeshType { get; private set; }

        public ProceduralMeshData ProceduralMeshData { get; private set; }
    }

    public class TextureConstructionInfo
    {
        public TextureConstructionInfo()
        {
            TextureSettings = new TextureSettings();
            TextureOperations = new TextureOperations();
        }

        public ImageHandle ImageHandle { get; set; }

        public TextureSettings TextureSettings { get; set; }

        public TextureOperations TextureOperations { get; set; }
    }
}

namespace Daldarix.Common.Graphics.Material
{
    using Daldarix.Common.Graphics.Geometry;

    public interface ITextureWrapper
    {
        Daldarix.Common.Base.Types.Int2 Resolution { get; }

        Daldarix.Exchange.Imaging.Types.Image AssetImage { get; }

        double AspectRatio { get; }
    }

    public interface IMeshWrapper
    {
        IMesh Mesh { get; }
    }
}

namespace Daldarix.Common.Asset.Direct3DWrapper
{
    using Daldarix.Common.Asset.Asset;
    using Daldarix.Common.Graphics.Direct3DWrapper;
    using Daldarix.Common.Graphics.Geometry;
    using Daldarix.Common.Graphics.Material;
    using Daldarix.Common.Interfaces.Draw;
    using Daldarix.Common.Interfaces.Framework;

    public class MeshWrapper : IMeshWrapper
    {
        public MeshWrapper(IMesh mesh)
        {
            Mesh = mesh;
        }

        public IMesh Mesh { get; private set; }
    }

    public class TextureWrapper : ITextureWrapper
    {
        public TextureWrapper(Daldarix.Exchange.Imaging.Types.Image image)
        {
            AssetImage = image;
        }

        public Daldarix.Exchange.Imaging.Types.Image AssetImage { get; private set; }

        public Daldarix.Common.Base.Types.Int2 Resolution
        {
            get { return new Daldarix.Common.Base.Types.Int2(AssetImage.PrimaryImageBuffer.Width, AssetImage.PrimaryImageBuffer.Height); }
        }

        public double AspectRatio
        {
            get { return (double)AssetImage.PrimaryImageBuffer.Width / AssetImage.PrimaryImageBuffer.Height; }
        }
    }

    public class TextureAssetStorage
    {
        private readonly Dictionary<ITextureWrapper, SlimDX.Direct3D11.Texture2D> textures = new Dictionary<ITextureWrapper, SlimDX.Direct3D11.Texture2D>();

        public SlimDX.Direct3D11.Texture2D GetTexture(ITextureWrapper wrapper, SlimDX.Direct3D11.Device device)
        {
            SlimDX.Direct3D11.Texture2D texture;
            if (!textures.TryGetValue(wrapper, out texture))
            {
                var resolution = wrapper.Resolution;
                texture = new SlimDX.Direct3D11.Texture2D(device, new SlimDX.Direct3D11.Texture2DDescription
                {
                    Width = resolution.x,
                    Height = resolution.y,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = SlimDX.DXGI.Format.B8G8R8A8_UNorm,
                    SampleDescription = new SlimDX.DXGI.SampleDescription(1, 0),
                    Usage = SlimDX.Direct3D11.ResourceUsage.Default,
                    BindFlags = SlimDX.Direct3D11.BindFlags.ShaderResource
                });
                CopyImage(wrapper.AssetImage.PrimaryImageBuffer, texture);
                textures[wrapper] = texture;
            }
            return texture;
        }

        // The image's pixels as 8-bit B, G, R, A (the Single buffer format), row by row at the texture's pitch.
        private static void CopyImage(Daldarix.Exchange.Imaging.Types.ImageBuffer buffer, SlimDX.Direct3D11.Texture2D texture)
        {
            var bgra = new Daldarix.Exchange.Imaging.Types.ImageBuffer(Daldarix.Exchange.Imaging.Types.ImageBufferFormat.Single, buffer.Width, buffer.Height);
            var rowLength = buffer.Width * 4;
            for (var y = 0; y < buffer.Height; y++)
            {
                for (var x = 0; x < buffer.Width; x++)
                {
                    Daldarix.Common.Image.PixelAccess.Set(bgra, x, y, Daldarix.Common.Image.PixelAccess.Get(buffer, x, y));
                }
                System.Runtime.InteropServices.Marshal.Copy(bgra.PixelData, y * rowLength, texture.DataPointer + y * texture.RowPitch, rowLength);
            }
        }
    }

    public class AssetTextureWrapperUsage : ITextureUsage
    {
        private readonly TextureAssetStorage storage;
        private ITextureWrapper wrapper;
        private TextureConstructionInfo constructionInfo;
        private SlimDX.Direct3D11.Texture2D texture;

        public AssetTextureWrapperUsage(TextureAssetStorage storage)
        {
            this.storage = storage;
        }

        public ITextureWrapper TextureWrapper
        {
            get { return wrapper; }
        }

        public TextureConstructionInfo ConstructionInfo
        {
            get { return constructionInfo; }
        }

        public void Initialize(ITextureWrapper textureWrapper, TextureConstructionInfo info)
        {
            wrapper = textureWrapper;
            constructionInfo = info;
        }

        public Daldarix.Common.Base.Types.Int2 Resolution
        {
            get { return wrapper.Resolution; }
        }

        public Daldarix.Common.Base.Types.Float4 ResolutionSpread
        {
            get
            {
                var resolution = Resolution;
                return new Daldarix.Common.Base.Types.Float4(0.5f / resolution.x, 0.5f / resolution.y, 1f / resolution.x, 1f / resolution.y);
            }
        }

        public TextureOperations TextureOperations
        {
            get { return constructionInfo.TextureOperations; }
        }

        public TextureSettings TextureSettings
        {
            get { return constructionInfo.TextureSettings; }
        }

        public bool IsInitialized()
        {
            return wrapper != null;
        }

        public bool IsUsableTexture()
        {
            return texture != null;
        }

        public void BuildTexture(IDeviceContext deviceContext)
        {
            texture = storage.GetTexture(wrapper, deviceContext.Device);
        }

        public void ActivateTexture(IDeviceContext deviceContext, int textureslot, int samplerslot)
        {
            var description = new SlimDX.Direct3D11.SamplerDescription
            {
                AddressU = TextureSettings.AddressU.ToSlimDX(),
                AddressV = TextureSettings.AddressV.ToSlimDX(),
                AddressW = TextureSettings.AddressW.ToSlimDX(),
                Filter = TextureSettings.Filter.ToSlimDX(),
                MipLodBias = TextureSettings.MipBias,
                ComparisonFunction = SlimDX.Direct3D11.Comparison.Always,
                MaximumLod = float.MaxValue
            };
            ActivateTexture(textureslot, samplerslot, deviceContext, description);
        }

        public void ActivateTexture(int textureunit, int samplerslot, IDeviceContext deviceContext, SlimDX.Direct3D11.SamplerDescription samplerDesc)
        {
            deviceContext.ImmediateContext.PixelShader.SetSampler(SlimDX.Direct3D11.SamplerState.FromDescription(deviceContext.Device, samplerDesc), samplerslot);
            deviceContext.ImmediateContext.PixelShader.SetShaderResource(new SlimDX.Direct3D11.ShaderResourceView(deviceContext.Device, texture), textureunit);
        }
    }
}
