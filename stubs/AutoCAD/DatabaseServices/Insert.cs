// Part of the AutoCAD stand-in (stubs/AutoCAD): Database.Insert, which brings another drawing's model space in as
// a block, with the layers, styles, blocks and other objects its entities refer to.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>
        /// Makes (or redefines) the block blockName from the model space of dataBase: its entities are copied
        /// in; layers, linetypes, text styles, blocks and named styles they use are matched by name, and copied
        /// in when this drawing lacks them. The block's units and base point are the source's INSUNITS and INSBASE.
        /// </summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            if (dataBase == null || dataBase == this)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            }
            var blocks = (BlockTable)BlockTableId.Target;
            BlockTableRecord block;
            if (blocks.Has(blockName))
            {
                block = (BlockTableRecord)blocks[blockName].Target;
                foreach (Entity old in block.Entities.ToList())
                {
                    old.Erase();
                }
            }
            else
            {
                block = new BlockTableRecord { Name = blockName };
                blocks.Add(block);
            }
            block.Origin = dataBase.Insbase;
            block.Units = dataBase.Insunits;

            var copier = new Copier(dataBase, this);
            var sourceModel = (BlockTableRecord)dataBase.GetBlockRecord(BlockTableRecord.ModelSpace).Target;
            copier.Map[sourceModel.Handle.Value] = block.ObjectId;
            foreach (Entity entity in sourceModel.Entities.ToList())
            {
                block.AdoptEntity(copier.Resolve(entity.Handle.Value));
            }
            return block.ObjectId;
        }

        /// <summary>Copies objects from one database to another, each once, mapping the ids they hold.</summary>
        private sealed class Copier
        {
            private readonly Database _source;
            private readonly Database _target;

            internal Copier(Database source, Database target)
            {
                _source = source;
                _target = target;
            }

            internal Dictionary<long, ObjectId> Map { get; } = new Dictionary<long, ObjectId>();

            internal ObjectId Resolve(long handle)
            {
                if (Map.TryGetValue(handle, out ObjectId mapped))
                {
                    return mapped;
                }
                DBObject obj = _source.Find(handle);
                if (obj == null || obj.IsErased)
                {
                    return ObjectId.Null;
                }
                ObjectId result = Matching(obj);
                if (!result.IsNull)
                {
                    Map[handle] = result;
                    return result;
                }
                return CopyIn(obj);
            }

            /// <summary>The target's own object standing for obj: the same table, the same named record or dictionary entry.</summary>
            private ObjectId Matching(DBObject obj)
            {
                switch (obj)
                {
                    case BlockTable _:
                        return _target.BlockTableId;
                    case LayerTable _:
                        return _target.LayerTableId;
                    case TextStyleTable _:
                        return _target.TextStyleTableId;
                    case LinetypeTable _:
                        return _target.LinetypeTableId;
                    case ViewTable _:
                        return _target.ViewTableId;
                    case RegAppTable _:
                        return _target.RegAppTableId;
                }
                if (obj.ObjectId == _source.NamedObjectsDictionaryId)
                {
                    return _target.NamedObjectsDictionaryId;
                }
                if (obj is SymbolTableRecord record && !(record is BlockTableRecord block && block.IsAnonymous))
                {
                    var table = (SymbolTable)Resolve(obj.OwnerId.Handle.Value).Target;
                    return table.Has(record.Name) ? table[record.Name] : ObjectId.Null;
                }
                if (obj.OwnerId.Target is DBDictionary owner && IsNamed(owner))
                {
                    string key = owner.NameAt(obj.ObjectId);
                    var targetOwner = (DBDictionary)Resolve(owner.Handle.Value).Target;
                    return key != null && targetOwner.Contains(key) ? targetOwner.GetAt(key) : ObjectId.Null;
                }
                return ObjectId.Null;
            }

            /// <summary>Named dictionaries: the named objects dictionary and the dictionaries it holds.</summary>
            private bool IsNamed(DBDictionary dictionary) =>
                dictionary.ObjectId == _source.NamedObjectsDictionaryId || dictionary.OwnerId == _source.NamedObjectsDictionaryId;

            private ObjectId CopyIn(DBObject obj)
            {
                ObjectId id = _target.Reserve();
                Map[obj.Handle.Value] = id;
                DBObject copy = DrawingFile.Copy(obj, Resolve);
                ObjectId owner = obj.OwnerId.IsNull ? ObjectId.Null : Resolve(obj.OwnerId.Handle.Value);
                _target.Place(copy, id.Handle.Value, owner);
                switch (owner.Target)
                {
                    case SymbolTable table when copy is SymbolTableRecord:
                        table.AdoptRecord(id);
                        break;
                    case DBDictionary dictionary when obj.OwnerId.Target is DBDictionary sourceOwner && sourceOwner.NameAt(obj.ObjectId) is string key:
                        if (IsNamed(sourceOwner))
                        {
                            dictionary.AdoptEntry(key, id);
                        }
                        break;
                }
                return id;
            }
        }

        /// <summary>A handle for an object about to be placed.</summary>
        private ObjectId Reserve() => new ObjectId(this, _nextHandle++);

        /// <summary>Makes a copied object resident under the handle reserved for it.</summary>
        private void Place(DBObject obj, long handle, ObjectId owner)
        {
            obj.MakeResident(this, handle, owner);
            _objects[handle] = obj;
            TransactionManager.ObjectMadeResident(obj);
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        }
    }
}
