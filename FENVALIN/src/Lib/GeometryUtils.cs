/*
 * Extension helpers for AutoCAD geometry, mostly in the XY plane: placing points along lines,
 * finding the nearest ray crossing, classifying vectors as up, down, left or right, and testing
 * and averaging Extents3d boxes, points and vectors. Several results drop Z or force it to 0. The
 * direction tests all read the signed angle from GetAngleFromXAxis, in radians from -pi to pi,
 * negative below the X axis.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.Lib
{
    static public class GeometryUtils
    {
        /// <summary>
        /// Steps distanceFromOrigin from PointOnLine using the XY angle of Direction, measured
        /// against +X when Direction.X is positive and against -X otherwise, with the Y step signed
        /// by Direction.Y; e.g. direction (1,1) and distance √2 give an offset of (+1,+1), and
        /// (-1,1) gives (-1,+1). Z of the result is always 0.
        /// </summary>
        public static Point3d GetPointOnLine(this LinearEntity3d l, double distanceFromOrigin)
        {
            double res1;
            double res2;

            if (l.Direction.X > 0)
            {
                res1 = l.PointOnLine.X + (distanceFromOrigin * Math.Cos(l.Direction.GetAngleTo(new Vector3d(1, 0, 0))));
                res2 = l.PointOnLine.Y + (distanceFromOrigin * Math.Sin(l.Direction.GetAngleTo(new Vector3d(1, 0, 0))) * Math.Sign(l.Direction.Y));
            }
            else
            {
                res1 = l.PointOnLine.X - (distanceFromOrigin * Math.Cos(l.Direction.GetAngleTo(new Vector3d(-1, 0, 0))));
                res2 = l.PointOnLine.Y + (distanceFromOrigin * Math.Sin(l.Direction.GetAngleTo(new Vector3d(-1, 0, 0))) * Math.Sign(l.Direction.Y));
            }

            return new Point3d(res1, res2, 0);
        }

        /// <summary>
        /// Returns the segment from p along direction to where the ray crosses a line through
        /// endpoint perpendicular to direction, or null when the ray misses that line or AutoCAD
        /// reports an error point.
        /// </summary>
        public static LineSegment3d GetLollipopTagLine(this Point3d p, Vector3d direction, Point3d endpoint)
        {
            LineSegment3d result = null;

            Ray3d lineOfTag = new Ray3d(p, direction);
            var lineWithPointAndReferencePointOutside = new Line3d(endpoint, direction.GetPerpendicularVector());

            Point3d? intersection = lineOfTag.RayIntersectsWith(lineWithPointAndReferencePointOutside);

            if (intersection.HasValue && !intersection.Value.IsErrorPoint())
            {
                result = new LineSegment3d(p, intersection.Value);
            }

            return result;
        }

        public static Point3d GetPointOnLine(this Point3d p, Vector3d v, double distanceFromOrigin)
        {
            return GetPointOnLine(new Ray3d(p, v), distanceFromOrigin);
        }

        public static Point3d? RayIntersectsWith(this Ray3d r, LinearEntity3d l)
        {
            Point3d[] foundIpts = r.IntersectWith(l);

            if (foundIpts == null)
            {
                return null;
            }

            // Returns the crossing nearest the ray start; DefaultIfEmpty makes an empty array give
            // null rather than throw.
            return foundIpts.OrderBy(p => r.StartPoint.DistanceTo(p)).Select(p => (Point3d?)p).DefaultIfEmpty(null).First();
        }

        private static bool __angleInDegreeSpan(double angle, double x, double y)
        {
            // Min and Max sort the radian bounds, so they may be given in either order, as IsDown
            // and IsRight do; the angle is inside when Clamp hands it back unchanged.
            return angle == angle.Clamp(Math.Min(ToRadian(x), ToRadian(y)), Math.Max(ToRadian(x), ToRadian(y)));
        }

        public static bool IsUp(this Vector3d v)
        {
            double angle = v.GetAngleFromXAxis();
            return __angleInDegreeSpan(angle, 45, 135);
        }

        public static bool IsDown(this Vector3d v)
        {
            double angle = v.GetAngleFromXAxis();
            // Down angles are negative because GetAngleFromXAxis signs them by Y, e.g. (0,-1)
            // gives -pi/2.
            return __angleInDegreeSpan(angle, -45, -135);
        }

        /// <summary>
        /// Holds for angles from 135 to 180 degrees and from -180 to -135 degrees, bounds
        /// included; a vector at 180 degrees gives pi, which lies inside that span.
        /// </summary>
        public static bool IsLeft(this Vector3d v)
        {
            double angle = v.GetAngleFromXAxis();
            return angle >= ToRadian(135) || angle <= ToRadian(-135);
        }

        public static bool IsRight(this Vector3d v)
        {
            double angle = v.GetAngleFromXAxis();
            return __angleInDegreeSpan(angle, 45, -45);
        }

        public static double GetAngleFromXAxis(this Vector3d v)
        {
            // GetAngleTo is unsigned, 0 to pi, so Y supplies the sign; e.g. (1,-1) gives -pi/4,
            // while (-1,0) keeps pi because its Y is not negative.
            return (v.GetAngleTo(Vector3d.XAxis) * ((v.Y < 0) ? -1 : 1));
        }

        public static Line3d ToLine(this LineSegment3d ls)
        {
            return new Line3d(ls.StartPoint, ls.EndPoint);
        }

        public static bool HasIntersection(this LinearEntity3d a, LinearEntity3d b)
        {
            Point3d[] results = a.IntersectWith(b);

            // A null and an empty result both count as no intersection.
            return results != null && results.Any();
        }

        /// <summary>
        /// Tests the four corners of each box against the other and also the X and Y ranges, so two
        /// boxes that cross like a plus sign, with no corner inside the other, give true.
        /// </summary>
        public static bool Overlaps(this Extents3d a, Extents3d b)
        {
            // check for any overlap in either direction
            bool result =   a.Contains(b.MinPoint) || a.Contains(b.MaxPoint) ||
                            a.Contains(new Point3d(b.MinPoint.X, b.MaxPoint.Y, 0)) || a.Contains(new Point3d(b.MaxPoint.X, b.MinPoint.Y, 0)) ||
                            b.Contains(a.MinPoint) || b.Contains(a.MaxPoint) ||
                            b.Contains(new Point3d(a.MinPoint.X, a.MaxPoint.Y, 0)) || b.Contains(new Point3d(a.MaxPoint.X, a.MinPoint.Y, 0)) ||
                            (a.MinPoint.X <= b.MaxPoint.X && b.MinPoint.X <= a.MaxPoint.X && a.MinPoint.Y <= b.MaxPoint.Y && b.MinPoint.Y <= a.MaxPoint.Y);
            return result;
        }

        /// <summary>
        /// Both corners of B must fall inside A grown by margin on each side, so B must lie wholly
        /// within it; e.g. A (0,0)-(10,10) with margin 2 accepts B (-1,0)-(11,5).
        /// </summary>
        public static bool ExpandedAreaContains(this Extents3d a, Extents3d b, double margin)
        {
            // expand the area of A by the "margin" - keep Z the same at 0.
            var ABoxMin = new Point3d(a.MinPoint.X - margin, a.MinPoint.Y - margin, 0);
            var ABoxMax = new Point3d(a.MaxPoint.X + margin, a.MaxPoint.Y + margin, 0);

            var aBox = new Extents3d(ABoxMin, ABoxMax);

            // check B is contained within the expanded area of A
            return aBox.Contains(b.MinPoint) && aBox.Contains(b.MaxPoint);
        }

        public static bool Contains(this Extents3d a, Point3d b)
        {
            // Inclusive on every edge and blind to Z, so points on the border count as inside.
            return (a.MinPoint.X <= b.X && a.MinPoint.Y <= b.Y && a.MaxPoint.X >= b.X && a.MaxPoint.Y >= b.Y);
        }

        public static double Width(this Extents3d x) => x.MaxPoint.X - x.MinPoint.X;

        // find the simple middle of a rectangle
        public static Point3d Center(this Extents3d x)
        {
            return new Point3d[] { x.MinPoint, x.MaxPoint }.AveragePoint();
        }

        /// <summary>
        /// Sums in one pass and divides at the end; an empty sequence divides 0 by 0 and gives NaN
        /// coordinates.
        /// </summary>
        public static Point3d AveragePoint(this IEnumerable<Point3d> points)
        {
            double avgX = 0;
            double avgY = 0;
            double avgZ = 0;
            int count = 0;

            foreach (var point in points)
            {
                count++;
                avgX += point.X;
                avgY += point.Y;
                avgZ += point.Z;
            }

            return new Point3d(avgX / count, avgY / count, avgZ / count);
        }

        public static Point3d ZeroZ(this Point3d p) => new Point3d(p.X, p.Y, 0);

        public static Vector3d ZeroZ(this Vector3d v) => new Vector3d(v.X, v.Y, 0);

        public static LineSegment3d ZeroZ(this LineSegment3d ls) => ls == null ? null : new LineSegment3d(ZeroZ(ls.StartPoint), ZeroZ(ls.EndPoint));

        public static Vector3d AverageVector(this IEnumerable<Vector3d> vectors)
        {
            // A null or empty sequence yields the zero vector, so Aggregate never sees an empty
            // input.
            if ((vectors?.Count() ?? 0) < 1) return new Vector3d(0, 0, 0);

            // The sequence is enumerated up to three times here, so a lazily built one is rebuilt
            // each time.
            return vectors.Aggregate((a, b) => a + b) / vectors.Count();
        }

        public static double ToRadian(double degree) => degree * Math.PI / 180;

        public static double ToDegrees(double radian) => radian * 180 / Math.PI;

        public static double? GetYIntercept(this LinearEntity3d line)
        {
            if (line.Direction.X == 0)
            {
                return null;
            }

            // Atan keeps the angle between -90 and 90 degrees, so opposite directions give the
            // same intercept; vertical lines have already returned null.
            return GetYIntercept(line.PointOnLine, Math.Atan(line.Direction.Y / line.Direction.X));
        }

        public static double? GetYIntercept(Point3d p, double angle)
        {
            // angle is assumed to be in radians
            if (!IsVerticalAngle(angle))
            {
                // Solves y = mx + c for c with m = tan(angle); e.g. point (2,5) at 45 degrees
                // gives 5 - 2 = 3.
                return p.Y - (p.X * Math.Tan(angle));
            }

            return null;
        }

        /// <summary>
        /// Exact comparison: only a remainder of exactly pi/2 counts as vertical.
        /// </summary>
        public static bool IsVerticalAngle(double angle) => ((Math.Abs(angle % Math.PI) - (Math.PI / 2.0)) == 0); // Angle is 90 or -90 degrees so slope is vertical

        public static double? Angle(this LinearEntity3d line)
        {
            // c  / \ b
            // A     a
            // a = b * sin(A)
            // b = a / sin(A)
            // atan(a / b) = A

            double? res = null;
            Vector3d v = line.Direction;

            // NaN components or a zero-length direction leave the result null.
            if (!Double.IsNaN(v.X) && !Double.IsNaN(v.Y) && (v.X != 0 || v.Y != 0))
            {
                if (v.X == 0)
                {
                    // Axis-aligned directions skip Atan, avoiding a division by zero and giving
                    // exact 90, -90, 0 or 180 degree values.
                    res = ToRadian(v.Y > 0 ? 90 : -90);
                }
                else if (v.Y == 0)
                {
                    res = ToRadian(v.X > 0 ? 0 : 180);
                }
                else
                {
                    var currentAngle = Math.Atan(v.Y / v.X);
                    if (!Double.IsNaN(currentAngle))
                    {
                        // Atan covers only -90 to 90 degrees, so a negative X shifts the angle by
                        // pi into the left half; e.g. (-1,1) gives -pi/4 + pi = 3pi/4 and (-1,-1)
                        // gives pi/4 - pi = -3pi/4.
                        res = v.X < 0 ? currentAngle + ((currentAngle > 0) ? -Math.PI : Math.PI) : currentAngle;
                    }
                }
            }

            return res;
        }
    }
}
