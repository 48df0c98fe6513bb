// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices
// DBDictionary, DBDictionaryEntry and Xrecord.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>
    /// Owns objects under unique names (compared without regard to case), kept in name order. Erased
    /// entries are not seen; setting a name whose object was erased puts the new object in its place.
    /// </summary>
    public class DBDictionary : DBObject, IDictionary
    {
        private readonly SortedList<string, ObjectId> _entries = new SortedList<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        private int _anonymousCounter;

        public DBDictionary()
        {
        }

        private IEnumerable<KeyValuePair<string, ObjectId>> Live => _entries.Where(e => !e.Value.IsErased && e.Value.IsValid);

        public int Count => Live.Count();

        public bool Contains(string entryName) => entryName != null && _entries.TryGetValue(entryName, out var id) && id.IsValid && !id.IsErased;

        public ObjectId GetAt(string entryName)
        {
            if (!Contains(entryName))
            {
                throw new Runtime.Exception(ErrorStatus.KeyNotFound, entryName);
            }
            return _entries[entryName];
        }

        /// <summary>
        /// Puts the object under the name, making it resident and owned by the dictionary. A name starting
        /// with '*' asks for a new anonymous name (*A1, *A2 ...).
        /// </summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (string.IsNullOrEmpty(searchKey))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidKey);
            }
            if (newValue == null)
            {
                throw new ArgumentNullException(nameof(newValue));
            }
            if (Database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase, "The dictionary is not in a database.");
            }
            if (searchKey == "*")
            {
                do
                {
                    searchKey = "*A" + (++_anonymousCounter);
                }
                while (_entries.ContainsKey(searchKey));
            }
            if (_entries.TryGetValue(searchKey, out var existing) && existing.Target is DBObject old && old != newValue && !old.IsErased)
            {
                old.Erase();
            }
            ObjectId id = newValue.Database == null ? Database.AddObject(newValue, ObjectId) : newValue.ObjectId;
            if (newValue.Database != Database)
            {
                throw new Runtime.Exception(ErrorStatus.WrongDatabase);
            }
            newValue.SetOwner(ObjectId);
            _entries[searchKey] = id;
            return id;
        }

        /// <summary>Takes an object placed in the database with this dictionary as its owner in under the key.</summary>
        internal void AdoptEntry(string key, ObjectId id) => _entries[key] = id;

        /// <summary>Takes the entry out; the object stays in the database without an owner.</summary>
        public ObjectId Remove(string key)
        {
            ObjectId id = GetAt(key);
            _entries.Remove(key);
            id.Target?.SetOwner(ObjectId.Null);
            return id;
        }

        public string NameAt(ObjectId id) => Live.FirstOrDefault(e => e.Value == id).Key;

        public DbDictionaryEnumerator GetEnumerator() => new DbDictionaryEnumerator(Live.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList());

        internal override void RemoveOwned(ObjectId id)
        {
            base.RemoveOwned(id);
            foreach (var key in _entries.Where(e => e.Value == id).Select(e => e.Key).ToList())
            {
                _entries.Remove(key);
            }
        }

        // ---- IDictionary: keys are names, values ids; setting takes a DBObject ----

        public object this[object key]
        {
            get => Contains((string)key) ? _entries[(string)key] : null;
            set => SetAt((string)key, (DBObject)value);
        }

        void IDictionary.Add(object key, object value)
        {
            if (Contains((string)key))
            {
                throw new Runtime.Exception(ErrorStatus.DuplicateKey, (string)key);
            }
            SetAt((string)key, (DBObject)value);
        }

        void IDictionary.Clear()
        {
            foreach (var key in Live.Select(e => e.Key).ToList())
            {
                Remove(key);
            }
        }

        bool IDictionary.Contains(object key) => key is string s && Contains(s);
        void IDictionary.Remove(object key) => Remove((string)key);
        ICollection IDictionary.Keys => Live.Select(e => e.Key).ToList();
        ICollection IDictionary.Values => Live.Select(e => e.Value).ToList();
        bool IDictionary.IsFixedSize => false;
        bool IDictionary.IsReadOnly => false;
        IDictionaryEnumerator IDictionary.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        void ICollection.CopyTo(Array array, int index) => Live.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToArray().CopyTo(array, index);
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
    }

    public class DbDictionaryEnumerator : IDictionaryEnumerator
    {
        private readonly List<DBDictionaryEntry> _entries;
        private int _index = -1;

        internal DbDictionaryEnumerator(List<DBDictionaryEntry> entries)
        {
            _entries = entries;
        }

        public DBDictionaryEntry Current => _entries[_index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_index < _entries.Count;
        public void Reset() => _index = -1;
        public DictionaryEntry Entry => new DictionaryEntry(Current.Key, Current.Value);
        public object Key => Current.Key;
        public object Value => Current.Value;
    }

    /// <summary>A non-graphical object holding a list of typed values.</summary>
    public class Xrecord : DBObject
    {
        private TypedValue[] _data = Array.Empty<TypedValue>();

        public Xrecord()
        {
        }

        /// <summary>A copy of the values held (null when there are none); setting keeps a copy of the values.</summary>
        public ResultBuffer Data
        {
            get => _data.Length == 0 ? null : new ResultBuffer(_data);
            set => _data = value?.AsArray() ?? Array.Empty<TypedValue>();
        }

        public bool XlateReferences { get; set; }
    }
}
