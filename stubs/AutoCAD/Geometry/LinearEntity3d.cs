// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Geometry's
// Curve3d, LinearEntity3d, Line3d, LineSegment3d and Ray3d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Curve3d declares no members in this stub, unlike AutoCAD's Curve3d, whose curve queries
    /// (such as GetClosestPointTo) every linear entity inherits there.
    /// </summary>
    public abstract class Curve3d
    {
    }

    /// <summary>A straight curve: a point and a vector, with the parameter range the kind allows.</summary>
    public abstract class LinearEntity3d : Curve3d
    {
        private protected Point3d _origin;
        private protected Vector3d _vector;

        private protected LinearEntity3d(Point3d origin, Vector3d vector)
        {
            _origin = origin;
            _vector = vector;
        }

        // Parameter range along _vector: a line has none, a ray starts at 0, a segment runs 0..1.
        private protected abstract double MinParameter { get; }
        private protected abstract double MaxParameter { get; }

        /// <summary>A unit vector along the entity.</summary>
        public Vector3d Direction => _vector.GetNormal();

        public Point3d PointOnLine => _origin;

        public Point3d[] IntersectWith(LinearEntity3d other) => IntersectWith(other, Tolerance.Global);

        /// <summary>The point where the two meet within both their ranges, or null when they do not meet.</summary>
        public Point3d[] IntersectWith(LinearEntity3d other, Tolerance tolerance)
        {
            Vector3d u = _vector, v = other._vector;
            Vector3d w = _origin - other._origin;
            double a = u.DotProduct(u), b = u.DotProduct(v), c = v.DotProduct(v);
            double d = u.DotProduct(w), e = v.DotProduct(w);
            double denominator = a * c - b * b;
            if (a == 0 || c == 0 || Math.Abs(denominator) <= tolerance.EqualVector * a * c)
            {
                return null;
            }
            double s = (b * e - c * d) / denominator;
            double t = (a * e - b * d) / denominator;
            Point3d p = _origin + u * s;
            Point3d q = other._origin + v * t;
            if (p.DistanceTo(q) > Math.Max(tolerance.EqualPoint, 1e-9) * Math.Max(1.0, p.DistanceTo(Point3d.Origin)))
            {
                return null;
            }
            if (!InRange(s, tolerance.EqualPoint / Math.Sqrt(a)) || !other.InRange(t, tolerance.EqualPoint / Math.Sqrt(c)))
            {
                return null;
            }
            return new[] { p };
        }

        private bool InRange(double parameter, double slack) =>
            parameter >= MinParameter - slack && parameter <= MaxParameter + slack;
    }

    public class Line3d : LinearEntity3d
    {
        public Line3d(Point3d point, Vector3d vector) : base(point, vector) { }
        public Line3d(Point3d point1, Point3d point2) : base(point1, point1.GetVectorTo(point2)) { }

        private protected override double MinParameter => double.NegativeInfinity;
        private protected override double MaxParameter => double.PositiveInfinity;
    }

    public class Ray3d : LinearEntity3d
    {
        public Ray3d(Point3d point, Vector3d vector) : base(point, vector) { }
        public Ray3d(Point3d point1, Point3d point2) : base(point1, point1.GetVectorTo(point2)) { }

        public Point3d StartPoint => _origin;

        private protected override double MinParameter => 0;
        private protected override double MaxParameter => double.PositiveInfinity;
    }

    public class LineSegment3d : LinearEntity3d
    {
        public LineSegment3d(Point3d point1, Point3d point2) : base(point1, point1.GetVectorTo(point2)) { }

        public Point3d StartPoint => _origin;
        public Point3d EndPoint => _origin + _vector;
        public Point3d MidPoint => _origin + _vector * 0.5;

        private protected override double MinParameter => 0;
        private protected override double MaxParameter => 1;
    }
}
