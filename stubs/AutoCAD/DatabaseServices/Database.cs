// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices.Database,
// an in-memory drawing: its objects by handle, symbol tables, named objects dictionary and header values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public class DatabaseIOEventArgs : EventArgs
    {
        internal DatabaseIOEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public class ObjectEventArgs : EventArgs
    {
        internal ObjectEventArgs(DBObject dbObject)
        {
            DBObject = dbObject;
        }

        public DBObject DBObject { get; }
    }

    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public class ObjectErasedEventArgs : ObjectEventArgs
    {
        internal ObjectErasedEventArgs(DBObject dbObject, bool erased) : base(dbObject)
        {
            Erased = erased;
        }

        public bool Erased { get; }
    }

    public sealed partial class Database : RXObject
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        /// <summary>A new drawing with the default tables, layer 0, the Standard styles and model space.</summary>
        public Database() : this(true, false)
        {
        }

        /// <param name="buildDefaultDrawing">false gives an empty database for ReadDwgFile to fill.</param>
        /// <param name="noDocument">true for a database no document shows.</param>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            if (buildDefaultDrawing)
            {
                BuildDefaultDrawing();
            }
        }

        public TransactionManager TransactionManager { get; }

        // ---- tables and dictionaries ----
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId ViewTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId MLeaderStyleDictionaryId { get; private set; }
        public ObjectId TableStyleDictionaryId { get; private set; }

        // ---- well-known records ----
        public ObjectId LayerZero { get; private set; }
        public ObjectId ByBlockLinetype { get; private set; }
        public ObjectId ByLayerLinetype { get; private set; }

        /// <summary>The current layer (CLAYER); new entities go on it.</summary>
        public ObjectId Clayer { get; set; }

        /// <summary>The current text style (TEXTSTYLE).</summary>
        public ObjectId Textstyle { get; set; }

        // ---- header values ----
        public UnitsValue Insunits { get; set; } = UnitsValue.Inches;
        public Point3d Insbase { get; set; } = Point3d.Origin;

        /// <summary>TILEMODE: true while model space is the current space.</summary>
        public bool TileMode { get; set; } = true;

        public ObjectId CurrentSpaceId => GetBlockRecord(TileMode ? BlockTableRecord.ModelSpace : BlockTableRecord.PaperSpace);

        /// <summary>
        /// EXTMIN: the lower corner of what model space holds, worked out from its entities; with nothing in it,
        /// the "empty" corner AutoCAD uses (1E20 in each axis).
        /// </summary>
        public Point3d Extmin => ModelSpaceExtents()?.MinPoint ?? new Point3d(1e20, 1e20, 1e20);

        public Point3d Extmax => ModelSpaceExtents()?.MaxPoint ?? new Point3d(-1e20, -1e20, -1e20);

        /// <summary>In a database read as an external reference, the block that references it; else null.</summary>
        public ObjectId XrefBlockId { get; internal set; }

        // ---- file state ----
        public string Filename { get; private set; } = "";

        /// <summary>Only whole databases are read here.</summary>
        public bool IsPartiallyOpened => false;

        public DwgVersion LastSavedAsVersion { get; private set; } = DwgVersion.Unknown;
        public SecurityParameters SecurityParameters { get; private set; }

        public event DatabaseIOEventHandler BeginSave;
        public event DatabaseIOEventHandler SaveComplete;

        /// <summary>Raised when an object joins the database.</summary>
        public event ObjectEventHandler ObjectAppended;

        /// <summary>Raised when a transaction that changed an object (opened for write) is committed.</summary>
        public event ObjectEventHandler ObjectModified;

        /// <summary>Raised when an object is erased or unerased.</summary>
        public event ObjectErasedEventHandler ObjectErased;

        /// <summary>The stand-in keeps no undo record, so there is nothing to turn off.</summary>
        public void DisableUndoRecording(bool disable)
        {
        }

        // ---- stand-in plumbing ----

        internal DBObject Find(long handle) => _objects.TryGetValue(handle, out var obj) ? obj : null;

        internal IEnumerable<DBObject> AllObjects => _objects.Values;

        /// <summary>Makes obj resident, owned by owner, and gives it the next handle.</summary>
        internal ObjectId AddObject(DBObject obj, ObjectId owner)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            if (obj.Database != null)
            {
                throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
            }
            long handle = _nextHandle++;
            obj.MakeResident(this, handle, owner);
            _objects.Add(handle, obj);
            obj.OnResident();
            TransactionManager.ObjectMadeResident(obj);
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
            return obj.ObjectId;
        }

        /// <summary>Takes obj out of the database again, and out of its owner (an aborted creation).</summary>
        internal void DropObject(DBObject obj)
        {
            if (obj.Database != this)
            {
                return;
            }
            ObjectId id = obj.ObjectId;
            obj.OwnerId.Target?.RemoveOwned(id);
            _objects.Remove(id.Handle.Value);
            obj.MakeNonResident();
        }

        internal void RaiseObjectErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));

        internal void RaiseObjectModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));

        /// <summary>The id of the object with this handle, when the database holds it.</summary>
        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        internal ObjectId GetBlockRecord(string name) =>
            BlockTableId.Target is BlockTable table && table.Has(name) ? table[name] : ObjectId.Null;

        private Extents3d? ModelSpaceExtents()
        {
            if (!(GetBlockRecord(BlockTableRecord.ModelSpace).Target is BlockTableRecord model))
            {
                return null;
            }
            Extents3d? result = null;
            foreach (ObjectId id in model)
            {
                if (id.Target is Entity entity && entity.TryGetExtents(out Extents3d extents))
                {
                    result = result == null ? extents : Extents3d.Union(result.Value, extents);
                }
            }
            return result;
        }

        private void BuildDefaultDrawing()
        {
            var blocks = new BlockTable();
            BlockTableId = AddObject(blocks, ObjectId.Null);
            var layers = new LayerTable();
            LayerTableId = AddObject(layers, ObjectId.Null);
            var textStyles = new TextStyleTable();
            TextStyleTableId = AddObject(textStyles, ObjectId.Null);
            var linetypes = new LinetypeTable();
            LinetypeTableId = AddObject(linetypes, ObjectId.Null);
            var views = new ViewTable();
            ViewTableId = AddObject(views, ObjectId.Null);
            var regApps = new RegAppTable();
            RegAppTableId = AddObject(regApps, ObjectId.Null);
            var namedObjects = new DBDictionary();
            NamedObjectsDictionaryId = AddObject(namedObjects, ObjectId.Null);

            ByBlockLinetype = linetypes.Add(new LinetypeTableRecord { Name = "ByBlock" });
            ByLayerLinetype = linetypes.Add(new LinetypeTableRecord { Name = "ByLayer" });
            linetypes.Add(new LinetypeTableRecord { Name = "Continuous" });

            LayerZero = layers.Add(new LayerTableRecord { Name = "0" });
            Clayer = LayerZero;

            Textstyle = textStyles.Add(new TextStyleTableRecord { Name = "Standard", FileName = "arial.ttf", TextSize = 0 });
            regApps.Add(new RegAppTableRecord { Name = "ACAD" });

            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });

            var mleaderStyles = new DBDictionary();
            MLeaderStyleDictionaryId = namedObjects.SetAt("ACAD_MLEADERSTYLE", mleaderStyles);
            mleaderStyles.SetAt("Standard", new MLeaderStyle { TextStyleId = Textstyle });

            var tableStyles = new DBDictionary();
            TableStyleDictionaryId = namedObjects.SetAt("ACAD_TABLESTYLE", tableStyles);
            var standardTable = new TableStyle();
            tableStyles.SetAt("Standard", standardTable);
            standardTable.SetTextStyle(Textstyle, (int)(RowType.TitleRow | RowType.HeaderRow | RowType.DataRow));

            foreach (DBObject obj in _objects.Values)
            {
                obj.SetOpen(false);
            }
        }

        protected override void DeleteUnmanagedObject()
        {
        }
    }
}
