// Stand-in for the host geometry maths: bounding boxes and spheres, planes, rays and the camera frustum.
using System;
using Daldarix.Common.Base.Types;

namespace Daldarix.Common.Base.GeometryMath
{
    public class AxisAlignedBoundingBox
    {
        public Float3 Min;
        public Float3 Max;

        public AxisAlignedBoundingBox()
        {
        }

        public AxisAlignedBoundingBox(Float3 min, Float3 max)
        {
            Min = min;
            Max = max;
        }

        // Inverted extremes, so that the first Union sets the box.
        public void SetAccumulationStartValues()
        {
            Min = new Float3(float.MaxValue, float.MaxValue, float.MaxValue);
            Max = new Float3(-float.MaxValue, -float.MaxValue, -float.MaxValue);
        }

        public void Union(Float3 point)
        {
            Min = Float3.Min(Min, point);
            Max = Float3.Max(Max, point);
        }

        public void Union(AxisAlignedBoundingBox other)
        {
            if (other == null || other.IsInverted())
            {
                return;
            }
            Min = Float3.Min(Min, other.Min);
            Max = Float3.Max(Max, other.Max);
        }

        public bool IsInverted()
        {
            return Min.x > Max.x || Min.y > Max.y || Min.z > Max.z;
        }

        public AxisAlignedBoundingBox GetBoundingBox()
        {
            return this;
        }

        // The sphere through the corners: centred on the box, radius half the diagonal.
        public BoundingSphere GetBoundingSphere()
        {
            return new BoundingSphere((Min + Max) * 0.5f, Float3.Distance(Min, Max) * 0.5f);
        }
    }

    public struct BoundingSphere
    {
        public Float3 Center;
        public float Radius;

        public BoundingSphere(Float3 center, float radius)
        {
            Center = center;
            Radius = radius;
        }
    }

    // Points p on the plane satisfy Dot(Normal, p) + Distance == 0.
    public struct Plane
    {
        public Float3 Normal;
        public float Distance;

        public static Plane FromNormalAndPoint(Float3 normal, Float3 point)
        {
            var unit = normal.Normalized();
            return new Plane { Normal = unit, Distance = -Float3.Dot(unit, point) };
        }
    }

    public struct Ray
    {
        public Float3 Origin;
        public Float3 Direction;
    }

    public class Frustum
    {
        public Matrix34 CameraMatrix { get; set; }
        public CameraTypes CameraType { get; set; }
        // Vertical field of view in radians.
        public float PerspectiveVFov { get; set; }
        public float AspectRatio { get; set; }
        public float NearPlane { get; set; }
        public float FarPlane { get; set; }
        public Float2 ShiftCenter { get; set; }
        public Float2 ShiftCrop { get; set; } = new Float2(1f, 1f);

        // The world ray through a screen point, x and y in -1..1 (y up); the camera looks down its -c axis.
        public Ray CalculateRay(Float2 screen)
        {
            var tanHalf = (float)Math.Tan(PerspectiveVFov * 0.5f);
            var x = screen.x * ShiftCrop.x + ShiftCenter.x;
            var y = screen.y * ShiftCrop.y + ShiftCenter.y;
            var direction = new Float3(x * tanHalf * AspectRatio, y * tanHalf, -1f);
            return new Ray { Origin = CameraMatrix.d, Direction = CameraMatrix.Transform3x3(direction).Normalized() };
        }
    }

    public static class CameraHelpers
    {
        public static Frustum GenerateFrustum(Daldarix.Common.DataModel.DataModels.ICameraDataModel camera, float aspectRatio, float nearPlane, float farPlane)
        {
            return new Frustum
            {
                CameraMatrix = camera.CameraMatrix,
                CameraType = camera.CameraType,
                PerspectiveVFov = camera.VerticalFieldOfView,
                AspectRatio = aspectRatio,
                NearPlane = nearPlane,
                FarPlane = farPlane
            };
        }
    }
}
