// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices Curve, Line,
// Polyline, Arc and Circle.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Curve : Entity
    {
        public abstract Point3d StartPoint { get; set; }
        public abstract Point3d EndPoint { get; set; }

        internal override bool TryGetExtents(out Extents3d extents)
        {
            Extents3d? box = Outline.ExtentsOf(Pieces());
            extents = box ?? default;
            return box != null;
        }

        /// <summary>Whether the transform mirrors (turns clockwise into counter-clockwise in the XY plane).</summary>
        internal static bool Mirrors(Matrix3d m) => m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0] < 0;

        /// <summary>How far the transform turns the X axis about Z.</summary>
        internal static double TurnAngle(Matrix3d m)
        {
            Vector3d x = Vector3d.XAxis.TransformBy(m);
            return Math.Atan2(x.Y, x.X);
        }
    }

    public class Line : Curve
    {
        public Line()
        {
        }

        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        public override Point3d StartPoint { get; set; }
        public override Point3d EndPoint { get; set; }

        public override void TransformBy(Matrix3d transform)
        {
            StartPoint = StartPoint.TransformBy(transform);
            EndPoint = EndPoint.TransformBy(transform);
        }

        internal override bool TryGetExtents(out Extents3d extents)
        {
            extents = Extents3d.FromPoint(StartPoint);
            extents.AddPoint(EndPoint);
            return true;
        }

        internal override IEnumerable<Outline.Piece> Pieces() => new[] { Outline.Piece.Segment(StartPoint, EndPoint) };
    }

    /// <summary>A lightweight polyline in the XY plane at its elevation: vertices with bulges (tan of a quarter of the arc's angle).</summary>
    public class Polyline : Curve
    {
        private List<(Point2d Point, double Bulge, double StartWidth, double EndWidth)> _vertices =
            new List<(Point2d, double, double, double)>();

        public Polyline()
        {
        }

        public Polyline(int vertices)
        {
            _vertices.Capacity = Math.Max(0, vertices);
        }

        public int NumberOfVertices => _vertices.Count;
        public bool Closed { get; set; }
        public double Elevation { get; set; }

        public override Point3d StartPoint
        {
            get => _vertices.Count == 0 ? Point3d.Origin : GetPoint3dAt(0);
            set => SetPointAt(0, new Point2d(value.X, value.Y));
        }

        public override Point3d EndPoint
        {
            get => _vertices.Count == 0 ? Point3d.Origin : GetPoint3dAt(_vertices.Count - 1);
            set => SetPointAt(_vertices.Count - 1, new Point2d(value.X, value.Y));
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _vertices.Count)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
            _vertices.Insert(index, (pt, bulge, startWidth, endWidth));
        }

        public Point2d GetPoint2dAt(int index)
        {
            CheckIndex(index);
            return _vertices[index].Point;
        }

        public Point3d GetPoint3dAt(int index)
        {
            Point2d p = GetPoint2dAt(index);
            return new Point3d(p.X, p.Y, Elevation);
        }

        public void SetPointAt(int index, Point2d point)
        {
            CheckIndex(index);
            var v = _vertices[index];
            _vertices[index] = (point, v.Bulge, v.StartWidth, v.EndWidth);
        }

        /// <summary>
        /// Unlike AutoCAD, whose Polyline has a Normal that a transform can tilt, this stub has no
        /// normal and keeps the polyline in the XY plane. Each vertex keeps only its transformed X
        /// and Y, and the elevation becomes the Z of the last vertex transformed. Widths are
        /// carried over unchanged.
        /// </summary>
        public override void TransformBy(Matrix3d transform)
        {
            bool mirror = Mirrors(transform);
            double elevation = Elevation;
            for (int i = 0; i < _vertices.Count; i++)
            {
                var v = _vertices[i];
                Point3d p = new Point3d(v.Point.X, v.Point.Y, Elevation).TransformBy(transform);
                elevation = p.Z;
                _vertices[i] = (new Point2d(p.X, p.Y), mirror ? -v.Bulge : v.Bulge, v.StartWidth, v.EndWidth);
            }
            Elevation = elevation;
        }

        internal override Entity GeometryCopy()
        {
            var copy = (Polyline)base.GeometryCopy();
            copy._vertices = _vertices.ToList();
            return copy;
        }

        internal override IEnumerable<Outline.Piece> Pieces()
        {
            int count = Closed ? _vertices.Count : _vertices.Count - 1;
            if (_vertices.Count == 1)
            {
                yield return Outline.Piece.Segment(GetPoint3dAt(0), GetPoint3dAt(0));
            }
            for (int i = 0; i < count; i++)
            {
                Point3d a = GetPoint3dAt(i);
                Point3d b = GetPoint3dAt((i + 1) % _vertices.Count);
                double bulge = _vertices[i].Bulge;
                if (Math.Abs(bulge) < 1e-12 || a.IsEqualTo(b))
                {
                    yield return Outline.Piece.Segment(a, b);
                    continue;
                }
                // The arc through a and b turning by 4*atan(bulge) (counter-clockwise when positive).
                double angle = 4 * Math.Atan(bulge);
                double chord = a.DistanceTo(b);
                double radius = chord / (2 * Math.Sin(Math.Abs(angle) / 2));
                Vector3d along = a.GetVectorTo(b).GetNormal();
                Vector3d left = new Vector3d(-along.Y, along.X, 0);
                double toCenter = radius * Math.Cos(Math.Abs(angle) / 2) * (Math.Abs(angle) > Math.PI ? -1 : 1);
                Point3d mid = a + a.GetVectorTo(b) * 0.5;
                Point3d center = mid + left * (bulge > 0 ? toCenter : -toCenter);
                double start = Math.Atan2(a.Y - center.Y, a.X - center.X);
                double end = Math.Atan2(b.Y - center.Y, b.X - center.X);
                yield return bulge > 0 ? Outline.Piece.Arc(center, radius, start, end) : Outline.Piece.Arc(center, radius, end, start);
            }
        }

        private void CheckIndex(int index)
        {
            if (index < 0 || index >= _vertices.Count)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
        }
    }

    /// <summary>A circular arc in the XY plane, counter-clockwise from StartAngle to EndAngle.</summary>
    public class Arc : Curve
    {
        public Arc()
        {
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }

        public override Point3d StartPoint
        {
            get => Piece().PointAt(StartAngle);
            set => throw new Runtime.Exception(ErrorStatus.NotApplicable, "An arc's start point follows from its centre, radius and angle.");
        }

        public override Point3d EndPoint
        {
            get => Piece().PointAt(EndAngle);
            set => throw new Runtime.Exception(ErrorStatus.NotApplicable, "An arc's end point follows from its centre, radius and angle.");
        }

        /// <summary>
        /// Unlike AutoCAD, whose Arc has a Normal that a transform can tilt, this stub has no
        /// normal. It turns the angles only about Z, so the arc stays parallel to the XY plane at
        /// the transformed centre's Z.
        /// </summary>
        public override void TransformBy(Matrix3d transform)
        {
            double turn = TurnAngle(transform);
            Radius *= transform.UniformScale;
            Center = Center.TransformBy(transform);
            if (Mirrors(transform))
            {
                (StartAngle, EndAngle) = (Outline.Normalize(turn - EndAngle), Outline.Normalize(turn - StartAngle));
            }
            else
            {
                StartAngle = Outline.Normalize(StartAngle + turn);
                EndAngle = Outline.Normalize(EndAngle + turn);
            }
        }

        internal override IEnumerable<Outline.Piece> Pieces() => new[] { Piece() };

        private Outline.Piece Piece() => Outline.Piece.Arc(Center, Radius, StartAngle, EndAngle);
    }

    public class Circle : Curve
    {
        public Circle()
        {
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }

        public override Point3d StartPoint
        {
            get => Center + new Vector3d(Radius, 0, 0);
            set => throw new Runtime.Exception(ErrorStatus.NotApplicable, "A circle's start point follows from its centre and radius.");
        }

        public override Point3d EndPoint
        {
            get => StartPoint;
            set => throw new Runtime.Exception(ErrorStatus.NotApplicable, "A circle's end point follows from its centre and radius.");
        }

        /// <summary>
        /// Unlike AutoCAD, whose Circle has a Normal that a transform can tilt, this stub has no
        /// normal. Only the centre moves and the radius scales, so the circle stays parallel to the
        /// XY plane.
        /// </summary>
        public override void TransformBy(Matrix3d transform)
        {
            Radius *= transform.UniformScale;
            Center = Center.TransformBy(transform);
        }

        internal override IEnumerable<Outline.Piece> Pieces() => new[] { Outline.Piece.Circle(Center, Radius) };
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A 3D solid; the stand-in keeps no solid geometry, so it has no extents and meets nothing.</summary>
    public class Solid3d : Entity
    {
    }
}
