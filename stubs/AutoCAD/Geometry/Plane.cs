// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Geometry.Plane.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public class Plane
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }

        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin;
            Normal = normal.GetNormal();
        }

        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }

        // In-plane axes: the projection of WCS X (or Y when the normal runs along X), and normal x that.
        private Vector3d XAxis
        {
            get
            {
                Vector3d reference = Math.Abs(Normal.X) > 0.9 ? Vector3d.YAxis : Vector3d.XAxis;
                return (reference - Normal * reference.DotProduct(Normal)).GetNormal();
            }
        }

        private Vector3d YAxis => Normal.CrossProduct(XAxis);

        internal Point2d ToPlaneCoordinates(Point3d point)
        {
            Vector3d v = PointOnPlane.GetVectorTo(point);
            return new Point2d(v.DotProduct(XAxis), v.DotProduct(YAxis));
        }

        internal Point3d FromPlaneCoordinates(Point2d point) => PointOnPlane + XAxis * point.X + YAxis * point.Y;
    }
}
