// Part of the AutoCAD stand-in (stubs/AutoCAD): copying objects within a database, as AutoCAD does for the
// anonymous blocks of dynamic block references: entities with their attributes and extension dictionaries.
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>A new anonymous block holding copies of the dynamic block's entities.</summary>
        internal BlockTableRecord CopyAsAnonymousBlock(BlockTableRecord dynamicBlock)
        {
            var copy = new BlockTableRecord { Origin = dynamicBlock.Origin, Units = dynamicBlock.Units, DynamicSource = dynamicBlock.ObjectId };
            ((BlockTable)BlockTableId.Target).Add(copy);
            foreach (Entity entity in dynamicBlock.Entities.ToList())
            {
                Entity entityCopy = entity.DetachedCopy();
                copy.AppendEntity(entityCopy);
                CopyOwned(entity, entityCopy);
                copy.CopiedEntities[entity.Handle.Value] = entityCopy.ObjectId;
            }
            return copy;
        }

        /// <summary>Copies what source owns besides its geometry (extension dictionary, attributes) over to copy.</summary>
        private void CopyOwned(DBObject source, DBObject copy)
        {
            if (source.ExtensionDictionary.Target is DBDictionary dictionary && !dictionary.IsErased)
            {
                copy.CreateExtensionDictionary();
                CopyEntries(dictionary, (DBDictionary)copy.ExtensionDictionary.Target);
            }
            if (source is BlockReference reference && copy is BlockReference referenceCopy)
            {
                foreach (ObjectId id in reference.AttributeCollection)
                {
                    var attribute = (AttributeReference)((AttributeReference)id.Target).DetachedCopy();
                    referenceCopy.AttributeCollection.AppendAttribute(attribute);
                    CopyOwned(id.Target, attribute);
                }
            }
        }

        private void CopyEntries(DBDictionary source, DBDictionary target)
        {
            foreach (DBDictionaryEntry entry in source)
            {
                DBObject item = entry.Value.Target;
                DBObject itemCopy;
                if (item is DBDictionary dictionary)
                {
                    itemCopy = new DBDictionary();
                    target.SetAt(entry.Key, itemCopy);
                    CopyEntries(dictionary, (DBDictionary)itemCopy);
                }
                else if (item is Xrecord xrecord)
                {
                    itemCopy = new Xrecord { Data = xrecord.Data, XlateReferences = xrecord.XlateReferences };
                    target.SetAt(entry.Key, itemCopy);
                }
                else
                {
                    // Entries that are neither dictionaries nor xrecords are dropped from the copy
                    // here, unlike AutoCAD, whose deep clone copies every object an extension
                    // dictionary owns.
                    continue;
                }
                CopyOwned(item, itemCopy);
            }
        }
    }
}
