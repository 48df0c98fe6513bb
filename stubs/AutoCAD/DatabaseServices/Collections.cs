// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices
// ObjectIdCollection.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ObjectIdCollection : DisposableWrapper, IList, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public ObjectIdCollection()
        {
        }

        public ObjectIdCollection(ObjectId[] values)
        {
            _ids.AddRange(values);
        }

        public int Count => _ids.Count;

        public int Add(ObjectId value)
        {
            _ids.Add(value);
            return _ids.Count - 1;
        }

        public bool Contains(ObjectId value) => _ids.Contains(value);
        public int IndexOf(ObjectId value) => _ids.IndexOf(value);
        public void Insert(int index, ObjectId value) => _ids.Insert(index, value);
        public void Remove(ObjectId value) => _ids.Remove(value);
        public void RemoveAt(int index) => _ids.RemoveAt(index);
        public void Clear() => _ids.Clear();

        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object IList.this[int index] { get => _ids[index]; set => _ids[index] = (ObjectId)value; }
        int IList.Add(object value) => Add((ObjectId)value);
        bool IList.Contains(object value) => value is ObjectId id && Contains(id);
        int IList.IndexOf(object value) => value is ObjectId id ? IndexOf(id) : -1;
        void IList.Insert(int index, object value) => Insert(index, (ObjectId)value);
        void IList.Remove(object value) => Remove((ObjectId)value);
        bool IList.IsFixedSize => false;
        bool IList.IsReadOnly => false;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)_ids).CopyTo(array, index);
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
    }
}
