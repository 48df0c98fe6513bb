// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices.DBObject.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    /// <summary>
    /// An object a drawing can hold. Made resident by its owner (block, table, dictionary), it then has a
    /// database, a handle and an owner. The stand-in keeps one live instance per object: every transaction
    /// that opens an id gets that same instance, so values set are the values read.
    /// </summary>
    public abstract class DBObject : RXObject
    {
        private Database _database;
        private long _handle;
        private ObjectId _ownerId;
        private bool _erased;
        private bool _writeEnabled = true;
        private ObjectId _extensionDictionary;

        protected DBObject()
        {
        }

        public ObjectId ObjectId => _database == null ? ObjectId.Null : new ObjectId(_database, _handle);
        public ObjectId Id => ObjectId;
        public Handle Handle => new Handle(_handle);
        public Database Database => _database;
        public ObjectId OwnerId => _ownerId;

        public bool IsErased => _erased;
        public bool IsWriteEnabled => _writeEnabled;

        public ObjectId ExtensionDictionary => _extensionDictionary;

        public void UpgradeOpen()
        {
            _database?.TransactionManager.TopTransaction?.KeepBefore(this);
            _writeEnabled = true;
        }

        public void DowngradeOpen() => _writeEnabled = false;

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            if (_database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            _erased = erasing;
            _database.RaiseObjectErased(this, erasing);
        }

        /// <summary>Creates the object's extension dictionary, owned by the object, when it has none.</summary>
        public void CreateExtensionDictionary()
        {
            if (_database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            if (_extensionDictionary.IsValid && !_extensionDictionary.IsErased)
            {
                return;
            }
            _extensionDictionary = _database.AddObject(new DBDictionary(), ObjectId);
        }

        // ---- stand-in plumbing ----

        internal void MakeResident(Database database, long handle, ObjectId ownerId)
        {
            _database = database;
            _handle = handle;
            _ownerId = ownerId;
        }

        internal void MakeNonResident()
        {
            _database = null;
            _handle = 0;
            _ownerId = ObjectId.Null;
        }

        internal void SetOwner(ObjectId ownerId) => _ownerId = ownerId;

        /// <summary>Gives an object read from a drawing file its database (its handle and owner were read with it).</summary>
        internal void AttachLoaded(Database database) => _database = database;

        /// <summary>Makes a copy taken with MemberwiseClone a new object outside any database.</summary>
        internal void ForgetResidency()
        {
            MakeNonResident();
            _erased = false;
            _writeEnabled = true;
            _extensionDictionary = ObjectId.Null;
        }

        internal void SetOpen(bool forWrite) => _writeEnabled = forWrite;

        /// <summary>Called on the owner when an object it owns leaves the database (its creating transaction aborted).</summary>
        internal virtual void RemoveOwned(ObjectId id)
        {
            if (_extensionDictionary == id)
            {
                _extensionDictionary = ObjectId.Null;
            }
        }

        /// <summary>Called once the object has become resident, for what depends on its database.</summary>
        internal virtual void OnResident()
        {
        }
    }
}
