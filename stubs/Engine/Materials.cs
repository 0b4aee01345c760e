// Stand-in for the engine's drawing materials: user materials, the post-process material and its filters, texture sets.
using Daldarix.Common.Base.Types;
using Daldarix.Common.Graphics.Direct3DWrapper;

namespace Daldarix.Common.Graphics.Material
{
    public abstract class BaseMaterial
    {
        public virtual BaseMaterial Clone()
        {
            return (BaseMaterial)MemberwiseClone();
        }
    }

    public class UserMaterial : BaseMaterial
    {
        public UserMaterial()
        {
            DiffuseColor = new Color4(1f, 1f, 1f, 1f);
        }

        public Color4 DiffuseColor { get; set; }
    }

    public class ColorMaterial : UserMaterial
    {
    }

    public class GenericMdlMaterial : UserMaterial
    {
    }

    public class MultiLayerRuntimeMaterial : UserMaterial
    {
    }

    public class GenericMaterial : UserMaterial
    {
    }

    public class MetallicPaintMaterial : UserMaterial
    {
    }

    public class GlassMaterial : UserMaterial
    {
    }

    public class ThinFilmMaterial : UserMaterial
    {
    }

    public class SubsurfaceMaterial : UserMaterial
    {
    }

    public class TextureSet
    {
    }

    public enum PostProcessFilterEnum
    {
        Copy,
        PlanarReprojection,
        PlanarReprojectionStitchingLuminance,
        fillcopystitchluminance
    }

    public class PostProcessMaterial : BaseMaterial
    {
        public PostProcessFilterEnum PostProcessFilter { get; set; }

        public ITextureUsage PostProcessMap { get; set; }

        public ITextureUsage PostProcessLuminance { get; set; }

        public Float3 ViewVector00 { get; set; }

        public Float3 ViewVector10 { get; set; }

        public Float3 ViewVector01 { get; set; }

        public Float3 ViewVector11 { get; set; }
    }
}
