// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Geometry.Matrix3d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>A 4x4 affine transformation acting on column vectors (p' = M p).</summary>
    public struct Matrix3d : IEquatable<Matrix3d>
    {
        // Row-major; null stands for the identity so that default(Matrix3d) is the identity as well.
        private readonly double[] _m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16)
            {
                throw new ArgumentException("A Matrix3d takes 16 values.", nameof(data));
            }
            _m = (double[])data.Clone();
        }

        public double this[int row, int column] => _m == null ? (row == column ? 1.0 : 0.0) : _m[row * 4 + column];

        public static Matrix3d Displacement(Vector3d vector) =>
            new Matrix3d(new double[] { 1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double scaleAll, Point3d center)
        {
            double s = scaleAll;
            return new Matrix3d(new double[]
            {
                s, 0, 0, center.X * (1 - s),
                0, s, 0, center.Y * (1 - s),
                0, 0, s, center.Z * (1 - s),
                0, 0, 0, 1
            });
        }

        /// <summary>Rotation by angle (radians, right-handed) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = u.X, y = u.Y, z = u.Z;
            var r = new double[]
            {
                t * x * x + c,     t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c,     t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c,     0,
                0, 0, 0, 1
            };
            // Move center to the origin, rotate, move back.
            for (int row = 0; row < 3; row++)
            {
                r[row * 4 + 3] = (row == 0 ? center.X : row == 1 ? center.Y : center.Z)
                    - (r[row * 4] * center.X + r[row * 4 + 1] * center.Y + r[row * 4 + 2] * center.Z);
            }
            return new Matrix3d(r);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a[i, k] * b[k, j];
                    }
                    r[i * 4 + j] = sum;
                }
            }
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p) => new Point3d(
            this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
            this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
            this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);

        internal Vector3d Apply(Vector3d v) => new Vector3d(
            this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
            this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
            this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);

        /// <summary>The scale this matrix applies to lengths (the length of the transformed X axis).</summary>
        internal double UniformScale => Apply(Vector3d.XAxis).Length;

        public bool Equals(Matrix3d other)
        {
            for (int i = 0; i < 16; i++)
            {
                if (this[i / 4, i % 4] != other[i / 4, i % 4])
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj) => obj is Matrix3d m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(this[0, 0], this[0, 3], this[1, 3], this[2, 3]);
    }
}
