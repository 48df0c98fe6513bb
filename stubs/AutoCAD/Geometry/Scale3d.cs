// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Geometry.Scale3d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Scale3d : IEquatable<Scale3d>
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }

        public Scale3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Scale3d operator *(Scale3d s, double d) => new Scale3d(s.X * d, s.Y * d, s.Z * d);

        public bool Equals(Scale3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Scale3d s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => "(" + X + "," + Y + "," + Z + ")";
    }
}
