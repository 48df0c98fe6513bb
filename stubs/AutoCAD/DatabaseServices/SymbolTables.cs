// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices symbol
// tables and their records (block, layer, text style, linetype, view, regapp).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A table of named records; names are unique and compared without regard to case.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> _records = new List<ObjectId>();

        private IEnumerable<SymbolTableRecord> LiveRecords =>
            _records.Select(id => id.Target).OfType<SymbolTableRecord>().Where(r => !r.IsErased);

        public bool Has(string key) => key != null && Find(key) != null;

        public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);

        /// <summary>Makes the record resident, owned by this table.</summary>
        public ObjectId Add(SymbolTableRecord value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (Database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase, "The table is not in a database.");
            }
            if (string.IsNullOrEmpty(value.Name))
            {
                value.Name = NewAnonymousName(value);
            }
            if (Has(value.Name))
            {
                throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, value.Name);
            }
            ObjectId id = Database.AddObject(value, ObjectId);
            _records.Add(id);
            return id;
        }

        /// <summary>Takes a record placed in the database with this table as its owner into the table.</summary>
        internal void AdoptRecord(ObjectId id)
        {
            if (!_records.Contains(id))
            {
                _records.Add(id);
            }
        }

        public SymbolTableEnumerator GetEnumerator() => new SymbolTableEnumerator(LiveRecords.Select(r => r.ObjectId).ToList());

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal SymbolTableRecord Find(string name) =>
            LiveRecords.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>A record added without a name gets one: "*U" and a number for a block, else a counter.</summary>
        private protected virtual string NewAnonymousName(SymbolTableRecord record)
        {
            int n = _records.Count;
            string name;
            do
            {
                name = "*U" + (++n);
            }
            while (Has(name));
            return name;
        }

        internal override void RemoveOwned(ObjectId id)
        {
            base.RemoveOwned(id);
            _records.Remove(id);
        }
    }

    public class SymbolTableEnumerator : IEnumerator
    {
        private readonly List<ObjectId> _ids;
        private int _index = -1;

        internal SymbolTableEnumerator(List<ObjectId> ids)
        {
            _ids = ids;
        }

        public ObjectId Current => _ids[_index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_index < _ids.Count;
        public void Reset() => _index = -1;
    }

    public abstract class SymbolTableRecord : DBObject
    {
        private string _name = "";

        /// <summary>Renaming checks that no other record of the table has the new name.</summary>
        public string Name
        {
            get => _name;
            set
            {
                if (OwnerId.Target is SymbolTable table && !string.Equals(value, _name, StringComparison.OrdinalIgnoreCase) && table.Has(value))
                {
                    throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, value);
                }
                _name = value;
            }
        }
    }

    // ---------------------------------------------------------------- blocks

    public sealed class BlockTable : SymbolTable
    {
    }

    /// <summary>A block definition: the entities it owns, in the order appended.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public BlockTableRecord()
        {
        }

        public Point3d Origin { get; set; } = Point3d.Origin;
        public UnitsValue Units { get; set; } = UnitsValue.Undefined;
        public string PathName { get; set; } = "";

        public bool IsLayout => string.Equals(Name, ModelSpace, StringComparison.OrdinalIgnoreCase)
                                || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);

        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;

        /// <summary>A block is dynamic when a definition of dynamic properties was given to it.</summary>
        public bool IsDynamicBlock => DynamicProperties.Count > 0;

        public bool IsFromExternalReference => !string.IsNullOrEmpty(PathName);

        /// <summary>Makes the entity resident, owned by this block, and returns its id.</summary>
        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            if (Database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase, "The block is not in a database.");
            }
            entity.ApplyDatabaseDefaults(Database);
            ObjectId id = Database.AddObject(entity, ObjectId);
            _entities.Add(id);
            return id;
        }

        /// <summary>Takes an entity placed in the database into this block, in last place.</summary>
        internal void AdoptEntity(ObjectId id)
        {
            if (!_entities.Contains(id))
            {
                _entities.Add(id);
            }
            id.Target.SetOwner(ObjectId);
        }

        /// <summary>The block references (not erased) whose block is this one; with directOnly false, also those nested in them.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var result = new ObjectIdCollection();
            if (Database == null)
            {
                return result;
            }
            var blocks = new List<ObjectId> { ObjectId };
            for (int i = 0; i < blocks.Count; i++)
            {
                foreach (BlockReference reference in Database.AllObjects.OfType<BlockReference>()
                             .Where(r => !r.IsErased && r.BlockTableRecord == blocks[i] && r.Database == Database))
                {
                    if (!result.Contains(reference.ObjectId))
                    {
                        result.Add(reference.ObjectId);
                    }
                    if (!directOnly && !blocks.Contains(reference.OwnerId))
                    {
                        blocks.Add(reference.OwnerId);
                    }
                }
            }
            return result;
        }

        /// <summary>Moves the entities into this block from whatever block owned them.</summary>
        public void AssumeOwnershipOf(ObjectIdCollection entitiesToMove)
        {
            foreach (ObjectId id in entitiesToMove)
            {
                if (!(id.Target is Entity entity))
                {
                    throw new Runtime.Exception(ErrorStatus.WrongObjectType);
                }
                if (entity.OwnerId.Target is BlockTableRecord oldOwner)
                {
                    oldOwner._entities.Remove(id);
                }
                entity.SetOwner(ObjectId);
                _entities.Add(id);
            }
        }

        public BlockTableRecordEnumerator GetEnumerator() => new BlockTableRecordEnumerator(_entities.Where(id => !id.IsErased && id.IsValid).ToList());

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal IEnumerable<Entity> Entities => _entities.Select(id => id.Target).OfType<Entity>().Where(e => !e.IsErased);

        /// <summary>For an anonymous copy made for a dynamic block reference: the dynamic block it was copied from.</summary>
        internal ObjectId DynamicSource { get; set; }

        /// <summary>For such a copy: which entity of the dynamic block (by handle) each of its entities was copied from.</summary>
        internal Dictionary<long, ObjectId> CopiedEntities { get; } = new Dictionary<long, ObjectId>();

        /// <summary>The dynamic properties this block's references carry, with their defaults and allowed values.</summary>
        internal List<DynamicPropertyDefinition> DynamicProperties { get; } = new List<DynamicPropertyDefinition>();

        internal override void RemoveOwned(ObjectId id)
        {
            base.RemoveOwned(id);
            _entities.Remove(id);
        }
    }

    public class BlockTableRecordEnumerator : IEnumerator
    {
        private readonly List<ObjectId> _ids;
        private int _index = -1;

        internal BlockTableRecordEnumerator(List<ObjectId> ids)
        {
            _ids = ids;
        }

        public ObjectId Current => _ids[_index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_index < _ids.Count;
        public void Reset() => _index = -1;
    }

    // ---------------------------------------------------------------- layers

    public sealed class LayerTable : SymbolTable
    {
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public LayerTableRecord()
        {
        }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public string Description { get; set; } = "";
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
    }

    // ---------------------------------------------------------------- text styles

    public sealed class TextStyleTable : SymbolTable
    {
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public TextStyleTableRecord()
        {
        }

        public FontDescriptor Font { get; set; } = new FontDescriptor("", false, false, 0, 0);
        public string FileName { get; set; } = "";
        public double TextSize { get; set; }
        public double ObliquingAngle { get; set; }
        public byte FlagBits { get; set; }
        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;
    }

    // ---------------------------------------------------------------- linetypes

    public sealed class LinetypeTable : SymbolTable
    {
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
    }

    // ---------------------------------------------------------------- regapps

    public sealed class RegAppTable : SymbolTable
    {
    }

    public class RegAppTableRecord : SymbolTableRecord
    {
    }

    // ---------------------------------------------------------------- views

    public sealed class ViewTable : SymbolTable
    {
    }

    public abstract class AbstractViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 1.0;
        public double Width { get; set; } = 1.0;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    }

    public class ViewTableRecord : AbstractViewTableRecord
    {
        public ViewTableRecord()
        {
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class SymbolUtilityServices
    {
        /// <summary>Throws eInvalidInput for a name AutoCAD would refuse: empty, padded with spaces, or
        /// holding one of &lt;&gt;/\":;?*,=` (or | unless allowed).</summary>
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrEmpty(name) || name.Trim() != name
                || name.IndexOfAny("<>/\\\":;?*,=`".ToCharArray()) >= 0 || (!allowVerticalBar && name.Contains('|')))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, $"\"{name}\" is not a valid symbol name.");
        }
    }
}
