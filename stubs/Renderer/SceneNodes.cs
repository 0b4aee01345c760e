// Stand-in for the host renderer API's scene node types (options, groups, scene, instances, camera, shaders, meshes, images, lights).
using System.Collections.Generic;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Graphics.Geometry;

namespace Daldarix.Common.Interfaces.Raytrace.Data
{
    public class AttributeSet
    {
        public Dictionary<string, object> Attributes { get; private set; } = new Dictionary<string, object>();

        public void AssignAttribute<T>(string name, T value)
        {
            Attributes[name] = value;
        }

        public virtual AttributeSet Clone()
        {
            var copy = (AttributeSet)MemberwiseClone();
            copy.Attributes = new Dictionary<string, object>(Attributes);
            return copy;
        }
    }

    public class Options : AttributeSet
    {
    }

    public class Group : AttributeSet
    {
        public List<string> Attached { get; private set; } = new List<string>();

        public override AttributeSet Clone()
        {
            var copy = (Group)base.Clone();
            copy.Attached = new List<string>(Attached);
            return copy;
        }
    }

    public class Scene : AttributeSet
    {
        public string CameraInstance { get; set; }
        public string Options { get; set; }
        public string RootGroup { get; set; }
    }

    public class Instance : AttributeSet
    {
        public string Attached { get; set; }
    }

    public class InstanceTransform
    {
        public Matrix34 Transform { get; set; }
    }

    public class Ref
    {
        public string Reference { get; set; }
    }

    public class Camera : AttributeSet
    {
        public bool BackplateLensEffectsEnabled { get; set; }
        public bool BackplateTonemappingEnabled { get; set; }
        public float Aperture { get; set; }
        public double Aspect { get; set; }
        public float FocalLength { get; set; }
        public bool Orthographic { get; set; }
        public int ResolutionX { get; set; }
        public int ResolutionY { get; set; }
    }

    public class Texture : AttributeSet
    {
        public string Image { get; set; }
    }

    public class Function : AttributeSet
    {
        public string FunctionDecl { get; set; }
    }

    public class ShaderGraph : AttributeSet
    {
        public string ShaderGraphDecl { get; set; }
        public string DeclSourceFile { get; set; }
    }

    public class Light : AttributeSet
    {
        public enum LightShapes
        {
            Rectangular
        }

        public enum LightTypes
        {
            Area
        }

        public LightShapes LightShape { get; set; }
        public LightTypes LightType { get; set; }
    }

    public class Image : AttributeSet
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public byte[] Pixels { get; set; }
    }

    public class TriangleMesh : AttributeSet
    {
        public List<Face> Faces { get; set; }
        public List<Float3> Vertices { get; set; }
        public List<Float3> Normals { get; set; }
        public List<Float2> UVs { get; set; }
    }
}
