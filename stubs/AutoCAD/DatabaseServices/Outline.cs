// Part of the AutoCAD stand-in (stubs/AutoCAD): the plane geometry behind the stand-in's Entity.IntersectWith
// and extents: straight and circular pieces in the XY plane and where they meet.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Handles only straight and circular pieces in the XY plane and gives every meeting point Z 0.
    /// AutoCAD's IntersectWith works with other curve kinds as well and keeps the elevation of the
    /// points it finds.
    /// </summary>
    internal static class Outline
    {
        private const double Eps = 1e-9;

        /// <summary>A straight piece (Radius 0, from Start to End) or a circular one (counter-clockwise from StartAngle to EndAngle).</summary>
        internal sealed class Piece
        {
            internal Point3d Start;
            internal Point3d End;
            internal Point3d Center;
            internal double Radius;
            internal double StartAngle;
            internal double EndAngle;

            internal bool IsArc => Radius > 0;

            internal static Piece Segment(Point3d start, Point3d end) => new Piece { Start = start, End = end };

            internal static Piece Arc(Point3d center, double radius, double startAngle, double endAngle) =>
                new Piece { Center = center, Radius = radius, StartAngle = Normalize(startAngle), EndAngle = Normalize(endAngle) };

            internal static Piece Circle(Point3d center, double radius) =>
                new Piece { Center = center, Radius = radius, StartAngle = 0, EndAngle = Math.Tau };

            /// <summary>Whether p (known to lie on the underlying line or circle) lies on the piece itself.</summary>
            internal bool Holds(Point3d p)
            {
                if (IsArc)
                {
                    return OnSweep(Math.Atan2(p.Y - Center.Y, p.X - Center.X));
                }
                double length2 = Sq(End.X - Start.X) + Sq(End.Y - Start.Y);
                if (length2 < Eps)
                {
                    return Math.Abs(p.X - Start.X) < Eps && Math.Abs(p.Y - Start.Y) < Eps;
                }
                double t = ((p.X - Start.X) * (End.X - Start.X) + (p.Y - Start.Y) * (End.Y - Start.Y)) / length2;
                return t >= -Eps && t <= 1 + Eps;
            }

            internal bool OnSweep(double angle)
            {
                if (EndAngle - StartAngle >= Math.Tau - Eps && StartAngle == 0)
                {
                    return true;
                }
                double sweep = Normalize(EndAngle - StartAngle);
                double from = Normalize(angle - StartAngle);
                return from <= sweep + Eps || from >= Math.Tau - Eps;
            }

            /// <summary>The box around the piece: a segment's ends; an arc's ends and the axis points its sweep passes.</summary>
            internal Extents3d Extents()
            {
                if (!IsArc)
                {
                    var box = Extents3d.FromPoint(Start);
                    box.AddPoint(End);
                    return box;
                }
                var result = Extents3d.FromPoint(PointAt(StartAngle));
                result.AddPoint(PointAt(EndAngle));
                for (int quarter = 0; quarter < 4; quarter++)
                {
                    double a = quarter * Math.PI / 2;
                    if (OnSweep(a))
                    {
                        result.AddPoint(PointAt(a));
                    }
                }
                return result;
            }

            internal Point3d PointAt(double angle) =>
                new Point3d(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);
        }

        internal static double Normalize(double angle)
        {
            angle %= Math.Tau;
            return angle < 0 ? angle + Math.Tau : angle;
        }

        private static double Sq(double x) => x * x;

        internal static IEnumerable<Piece> Box(Extents3d box)
        {
            var a = new Point3d(box.MinPoint.X, box.MinPoint.Y, 0);
            var b = new Point3d(box.MaxPoint.X, box.MinPoint.Y, 0);
            var c = new Point3d(box.MaxPoint.X, box.MaxPoint.Y, 0);
            var d = new Point3d(box.MinPoint.X, box.MaxPoint.Y, 0);
            return new[] { Piece.Segment(a, b), Piece.Segment(b, c), Piece.Segment(c, d), Piece.Segment(d, a) };
        }

        internal static Extents3d? ExtentsOf(IEnumerable<Piece> pieces)
        {
            Extents3d? result = null;
            foreach (var piece in pieces)
            {
                var box = piece.Extents();
                result = result == null ? box : Extents3d.Union(result.Value, box);
            }
            return result;
        }

        /// <summary>The points where the two outlines meet, each once; extended operands count as whole lines and circles.</summary>
        internal static List<Point3d> Intersections(IEnumerable<Piece> first, IEnumerable<Piece> second, Intersect type)
        {
            bool extendFirst = type == Intersect.ExtendThis || type == Intersect.ExtendBoth;
            bool extendSecond = type == Intersect.ExtendArgument || type == Intersect.ExtendBoth;
            var result = new List<Point3d>();
            var secondList = second.ToList();
            foreach (var a in first)
            {
                foreach (var b in secondList)
                {
                    foreach (var p in Meet(a, b))
                    {
                        if ((extendFirst || a.Holds(p)) && (extendSecond || b.Holds(p)) &&
                            !result.Any(q => Math.Abs(q.X - p.X) < 1e-7 && Math.Abs(q.Y - p.Y) < 1e-7))
                        {
                            result.Add(p);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>Where the underlying line or circle of a meets that of b.</summary>
        private static IEnumerable<Point3d> Meet(Piece a, Piece b)
        {
            if (!a.IsArc && !b.IsArc)
            {
                return LineLine(a.Start, a.End, b.Start, b.End);
            }
            if (!a.IsArc)
            {
                return LineCircle(a.Start, a.End, b.Center, b.Radius);
            }
            if (!b.IsArc)
            {
                return LineCircle(b.Start, b.End, a.Center, a.Radius);
            }
            return CircleCircle(a.Center, a.Radius, b.Center, b.Radius);
        }

        private static IEnumerable<Point3d> LineLine(Point3d p1, Point3d p2, Point3d q1, Point3d q2)
        {
            double rx = p2.X - p1.X, ry = p2.Y - p1.Y, sx = q2.X - q1.X, sy = q2.Y - q1.Y;
            double denominator = rx * sy - ry * sx;
            if (Math.Abs(denominator) < Eps)
            {
                // Parallel: where collinear, the ends of each that lie on the other.
                double cross = (q1.X - p1.X) * ry - (q1.Y - p1.Y) * rx;
                if (Math.Abs(cross) > Eps)
                {
                    yield break;
                }
                foreach (var p in new[] { p1, p2, q1, q2 })
                {
                    yield return new Point3d(p.X, p.Y, 0);
                }
                yield break;
            }
            double t = ((q1.X - p1.X) * sy - (q1.Y - p1.Y) * sx) / denominator;
            yield return new Point3d(p1.X + t * rx, p1.Y + t * ry, 0);
        }

        private static IEnumerable<Point3d> LineCircle(Point3d p1, Point3d p2, Point3d c, double r)
        {
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            double a = dx * dx + dy * dy;
            if (a < Eps)
            {
                yield break;
            }
            double fx = p1.X - c.X, fy = p1.Y - c.Y;
            double b = 2 * (fx * dx + fy * dy);
            double k = fx * fx + fy * fy - r * r;
            double discriminant = b * b - 4 * a * k;
            if (discriminant < -Eps)
            {
                yield break;
            }
            discriminant = Math.Sqrt(Math.Max(0, discriminant));
            foreach (double t in discriminant == 0 ? new[] { -b / (2 * a) } : new[] { (-b - discriminant) / (2 * a), (-b + discriminant) / (2 * a) })
            {
                yield return new Point3d(p1.X + t * dx, p1.Y + t * dy, 0);
            }
        }

        private static IEnumerable<Point3d> CircleCircle(Point3d c1, double r1, Point3d c2, double r2)
        {
            double dx = c2.X - c1.X, dy = c2.Y - c1.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d < Eps || d > r1 + r2 + Eps || d < Math.Abs(r1 - r2) - Eps)
            {
                yield break;
            }
            double a = (r1 * r1 - r2 * r2 + d * d) / (2 * d);
            double h = Math.Sqrt(Math.Max(0, r1 * r1 - a * a));
            double mx = c1.X + a * dx / d, my = c1.Y + a * dy / d;
            yield return new Point3d(mx + h * dy / d, my - h * dx / d, 0);
            if (h > Eps)
            {
                yield return new Point3d(mx - h * dy / d, my + h * dx / d, 0);
            }
        }
    }
}
