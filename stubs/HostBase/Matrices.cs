// Stand-in for the host base types: affine Matrix34 (a, b, c axes and d translation) and the 4x4 Matrix44.
using System;

namespace Daldarix.Common.Base.Types
{
    // A point p maps to a * p.x + b * p.y + c * p.z + d. Cameras look down their -c axis.
    public struct Matrix34
    {
        public Float3 a;
        public Float3 b;
        public Float3 c;
        public Float3 d;

        public Matrix34(Float3 a, Float3 b, Float3 c, Float3 d)
        {
            this.a = a;
            this.b = b;
            this.c = c;
            this.d = d;
        }

        public Matrix34(float ax, float ay, float az, float bx, float by, float bz, float cx, float cy, float cz, float dx, float dy, float dz)
            : this(new Float3(ax, ay, az), new Float3(bx, by, bz), new Float3(cx, cy, cz), new Float3(dx, dy, dz))
        {
        }

        public static Matrix34 Identity
        {
            get { return new Matrix34(Float3.XAxis, Float3.YAxis, Float3.ZAxis, Float3.Origin); }
        }

        public Float3 Transform(Float3 point)
        {
            return Transform3x3(point) + d;
        }

        public Float3 Transform3x3(Float3 vector)
        {
            return a * vector.x + b * vector.y + c * vector.z;
        }

        // Scale, then rotate by Euler angles in radians (about x, then y, then z), then translate.
        public static Matrix34 Compose(Float3 translation, Float3 scale, Float3 rotation)
        {
            return new Matrix34(
                Rotate(Float3.XAxis, rotation) * scale.x,
                Rotate(Float3.YAxis, rotation) * scale.y,
                Rotate(Float3.ZAxis, rotation) * scale.z,
                translation);
        }

        private static Float3 Rotate(Float3 v, Float3 angles)
        {
            float cos = (float)Math.Cos(angles.x), sin = (float)Math.Sin(angles.x);
            v = new Float3(v.x, v.y * cos - v.z * sin, v.y * sin + v.z * cos);
            cos = (float)Math.Cos(angles.y);
            sin = (float)Math.Sin(angles.y);
            v = new Float3(v.x * cos + v.z * sin, v.y, -v.x * sin + v.z * cos);
            cos = (float)Math.Cos(angles.z);
            sin = (float)Math.Sin(angles.z);
            return new Float3(v.x * cos - v.y * sin, v.x * sin + v.y * cos, v.z);
        }

        // Inverse of a rotation plus translation: the transposed axes and the back-rotated, negated translation.
        public static Matrix34 InvertOrthonormal(Matrix34 m)
        {
            return new Matrix34(
                new Float3(m.a.x, m.b.x, m.c.x),
                new Float3(m.a.y, m.b.y, m.c.y),
                new Float3(m.a.z, m.b.z, m.c.z),
                -new Float3(Float3.Dot(m.a, m.d), Float3.Dot(m.b, m.d), Float3.Dot(m.c, m.d)));
        }

        // General affine inverse; the rows of the inverse 3x3 part are the axis cross products over the determinant.
        public Matrix34 Invert()
        {
            var determinant = Float3.Dot(a, Float3.Cross(b, c));
            var inverse = 1f / determinant;
            var r0 = Float3.Cross(b, c) * inverse;
            var r1 = Float3.Cross(c, a) * inverse;
            var r2 = Float3.Cross(a, b) * inverse;
            return new Matrix34(
                new Float3(r0.x, r1.x, r2.x),
                new Float3(r0.y, r1.y, r2.y),
                new Float3(r0.z, r1.z, r2.z),
                -new Float3(Float3.Dot(r0, d), Float3.Dot(r1, d), Float3.Dot(r2, d)));
        }

        // Placement of a camera at eye looking at target: c points back from the target to the eye.
        public static Matrix34 LookAt(Float3 eye, Float3 target, Float3 up)
        {
            var back = (eye - target).Normalized();
            var right = Float3.Cross(up, back).Normalized();
            return new Matrix34(right, Float3.Cross(back, right), back, eye);
        }

        // A camera orbiting target at distance: elevation above the xz plane, azimuth about y from +z,
        // then roll about the view axis (angles in radians).
        public static Matrix34 PolarCamera(Float3 target, float distance, float elevation, float azimuth, float roll)
        {
            var direction = new Float3(
                (float)(Math.Cos(elevation) * Math.Sin(azimuth)),
                (float)Math.Sin(elevation),
                (float)(Math.Cos(elevation) * Math.Cos(azimuth)));
            var m = LookAt(target + direction * distance, target, Float3.YAxis);
            float cos = (float)Math.Cos(roll), sin = (float)Math.Sin(roll);
            var a = m.a * cos + m.b * sin;
            var b = m.b * cos - m.a * sin;
            return new Matrix34(a, b, m.c, m.d);
        }

        // Row-vector layout: rows a, b, c, d with the last column 0, 0, 0, 1.
        public Matrix44 ToMatrix44()
        {
            return new Matrix44(
                a.x, a.y, a.z, 0f,
                b.x, b.y, b.z, 0f,
                c.x, c.y, c.z, 0f,
                d.x, d.y, d.z, 1f);
        }

        public override string ToString()
        {
            return "[" + a + " " + b + " " + c + " " + d + "]";
        }
    }

    // Row-vector convention (v' = v * M), so transforms chain left to right.
    public struct Matrix44
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public Matrix44(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
            float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        // Right-handed perspective projection looking down -z; fovY in radians.
        public static Matrix44 PerspectiveFov(float fovY, float aspect, float near, float far)
        {
            var yScale = 1f / (float)Math.Tan(fovY * 0.5f);
            var xScale = yScale / aspect;
            var depth = far / (near - far);
            return new Matrix44(
                xScale, 0f, 0f, 0f,
                0f, yScale, 0f, 0f,
                0f, 0f, depth, -1f,
                0f, 0f, near * depth, 0f);
        }

        public static Matrix44 operator *(Matrix44 l, Matrix44 r)
        {
            return new Matrix44(
                l.M11 * r.M11 + l.M12 * r.M21 + l.M13 * r.M31 + l.M14 * r.M41,
                l.M11 * r.M12 + l.M12 * r.M22 + l.M13 * r.M32 + l.M14 * r.M42,
                l.M11 * r.M13 + l.M12 * r.M23 + l.M13 * r.M33 + l.M14 * r.M43,
                l.M11 * r.M14 + l.M12 * r.M24 + l.M13 * r.M34 + l.M14 * r.M44,
                l.M21 * r.M11 + l.M22 * r.M21 + l.M23 * r.M31 + l.M24 * r.M41,
                l.M21 * r.M12 + l.M22 * r.M22 + l.M23 * r.M32 + l.M24 * r.M42,
                l.M21 * r.M13 + l.M22 * r.M23 + l.M23 * r.M33 + l.M24 * r.M43,
                l.M21 * r.M14 + l.M22 * r.M24 + l.M23 * r.M34 + l.M24 * r.M44,
                l.M31 * r.M11 + l.M32 * r.M21 + l.M33 * r.M31 + l.M34 * r.M41,
                l.M31 * r.M12 + l.M32 * r.M22 + l.M33 * r.M32 + l.M34 * r.M42,
                l.M31 * r.M13 + l.M32 * r.M23 + l.M33 * r.M33 + l.M34 * r.M43,
                l.M31 * r.M14 + l.M32 * r.M24 + l.M33 * r.M34 + l.M34 * r.M44,
                l.M41 * r.M11 + l.M42 * r.M21 + l.M43 * r.M31 + l.M44 * r.M41,
                l.M41 * r.M12 + l.M42 * r.M22 + l.M43 * r.M32 + l.M44 * r.M42,
                l.M41 * r.M13 + l.M42 * r.M23 + l.M43 * r.M33 + l.M44 * r.M43,
                l.M41 * r.M14 + l.M42 * r.M24 + l.M43 * r.M34 + l.M44 * r.M44);
        }
    }
}
