// Stand-in for the drawing engine's texture description types: texture operations, sampler settings, addressing, filtering, target formats.
using System;

namespace Daldarix.Common.Interfaces.Draw
{
    public enum TextureAddress
    {
        Wrap,
        Mirror,
        Clamp,
        Border,
        MirrorOnce
    }

    public enum TextureFilter
    {
        Point,
        Linear,
        MipPoint,
        Anisotropic
    }

    public enum Format
    {
        D2_UnsignedNormInt_Unorm
    }

    public class TextureOperations
    {
        public TextureOperations()
        {
            TileS = 1;
            TileT = 1;
        }

        public bool FlipRB { get; set; }

        public float TileS { get; set; }

        public float TileT { get; set; }

        public float ShiftS { get; set; }

        public float ShiftT { get; set; }

        public bool EnableTransparencyFromAlpha { get; set; }

        public bool EnableTextureModulation { get; set; }

        public bool EnableRGBEExpansion { get; set; }
    }

    public class TextureSettings
    {
        public TextureAddress AddressU { get; set; }

        public TextureAddress AddressV { get; set; }

        public TextureAddress AddressW { get; set; }

        public Daldarix.Common.Base.Types.Color4 BorderColor { get; set; }

        public TextureFilter Filter { get; set; }

        public float MipBias { get; set; }
    }
}

namespace Daldarix.Common.Graphics.Direct3DWrapper
{
    using Daldarix.Common.Interfaces.Draw;

    public static class TextureSettingsExtensions
    {
        public static SlimDX.Direct3D11.TextureAddressMode ToSlimDX(this TextureAddress address)
        {
            switch (address)
            {
                case TextureAddress.Mirror:
                    return SlimDX.Direct3D11.TextureAddressMode.Mirror;
                case TextureAddress.Clamp:
                    return SlimDX.Direct3D11.TextureAddressMode.Clamp;
                case TextureAddress.Border:
                    return SlimDX.Direct3D11.TextureAddressMode.Border;
                case TextureAddress.MirrorOnce:
                    return SlimDX.Direct3D11.TextureAddressMode.MirrorOnce;
                default:
                    return SlimDX.Direct3D11.TextureAddressMode.Wrap;
            }
        }

        public static SlimDX.Direct3D11.Filter ToSlimDX(this TextureFilter filter)
        {
            switch (filter)
            {
                case TextureFilter.Point:
                    return SlimDX.Direct3D11.Filter.MinMagMipPoint;
                case TextureFilter.MipPoint:
                    return SlimDX.Direct3D11.Filter.MinMagLinearMipPoint;
                case TextureFilter.Anisotropic:
                    return SlimDX.Direct3D11.Filter.Anisotropic;
                default:
                    return SlimDX.Direct3D11.Filter.MinMagMipLinear;
            }
        }
    }

    public interface ITextureUsage
    {
        Daldarix.Common.Base.Types.Int2 Resolution { get; }

        Daldarix.Common.Base.Types.Float4 ResolutionSpread { get; }

        TextureOperations TextureOperations { get; }

        TextureSettings TextureSettings { get; }

        bool IsInitialized();

        bool IsUsableTexture();

        void BuildTexture(Daldarix.Common.Interfaces.Framework.IDeviceContext deviceContext);

        void ActivateTexture(Daldarix.Common.Interfaces.Framework.IDeviceContext deviceContext, int textureslot, int samplerslot);

        void ActivateTexture(int textureunit, int samplerslot, Daldarix.Common.Interfaces.Framework.IDeviceContext deviceContext, SlimDX.Direct3D11.SamplerDescription samplerDesc);
    }
}
