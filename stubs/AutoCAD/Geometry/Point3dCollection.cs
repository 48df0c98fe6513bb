// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Geometry.Point3dCollection.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public class Point3dCollection : IList, IEnumerable
    {
        private readonly List<Point3d> _points = new List<Point3d>();

        public Point3dCollection() { }

        public int Count => _points.Count;

        public int Add(Point3d value)
        {
            _points.Add(value);
            return _points.Count - 1;
        }

        public void Clear() => _points.Clear();
        public bool Contains(Point3d value) => _points.Contains(value);
        public int IndexOf(Point3d value) => _points.IndexOf(value);
        public void Insert(int index, Point3d value) => _points.Insert(index, value);
        public void Remove(Point3d value) => _points.Remove(value);
        public void RemoveAt(int index) => _points.RemoveAt(index);

        public IEnumerator GetEnumerator() => _points.GetEnumerator();

        /// <summary>
        /// This IList indexer is the only one, so collection[i] gives an object in this stub,
        /// unlike AutoCAD's Point3dCollection, which has a public indexer typed Point3d.
        /// </summary>
        object IList.this[int index] { get => _points[index]; set => _points[index] = (Point3d)value; }
        int IList.Add(object value) => Add((Point3d)value);
        bool IList.Contains(object value) => value is Point3d p && Contains(p);
        int IList.IndexOf(object value) => value is Point3d p ? IndexOf(p) : -1;
        void IList.Insert(int index, object value) => Insert(index, (Point3d)value);
        void IList.Remove(object value) => Remove((Point3d)value);
        bool IList.IsFixedSize => false;
        bool IList.IsReadOnly => false;
        void ICollection.CopyTo(System.Array array, int index) => ((ICollection)_points).CopyTo(array, index);
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
    }
}
