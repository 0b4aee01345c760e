// Stand-in for the engine's geometry library: meshes, procedural sphere and plane meshes, projected texture coordinates.
using System;
using System.Collections.Generic;
using Daldarix.Common.Base.GeometryMath;
using Daldarix.Common.Base.Types;

namespace Daldarix.Common.Graphics.Geometry
{
    public struct Face
    {
        public int A;
        public int B;
        public int C;

        public Face(int a, int b, int c)
        {
            A = a;
            B = b;
            C = c;
        }
    }

    public class TextureCoordinateSet
    {
        public TextureCoordinateSet()
        {
            Tex2 = new List<Float2>();
        }

        public List<Float2> Tex2 { get; set; }
    }

    public interface IMesh
    {
        List<Float3> Vertices { get; }

        List<Float3> Normals { get; }

        List<TextureCoordinateSet> TextureCoordinates { get; }

        List<Face> Faces { get; }

        List<int> FacesStrip { get; }

        bool HasFaces { get; }

        bool HasFacesStrip { get; }

        bool HasAnyFaces { get; }
    }

    public class Mesh : IMesh
    {
        public Mesh()
        {
            Vertices = new List<Float3>();
            Normals = new List<Float3>();
            TextureCoordinates = new List<TextureCoordinateSet>();
            Faces = new List<Face>();
            FacesStrip = new List<int>();
        }

        public List<Float3> Vertices { get; private set; }

        public List<Float3> Normals { get; private set; }

        public List<TextureCoordinateSet> TextureCoordinates { get; private set; }

        public List<Face> Faces { get; private set; }

        public List<int> FacesStrip { get; private set; }

        public bool HasFaces
        {
            get { return Faces.Count > 0; }
        }

        public bool HasFacesStrip
        {
            get { return FacesStrip.Count > 2; }
        }

        public bool HasAnyFaces
        {
            get { return HasFaces || HasFacesStrip; }
        }
    }

    public enum ProceduralMeshType
    {
        Sphere,
        Plane
    }

    public abstract class ProceduralMeshData
    {
        protected ProceduralMeshData()
        {
            Transform = Matrix34.Identity;
        }

        public Matrix34 Transform { get; set; }
    }

    public class ProceduralSphereData : ProceduralMeshData
    {
        public ProceduralSphereData(float radius)
        {
            Radius = radius;
        }

        public float Radius { get; set; }
    }

    // Extent gives the minimum and maximum coordinate along both in-plane axes; subdivisions the cells per axis.
    public class ProceduralPlaneData : ProceduralMeshData
    {
        public ProceduralPlaneData(Plane plane, Float2 extent, int subdivisions)
        {
            Plane = plane;
            Extent = extent;
            Subdivisions = subdivisions;
        }

        public Plane Plane { get; set; }

        public Float2 Extent { get; set; }

        public int Subdivisions { get; set; }
    }

    public static class ProceduralMeshCreator
    {
        private const int SphereSegments = 32;
        private const int SphereRings = 16;

        public static IMesh GenerateProcedural(ProceduralMeshType type, ProceduralMeshData data)
        {
            var mesh = type == ProceduralMeshType.Sphere
                ? GenerateSphere((ProceduralSphereData)data)
                : GeneratePlane((ProceduralPlaneData)data);
            for (int i = 0; i < mesh.Vertices.Count; ++i)
            {
                mesh.Vertices[i] = data.Transform.Transform(mesh.Vertices[i]);
                mesh.Normals[i] = data.Transform.Transform3x3(mesh.Normals[i]).Normalized();
            }
            return mesh;
        }

        private static Mesh GenerateSphere(ProceduralSphereData data)
        {
            var mesh = new Mesh();
            var uvs = new TextureCoordinateSet();
            for (int ring = 0; ring <= SphereRings; ++ring)
            {
                double theta = Math.PI * ring / SphereRings;
                for (int segment = 0; segment <= SphereSegments; ++segment)
                {
                    double phi = 2 * Math.PI * segment / SphereSegments;
                    var normal = new Float3((float)(Math.Sin(theta) * Math.Cos(phi)), (float)Math.Cos(theta), (float)(Math.Sin(theta) * Math.Sin(phi)));
                    mesh.Vertices.Add(normal * data.Radius);
                    mesh.Normals.Add(normal);
                    uvs.Tex2.Add(new Float2((float)segment / SphereSegments, (float)ring / SphereRings));
                }
            }
            int stride = SphereSegments + 1;
            for (int ring = 0; ring < SphereRings; ++ring)
            {
                for (int segment = 0; segment < SphereSegments; ++segment)
                {
                    int i0 = ring * stride + segment;
                    int i1 = i0 + stride;
                    mesh.Faces.Add(new Face(i0, i0 + 1, i1));
                    mesh.Faces.Add(new Face(i0 + 1, i1 + 1, i1));
                }
            }
            mesh.TextureCoordinates.Add(uvs);
            return mesh;
        }

        private static Mesh GeneratePlane(ProceduralPlaneData data)
        {
            var mesh = new Mesh();
            var uvs = new TextureCoordinateSet();
            var normal = data.Plane.Normal.Normalized();
            var helper = Math.Abs(normal.y) < 0.9f ? Float3.YAxis : Float3.XAxis;
            var u = Float3.Cross(helper, normal).Normalized();
            var v = Float3.Cross(normal, u);
            var origin = normal * -data.Plane.Distance;
            int cells = Math.Max(1, data.Subdivisions);
            float size = data.Extent.y - data.Extent.x;
            for (int j = 0; j <= cells; ++j)
            {
                for (int i = 0; i <= cells; ++i)
                {
                    float s = (float)i / cells;
                    float t = (float)j / cells;
                    mesh.Vertices.Add(origin + u * (data.Extent.x + s * size) + v * (data.Extent.x + t * size));
                    mesh.Normals.Add(normal);
                    uvs.Tex2.Add(new Float2(s, t));
                }
            }
            for (int j = 0; j < cells; ++j)
            {
                for (int i = 0; i < cells; ++i)
                {
                    int i0 = j * (cells + 1) + i;
                    int i1 = i0 + cells + 1;
                    mesh.Faces.Add(new Face(i0, i0 + 1, i1 + 1));
                    mesh.Faces.Add(new Face(i0, i1 + 1, i1));
                }
            }
            mesh.TextureCoordinates.Add(uvs);
            return mesh;
        }
    }

    // Projects points through a row-vector 4x4 matrix and maps clip space x, y in [-1, 1] to u, v in [0, 1].
    public class TextureCoordinateMappingPerspective
    {
        public TextureCoordinateMappingPerspective(Matrix44 projection)
        {
            Projection = projection;
        }

        public Matrix44 Projection { get; private set; }

        public Float2 Map(Float3 p)
        {
            var m = Projection;
            float x = p.x * m.M11 + p.y * m.M21 + p.z * m.M31 + m.M41;
            float y = p.x * m.M12 + p.y * m.M22 + p.z * m.M32 + m.M42;
            float w = p.x * m.M14 + p.y * m.M24 + p.z * m.M34 + m.M44;
            if (w == 0f)
            {
                w = 1f;
            }
            return new Float2(0.5f + 0.5f * x / w, 0.5f - 0.5f * y / w);
        }
    }

    public static class MeshOperator
    {
        public static void BuildTextureCoordinates(IMesh mesh, TextureCoordinateMappingPerspective mapping)
        {
            var uvs = new TextureCoordinateSet();
            foreach (var vertex in mesh.Vertices)
            {
                uvs.Tex2.Add(mapping.Map(vertex));
            }
            if (mesh.TextureCoordinates.Count == 0)
            {
                mesh.TextureCoordinates.Add(uvs);
            }
            else
            {
                mesh.TextureCoordinates[0] = uvs;
            }
        }
    }
}
