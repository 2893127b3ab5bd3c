// Stand-in for RhinoCommon's geometry types (Rhino cannot run here): points, vectors,
// bounding boxes, translations and a point-set geometry that the stand-in's importer makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));

        public Point3d Min { get; }
        public Point3d Max { get; }
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid) return b;
            if (!b.IsValid) return a;
            return new BoundingBox(
                new Point3d(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
        }

        public override string ToString() => IsValid ? Min + " .. " + Max : "empty";
    }

    public struct Transform
    {
        private Vector3d move;

        /// <summary>
        /// Holds only a translation, which Apply adds to a point; RhinoCommon's Transform is a full
        /// 4x4 matrix and has no Apply method.
        /// </summary>
        public static Transform Translation(Vector3d motion) => new Transform { move = motion };

        public Point3d Apply(Point3d p) => new Point3d(p.X + move.X, p.Y + move.Y, p.Z + move.Z);
    }

    public abstract class GeometryBase
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
        /// <summary>
        /// Returns nothing here, while RhinoCommon's GeometryBase.Transform is not abstract and
        /// returns whether the change succeeded.
        /// </summary>
        public abstract void Transform(Transform xform);
    }

    /// <summary>The points of one imported group.</summary>
    public class PointCloud : GeometryBase
    {
        public PointCloud(IEnumerable<Point3d> points) { Points = points.ToList(); }

        public List<Point3d> Points { get; private set; }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            if (Points.Count == 0) return BoundingBox.Empty;
            return new BoundingBox(
                new Point3d(Points.Min(p => p.X), Points.Min(p => p.Y), Points.Min(p => p.Z)),
                new Point3d(Points.Max(p => p.X), Points.Max(p => p.Y), Points.Max(p => p.Z)));
        }

        public override void Transform(Transform xform) { Points = Points.Select(xform.Apply).ToList(); }
    }
}
