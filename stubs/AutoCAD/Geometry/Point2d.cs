// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Geometry.Point2d and Vector2d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public static Point2d Origin => new Point2d(0, 0);

        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public double GetDistanceTo(Point2d p) => GetVectorTo(p).Length;
        public Point3d Convert3d(Plane plane) => plane.FromPlaneCoordinates(this);

        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => b.GetVectorTo(a);
        public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);

        public bool Equals(Point2d other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Point2d p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => "(" + X + "," + Y + ")";
    }

    public struct Vector2d : IEquatable<Vector2d>
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Angle => Math.Atan2(Y, X) < 0 ? Math.Atan2(Y, X) + 2 * Math.PI : Math.Atan2(Y, X);

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator *(Vector2d a, double d) => new Vector2d(a.X * d, a.Y * d);
        public static bool operator ==(Vector2d a, Vector2d b) => a.Equals(b);
        public static bool operator !=(Vector2d a, Vector2d b) => !a.Equals(b);

        public bool Equals(Vector2d other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => "(" + X + "," + Y + ")";
    }
}
