using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FENVALIN.Lib.QuadTree
{
    /// <summary>
    /// Anything stored in a QuadTree gives its bounding rectangle.
    /// </summary>
    public interface IHasRect
    {
        RectangleD Rectangle { get; }
    }

    /// <summary>
    /// Width and height in drawing units; empty when both are 0.
    /// </summary>
    public struct SizeD
    {
        public double Width { get; }
        public double Height { get; }
        public bool IsEmpty => Width == 0 && Height == 0;

        public SizeD(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// Axis-aligned rectangle in the XY plane; Z is dropped. Edges count as inside.
    /// </summary>
    public struct RectangleD
    {
        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        public RectangleD(Point3d min, Point3d max)
        {
            // The corners may come in any order, e.g. a drawing whose Extmin lies above Extmax.
            MinX = Math.Min(min.X, max.X);
            MinY = Math.Min(min.Y, max.Y);
            MaxX = Math.Max(min.X, max.X);
            MaxY = Math.Max(min.Y, max.Y);
        }

        public RectangleD(Extents3d ext) : this(ext.MinPoint, ext.MaxPoint) { }

        public bool Contains(RectangleD r) => r.MinX >= MinX && r.MaxX <= MaxX && r.MinY >= MinY && r.MaxY <= MaxY;

        public bool IntersectsWith(RectangleD r) => r.MinX <= MaxX && r.MaxX >= MinX && r.MinY <= MaxY && r.MaxY >= MinY;
    }

    /// <summary>
    /// Region quad tree: a node holds up to MAX_ITEMS items before it splits into four quarters.
    /// An item goes to the smallest node that wholly contains it, so items lying across a split
    /// line, or outside the tree's bounds, stay in the higher node.
    /// </summary>
    public class QuadTree<T> where T : IHasRect
    {
        const int MAX_ITEMS = 8;
        const int MAX_DEPTH = 12;

        readonly RectangleD __bounds;
        readonly int __depth;
        readonly List<T> __items = new List<T>();
        QuadTree<T>[] __children;

        public QuadTree(RectangleD bounds) : this(bounds, 0) { }

        QuadTree(RectangleD bounds, int depth)
        {
            __bounds = bounds;
            __depth = depth;
        }

        public void Insert(T item)
        {
            if (__children != null)
            {
                foreach (var child in __children)
                {
                    if (child.__bounds.Contains(item.Rectangle))
                    {
                        child.Insert(item);
                        return;
                    }
                }
            }

            __items.Add(item);

            if (__children == null && __items.Count > MAX_ITEMS && __depth < MAX_DEPTH)
            {
                Split();
            }
        }

        /// <summary>
        /// Returns every item whose rectangle touches or overlaps the area.
        /// </summary>
        public List<T> Query(RectangleD area)
        {
            var results = new List<T>();
            Query(area, results);
            return results;
        }

        void Query(RectangleD area, List<T> results)
        {
            foreach (var item in __items)
            {
                if (item.Rectangle.IntersectsWith(area))
                {
                    results.Add(item);
                }
            }

            if (__children != null)
            {
                foreach (var child in __children)
                {
                    if (child.__bounds.IntersectsWith(area))
                    {
                        child.Query(area, results);
                    }
                }
            }
        }

        void Split()
        {
            var midX = (__bounds.MinX + __bounds.MaxX) / 2.0;
            var midY = (__bounds.MinY + __bounds.MaxY) / 2.0;
            __children = new[]
            {
                new QuadTree<T>(new RectangleD(new Point3d(__bounds.MinX, __bounds.MinY, 0), new Point3d(midX, midY, 0)), __depth + 1),
                new QuadTree<T>(new RectangleD(new Point3d(midX, __bounds.MinY, 0), new Point3d(__bounds.MaxX, midY, 0)), __depth + 1),
                new QuadTree<T>(new RectangleD(new Point3d(__bounds.MinX, midY, 0), new Point3d(midX, __bounds.MaxY, 0)), __depth + 1),
                new QuadTree<T>(new RectangleD(new Point3d(midX, midY, 0), new Point3d(__bounds.MaxX, __bounds.MaxY, 0)), __depth + 1)
            };

            // Items are handed down again; those that fit no quarter stay here.
            var items = __items.ToArray();
            __items.Clear();
            foreach (var item in items)
            {
                Insert(item);
            }
        }
    }
}
