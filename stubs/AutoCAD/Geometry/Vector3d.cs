// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Geometry.Vector3d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool IsZeroLength() => IsZeroLength(Tolerance.Global);
        public bool IsZeroLength(Tolerance tolerance) => Length <= tolerance.EqualVector;

        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d MultiplyBy(double value) => new Vector3d(X * value, Y * value, Z * value);
        public Vector3d DivideBy(double value) => new Vector3d(X / value, Y / value, Z / value);

        public Vector3d GetNormal()
        {
            double length = Length;
            return length == 0 ? this : DivideBy(length);
        }

        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

        public Vector3d CrossProduct(Vector3d v) =>
            new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        /// <summary>The angle between the two vectors, 0..pi.</summary>
        public double GetAngleTo(Vector3d v)
        {
            double lengths = Length * v.Length;
            if (lengths == 0)
            {
                return 0;
            }
            return Math.Atan2(CrossProduct(v).Length, DotProduct(v));
        }

        /// <summary>The angle from this vector to v turning about the reference axis, 0..2pi.</summary>
        public double GetAngleTo(Vector3d v, Vector3d referenceVector)
        {
            double angle = GetAngleTo(v);
            if (CrossProduct(v).DotProduct(referenceVector) < 0)
            {
                angle = Math.Tau - angle;
            }
            return angle;
        }

        /// <summary>A vector perpendicular to this one: in the XY plane turned a quarter left, else across Z.</summary>
        public Vector3d GetPerpendicularVector()
        {
            if (Math.Abs(X) > 1e-12 || Math.Abs(Y) > 1e-12)
            {
                return new Vector3d(-Y, X, 0);
            }
            return new Vector3d(Z, 0, -X);
        }

        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);

        /// <summary>
        /// Only + is defined between two vectors in this stub, unlike AutoCAD's Vector3d, which
        /// also has binary and unary minus, == and !=.
        /// </summary>
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator *(Vector3d a, double d) => a.MultiplyBy(d);
        public static Vector3d operator *(double d, Vector3d a) => a.MultiplyBy(d);
        public static Vector3d operator /(Vector3d a, double d) => a.DivideBy(d);

        public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => "(" + X + "," + Y + "," + Z + ")";
    }
}
