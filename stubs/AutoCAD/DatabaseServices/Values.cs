// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for small Autodesk.AutoCAD.DatabaseServices value
// types and enums: Extents3d, UnitsValue, DwgVersion, SecurityParameters, LineWeight, Intersect, AdsName.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>An axis-aligned box given by its lower and upper corners.</summary>
    public struct Extents3d : IEquatable<Extents3d>
    {
        private Point3d _min;
        private Point3d _max;

        public Extents3d(Point3d min, Point3d max)
        {
            _min = min;
            _max = max;
        }

        public Point3d MinPoint => _min;
        public Point3d MaxPoint => _max;

        public void AddPoint(Point3d point)
        {
            _min = new Point3d(Math.Min(_min.X, point.X), Math.Min(_min.Y, point.Y), Math.Min(_min.Z, point.Z));
            _max = new Point3d(Math.Max(_max.X, point.X), Math.Max(_max.Y, point.Y), Math.Max(_max.Z, point.Z));
        }

        public void AddExtents(Extents3d other)
        {
            AddPoint(other._min);
            AddPoint(other._max);
        }

        /// <summary>Transforms the box's eight corners and takes the box around them.</summary>
        public void TransformBy(Matrix3d matrix)
        {
            Point3d[] corners = Corners();
            var result = FromPoint(corners[0].TransformBy(matrix));
            for (int i = 1; i < corners.Length; i++)
            {
                result.AddPoint(corners[i].TransformBy(matrix));
            }
            this = result;
        }

        internal Point3d[] Corners() => new[]
        {
            new Point3d(_min.X, _min.Y, _min.Z), new Point3d(_max.X, _min.Y, _min.Z),
            new Point3d(_min.X, _max.Y, _min.Z), new Point3d(_max.X, _max.Y, _min.Z),
            new Point3d(_min.X, _min.Y, _max.Z), new Point3d(_max.X, _min.Y, _max.Z),
            new Point3d(_min.X, _max.Y, _max.Z), new Point3d(_max.X, _max.Y, _max.Z),
        };

        internal static Extents3d FromPoint(Point3d point) => new Extents3d(point, point);

        internal static Extents3d Union(Extents3d a, Extents3d b)
        {
            a.AddExtents(b);
            return a;
        }

        public bool Equals(Extents3d other) => _min == other._min && _max == other._max;
        public override bool Equals(object obj) => obj is Extents3d e && Equals(e);
        public override int GetHashCode() => HashCode.Combine(_min, _max);
        public override string ToString() => "(" + _min + "," + _max + ")";
    }

    /// <summary>Drawing units (INSUNITS), numbered as in the DXF header.</summary>
    public enum UnitsValue
    {
        Undefined = 0,
        Inches = 1,
        Feet = 2,
        Miles = 3,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
        Kilometers = 7,
        MicroInches = 8,
        Yards = 10,
        Nanometers = 12,
        Decimeters = 14,
        Dekameters = 15,
        Hectometers = 16,
        Gigameters = 17,
        Astronomical = 18,
        LightYears = 19,
        Parsecs = 20,
    }

    /// <summary>The file format versions a drawing can be saved as.</summary>
    public enum DwgVersion
    {
        Unknown,
        AC1027,
        AC1032,
    }

    /// <summary>Password and signature settings for saving; the stand-in's files carry none.</summary>
    public sealed class SecurityParameters
    {
    }

    public enum LineWeight
    {
        ByBlock = -2,
        ByLayer = -1,
    }

    public enum Intersect
    {
        OnBothOperands,
        ExtendThis,
        ExtendArgument,
        ExtendBoth,
    }

    public enum AnnotativeStates
    {
        False,
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>An entity name as the ObjectARX C functions take it.</summary>
    public struct AdsName
    {
        public long name1;
        public long name2;
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>The path to a picked object: the ids from the outermost block reference down to the object.</summary>
    public struct FullSubentityPath
    {
        public ObjectId[] GetObjectIds() => new ObjectId[0];
    }
}
