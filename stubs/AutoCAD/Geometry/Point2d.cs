// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Geometry.Point2d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Unlike AutoCAD's Point2d, this stub has no == operator and no point or vector arithmetic,
    /// only the coordinates and exact equality.
    /// </summary>
    public struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }


        public bool Equals(Point2d other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Point2d p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => "(" + X + "," + Y + ")";
    }
}
