/*
 * Keyed collection of drawing data values that is stored as one compressed XML blob under its
 * DB_KEY. Removal is soft by default: RemoveKey and RestoreKey flip IsDeleted, HardRemoveKey and
 * PurgeDeleted take entries out, and ToList hides soft-deleted values. Every change sets a private
 * dirty flag, and Save writes only when that flag is set or an update is forced. Load reads the
 * blob through the base class, copies the deserialized entries into this instance with Clone, and
 * then purges soft-deleted entries.
 */
using FENVALIN.Lib;

using System;
using System.Linq;

using System.Collections.Generic;
using System.IO;

using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace FENVALIN.Serialization
{
    // the XRecord can only be 16MB so break up dictionaries into multiple files when required
    public class BRANONODictionary<K, V> : DBSerializableBase where V : DrawingDataBase
    {
        #region Constructors

        /// <summary>
        /// XmlSerializer needs a parameterless constructor; the key read back from a stored blob is
        /// not restored by this class's Clone.
        /// </summary>
        public BRANONODictionary() : this("") { }

        public BRANONODictionary(string _dbKey)
            : base(_dbKey)
        {
            this.__dictionary = new SerializableDictionary<K, V>();
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Private, so XmlSerializer leaves it out of the stored XML; it is cleared only in Save.
        /// </summary>
        private bool __hasChanges { get; set; } = false;

        #endregion

        #region Public Properties

        /// <summary>
        /// Public with a setter so XmlSerializer writes and reads the entries.
        /// </summary>
        public SerializableDictionary<K, V> __dictionary { get; set; }

        public SerializableDictionary<K, V> ReadOnlyDictionary => __dictionary;

        public V this[K key]
        {
            // Returns null when the key is absent, and returns soft-deleted values like any other.
            get => (ReadOnlyDictionary?.ContainsKey(key) == true ? ReadOnlyDictionary[key] : default(V));

            private set
            {
                __dictionary[key] = value;
                __hasChanges = true;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Soft-deleted values are returned too; only an absent key gives ifMissing.
        /// </summary>
        public V GetOrDefault(K key, V ifMissing = default) => (HasKey(key) == false) ? ifMissing : ReadOnlyDictionary[key];

        public bool HasKey(K key) => ReadOnlyDictionary?.ContainsKey(key) == true;

        /// <summary>
        /// Soft-deleted values are left out; an empty or null dictionary gives an empty list.
        /// </summary>
        public List<V> ToList() => ReadOnlyDictionary?.Values?.Where(p => p.IsDeleted == false)?.ToList() ?? new List<V>();

        public void Clear()
        {
            this.__dictionary.Clear();
            this.__hasChanges = true;
        }

        public void RemoveKey(K key)
        {
            // Missing keys and entries that are already deleted are ignored, so the dirty flag is
            // set only when the state actually changes.
            if (ReadOnlyDictionary.ContainsKey(key) && !ReadOnlyDictionary[key].IsDeleted)
            {
                __hasChanges = true;

                this.__dictionary[key].IsDeleted = true;
            }
        }

        public void RestoreKey(K key)
        {
            if (ReadOnlyDictionary.ContainsKey(key) && ReadOnlyDictionary[key].IsDeleted)
            {
                __hasChanges = true;

                this.__dictionary[key].IsDeleted = false;
            }
        }

        public void HardRemoveKey(K key)
        {
            if (ReadOnlyDictionary.ContainsKey(key))
            {
                __hasChanges = true;

                this.__dictionary.Remove(key);
            }
        }

        public void PurgeDeleted()
        {
            // ToList takes a snapshot first so HardRemoveKey does not change the dictionary while
            // it is being enumerated.
            ReadOnlyDictionary?.Where(p => p.Value.IsDeleted).ToList().ForEach(p => this.HardRemoveKey(p.Key));
        }

        public void MarkChanged()
        {
            __hasChanges = true;
        }

        public bool SetValue(Document doc, K key, V val, Transaction tr = null)
        {
            // Stamps the value with this collection's drawing id before it is stored; the method
            // returns true in every case.
            val.BRANONODrawingId = this.BRANONODrawingId;

            this[key] = val;

            __hasChanges = true;

            return true;
        }
        #endregion

        #region Overriden

        /// <summary>
        /// Called by the base Load when the drawing has no stored bytes; marking the collection
        /// dirty makes the next Save write the empty collection.
        /// </summary>
        protected override bool Defaults()
        {
            this.__dictionary = new SerializableDictionary<K, V>();
            this.__hasChanges = true;

            return true;
        }

        public override bool Clone(DrawingDataBase copy)
        {
            bool success = false;

            // Accepts only the same closed generic type with the same DB_KEY, otherwise returns
            // false and leaves the entries untouched. The value objects are shared with the copy,
            // not duplicated.
            SerializableDictionary<K, V> dictionary = (copy is BRANONODictionary<K, V> _copy && _copy.DB_KEY == this.DB_KEY) ? _copy.ReadOnlyDictionary : null;

            if (dictionary is not null)
            {
                // Need to clear the existing dictionary properly
                this.__dictionary.Clear();

                foreach (var kvp in dictionary)
                {
                    this.__dictionary.Add(kvp.Key, kvp.Value);
                }

                this.__hasChanges = true;
            }

            return dictionary is not null;
        }

        public override bool Load(Document doc, Transaction tr)
        {
            var retVal = base.Load(doc, tr);

            // remove the entries marked as deleted
            this.PurgeDeleted();

            return retVal;
        }
        #endregion

        #region Protected Methods

        protected override byte[] GetBytes()
        {
            string uncompressed = string.Empty;

            using (var stringWriter = new StringWriter())
            {
                // Uses the runtime type so that a subclass's extra public properties are
                // serialized as well.
                var serializer = new XmlSerializer(this.GetType());

                // convert to xml string blob
                serializer.Serialize(stringWriter, this);

                uncompressed = stringWriter.ToString();
            }

            // compress the string to bytes and return
            return AQSerializationInterface.Instance.CompressStringToBytes(uncompressed);
        }

        protected override bool FromBytes(byte[] bytes)
        {
            bool success = false;

            if (bytes is not null && bytes.Any())
            {
                string uncompressed = AQSerializationInterface.Instance.DeserializeBytes(bytes);

                if (string.IsNullOrWhiteSpace(uncompressed) == false)
                {
                    XmlSerializer serializer = new XmlSerializer(this.GetType());

                    BRANONODictionary<K, V> copy = serializer.Deserialize(new StringReader(uncompressed)) as BRANONODictionary<K, V>;

                    // Marks the loaded data dirty, so the next unforced Save writes it again.
                    this.__hasChanges = true;

                    success = this.Clone(copy);
                }
            }

            return success;
        }
        #endregion


        public override bool Save(Document doc, Transaction tr, Guid drawingId, bool forceUpdate)
        {
            // For example, with forceUpdate false and no changes since the last save, nothing is
            // written and the method returns true.
            bool skipSave = !forceUpdate && !__hasChanges;

            bool retVal = skipSave;
            
            if(skipSave == false)
            {

                // The flag is cleared before the write.
                __hasChanges = false;

                // Restamps every entry whose drawing id differs from drawingId, so all stored
                // values carry the id of the drawing they are saved to.
                ReadOnlyDictionary.Where(p => p.Value is not DrawingDataBase v || v.BRANONODrawingId != drawingId).Select(p => p.Key).ToList().ForEach(k =>
                {
                    __dictionary[k].BRANONODrawingId = drawingId;
                });

                retVal = base.Save(doc, tr, drawingId, true);
            }

            return retVal;
        }
    }
}
