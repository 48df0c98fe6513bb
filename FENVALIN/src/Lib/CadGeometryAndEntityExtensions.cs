using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace FENVALIN.Lib
{
    /// <summary>
    /// Lookups and geometry on drawing objects: handles, spaces, layers, block outlines, leader
    /// vertices and tag text.
    /// </summary>
    public static class CadGeometryAndEntityExtensions
    {
        #region Error point

        /// <summary>
        /// Stands for "no point". Its coordinates are NaN, so it stays an error point after ZeroZ.
        /// </summary>
        public static readonly Point3d ErrorPoint = new Point3d(double.NaN, double.NaN, double.NaN);

        public static bool IsErrorPoint(this Point3d p)
        {
            return double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsNaN(p.Z);
        }

        #endregion

        #region Handles

        /// <summary>
        /// Returns ObjectId.Null when the handle is -1 or is not in the drawing.
        /// </summary>
        public static ObjectId ToObjectId(this long handle, Document doc)
        {
            return handle > 0 && doc?.Database != null && doc.Database.TryGetObjectId(new Handle(handle), out var id) ? id : ObjectId.Null;
        }

        /// <summary>
        /// Null for ObjectId.Null.
        /// </summary>
        public static long? ToHandle(this ObjectId id)
        {
            return id.IsNull ? null : id.Handle.Value;
        }

        #endregion

        #region Units

        /// <summary>
        /// True when the drawing's insertion units are metric.
        /// </summary>
        public static bool IsMetric(this Database db)
        {
            switch (db.Insunits)
            {
                case UnitsValue.Millimeters:
                case UnitsValue.Centimeters:
                case UnitsValue.Meters:
                case UnitsValue.Kilometers:
                case UnitsValue.Nanometers:
                case UnitsValue.Decimeters:
                case UnitsValue.Dekameters:
                case UnitsValue.Hectometers:
                case UnitsValue.Gigameters:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsMetric(this Document doc) => doc.Database.IsMetric();

        #endregion

        #region Spaces, tables and entities

        public static BlockTable GetBlockTable(this Database db, Transaction tr)
        {
            return tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
        }

        public static IEnumerable<BlockTableRecord> GetRecords(this BlockTable bt, Transaction tr)
        {
            return bt.Cast<ObjectId>().Select(p => tr.GetObject(p, OpenMode.ForRead) as BlockTableRecord).Where(p => p != null).ToList();
        }

        public static BlockTableRecord GetModelSpace(this Database db, Transaction tr, bool forWrite = false)
        {
            return tr.GetObject(db.GetBlockTable(tr)[BlockTableRecord.ModelSpace], forWrite ? OpenMode.ForWrite : OpenMode.ForRead) as BlockTableRecord;
        }

        /// <summary>
        /// The space being drawn in, model space or the current layout, opened for read.
        /// </summary>
        public static BlockTableRecord GetCurrentSpace(this Database db, Transaction tr)
        {
            return tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
        }

        /// <summary>
        /// The entities of a block definition or space, opened for read. The list is taken before
        /// it is returned, so the caller may add to the record while going through it.
        /// </summary>
        public static IEnumerable<Entity> GetEntities(this BlockTableRecord btr, Transaction tr)
        {
            return btr.Cast<ObjectId>().Select(p => tr.GetObject(p, OpenMode.ForRead) as Entity).Where(p => p != null).ToList();
        }

        public static IEnumerable<Entity> GetModelSpaceEntities(this Database db, Transaction tr)
        {
            return db.GetModelSpace(tr).GetEntities(tr);
        }

        public static IEnumerable<BlockReference> GetBlockReferences(this Document doc, Transaction tr)
        {
            return doc.Database.GetModelSpaceEntities(tr).OfType<BlockReference>();
        }

        public static IEnumerable<MLeader> GetMLeaders(this Document doc, Transaction tr)
        {
            return doc.Database.GetModelSpaceEntities(tr).OfType<MLeader>();
        }

        /// <summary>
        /// Every layer of the drawing, opened for read.
        /// </summary>
        public static IEnumerable<LayerTableRecord> GetLayers(this Database db, Transaction tr)
        {
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            return lt.Cast<ObjectId>().Select(p => tr.GetObject(p, OpenMode.ForRead) as LayerTableRecord).ToList();
        }

        /// <summary>
        /// The entities of the reference's block definition, in block coordinates; null when the
        /// definition cannot be opened.
        /// </summary>
        public static IEnumerable<Entity> GetChildEntities(this BlockReference br, Transaction tr)
        {
            return (tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord)?.GetEntities(tr);
        }

        public static IEnumerable<AttributeDefinition> GetAttributeDefinitions(this BlockReference br, Transaction tr)
        {
            return br.GetChildEntities(tr)?.OfType<AttributeDefinition>() ?? Enumerable.Empty<AttributeDefinition>();
        }

        /// <summary>
        /// The block definition of that name, or ObjectId.Null.
        /// </summary>
        public static ObjectId GetBlockId(this Document doc, Transaction tr, string name)
        {
            var bt = doc.Database.GetBlockTable(tr);
            return !string.IsNullOrWhiteSpace(name) && bt.Has(name) ? bt[name] : ObjectId.Null;
        }

        #endregion

        #region Block outlines

        /// <summary>
        /// Extents, in block coordinates, of the definition's entities whose layer passes include;
        /// null when there are none.
        /// </summary>
        public static Extents3d? GeometryExtentsBestFitForLayer(this BlockReference br, Func<string, ObjectId, bool> include, Transaction tr)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            var found = false;

            foreach (var e in br.GetChildEntities(tr) ?? Enumerable.Empty<Entity>())
            {
                if (e is AttributeDefinition || !include(e.Layer, e.LayerId))
                    continue;
                try
                {
                    var ext = e.GeometricExtents;
                    minX = Math.Min(minX, ext.MinPoint.X);
                    minY = Math.Min(minY, ext.MinPoint.Y);
                    minZ = Math.Min(minZ, ext.MinPoint.Z);
                    maxX = Math.Max(maxX, ext.MaxPoint.X);
                    maxY = Math.Max(maxY, ext.MaxPoint.Y);
                    maxZ = Math.Max(maxZ, ext.MaxPoint.Z);
                    found = true;
                }
                catch
                {
                    // Entities without extents do not count towards the outline.
                }
            }

            return found ? new Extents3d(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) : null;
        }

        /// <summary>
        /// The front is the low-Y edge of the block's outline, running towards +X in block
        /// coordinates, so the direction crossed with +Z points out of the block. Null when no
        /// geometry passes include.
        /// </summary>
        public static LineSegment3d CalcFront(this BlockReference br, Func<string, ObjectId, bool> include, Transaction tr)
        {
            return br.CalcEdge(include, tr, (a, b) => new[] { new Point3d(a.X, a.Y, 0), new Point3d(b.X, a.Y, 0) });
        }

        /// <summary>
        /// The high-Y edge, also running towards +X, so its outward side is the negated front
        /// direction.
        /// </summary>
        public static LineSegment3d CalcBack(this BlockReference br, Func<string, ObjectId, bool> include, Transaction tr)
        {
            return br.CalcEdge(include, tr, (a, b) => new[] { new Point3d(a.X, b.Y, 0), new Point3d(b.X, b.Y, 0) });
        }

        /// <summary>
        /// For elevations: the high-Y edge running towards -X, so the direction crossed with +Z
        /// points up, out of the top.
        /// </summary>
        public static LineSegment3d CalcTop(this BlockReference br, Func<string, ObjectId, bool> include, Transaction tr)
        {
            return br.CalcEdge(include, tr, (a, b) => new[] { new Point3d(b.X, b.Y, 0), new Point3d(a.X, b.Y, 0) });
        }

        /// <summary>
        /// For elevations: the low-Y edge running towards -X; its outward side is the negated
        /// front direction.
        /// </summary>
        public static LineSegment3d CalcBottom(this BlockReference br, Func<string, ObjectId, bool> include, Transaction tr)
        {
            return br.CalcEdge(include, tr, (a, b) => new[] { new Point3d(b.X, a.Y, 0), new Point3d(a.X, a.Y, 0) });
        }

        private static LineSegment3d CalcEdge(this BlockReference br, Func<string, ObjectId, bool> include, Transaction tr, Func<Point3d, Point3d, Point3d[]> edge)
        {
            var ext = br.GeometryExtentsBestFitForLayer(include, tr);
            if (ext == null)
                return null;

            var points = edge(ext.Value.MinPoint, ext.Value.MaxPoint);
            return new LineSegment3d(points[0].TransformBy(br.BlockTransform), points[1].TransformBy(br.BlockTransform));
        }

        #endregion

        #region MLeader vertices and text

        /// <summary>
        /// ErrorPoint instead of an exception when the leader line has no such vertex.
        /// </summary>
        public static Point3d GetFirstVertex_SAFE(this MLeader ml, int leaderLineIndex)
        {
            try { return ml.GetFirstVertex(leaderLineIndex); } catch { return ErrorPoint; }
        }

        public static Point3d GetLastVertex_SAFE(this MLeader ml, int leaderLineIndex)
        {
            try { return ml.GetLastVertex(leaderLineIndex); } catch { return ErrorPoint; }
        }

        public static Point3d GetVertex_SAFE(this MLeader ml, int leaderLineIndex, int vertexIndex)
        {
            try { return ml.GetVertex(leaderLineIndex, vertexIndex); } catch { return ErrorPoint; }
        }

        /// <summary>
        /// The attribute definition of a block tag that holds the tag text: TAGNUMBER, or the
        /// first attribute of a user-added block.
        /// </summary>
        private static AttributeDefinition GetTagAttributeDefinition(MLeader ml, Transaction tr)
        {
            if (ml.BlockContentId.IsNull || tr.GetObject(ml.BlockContentId, OpenMode.ForRead) is not BlockTableRecord btr)
                return null;

            var attributes = btr.GetEntities(tr).OfType<AttributeDefinition>().Where(p => !p.Constant).ToList();
            return attributes.FirstOrDefault(p => string.Equals(p.Tag, "TAGNUMBER", StringComparison.OrdinalIgnoreCase)) ?? attributes.FirstOrDefault();
        }

        /// <summary>
        /// The text of a block tag's attribute, or of an MText tag; null when the leader has no
        /// text.
        /// </summary>
        public static string GetTagText(this MLeader ml, Transaction tr)
        {
            if (ml.ContentType == ContentType.MTextContent)
                return ml.MText?.Contents;

            var attDef = GetTagAttributeDefinition(ml, tr);
            return attDef == null ? null : ml.GetBlockAttribute(attDef.ObjectId)?.TextString;
        }

        /// <summary>
        /// Writes the tag text, opening the leader for write for the time of the change when the
        /// caller opened it for read. False when the leader has nowhere to hold the text.
        /// </summary>
        public static bool SetTagText(this MLeader ml, string text, Transaction tr)
        {
            var upgraded = false;
            try
            {
                AttributeDefinition attDef = null;
                if (ml.ContentType != ContentType.MTextContent)
                {
                    attDef = GetTagAttributeDefinition(ml, tr);
                    if (attDef == null)
                        return false;
                }

                if (!ml.IsWriteEnabled)
                {
                    ml.UpgradeOpen();
                    upgraded = true;
                }

                if (attDef == null)
                {
                    var mt = ml.MText;
                    mt.Contents = text;
                    ml.MText = mt;
                }
                else
                {
                    var ar = ml.GetBlockAttribute(attDef.ObjectId);
                    ar.TextString = text;
                    ml.SetBlockAttribute(attDef.ObjectId, ar);
                }

                return true;
            }
            catch (System.Exception ex)
            {
                DebugAQDLogging.Instance.Log($"SetTagText: {ex}");
                return false;
            }
            finally
            {
                if (upgraded)
                    ml.DowngradeOpen();
            }
        }

        /// <summary>
        /// Puts a leader's description text centred under the tag content.
        /// </summary>
        public static void SetDescriptionLocation(this MLeader ml, MText description)
        {
            var ext = ml.GetContentGeomExtents();
            var height = description.ActualHeight > 0 ? description.ActualHeight : description.TextHeight;
            description.Location = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2.0, ext.MinPoint.Y - description.TextHeight / 2.0 - height / 2.0, 0);
        }

        #endregion

        #region Inserting blocks

        /// <summary>
        /// Brings the drawing file in as a block definition of that name and returns its id; the
        /// source drawing's units are returned with it.
        /// </summary>
        public static ObjectId InsertBlockIntoDatabase(this Database db, Transaction tr, string dwgPath, string blockName, out UnitsValue sourceUnits, bool preserveSourceDatabase)
        {
            using (var source = new Database(false, true))
            {
                source.ReadDwgFile(dwgPath, FileShare.Read, true, "");
                sourceUnits = source.Insunits;
                return db.Insert(blockName, source, preserveSourceDatabase);
            }
        }

        /// <summary>
        /// Inserts a reference to the block definition into the current space on the layer,
        /// scaled from the source units to the drawing's, with the dynamic properties set. The
        /// user picks the insertion point and then the rotation; ObjectId.Null when the point is
        /// cancelled.
        /// </summary>
        public static ObjectId InsertAndRotateBlockIntoDrawing(this Document doc, Transaction tr, ObjectId blockDefinition, ObjectId layer, Dictionary<string, object> dynamicProperties, UnitsValue sourceUnits, string toolTipText)
        {
            var db = doc.Database;
            var ed = doc.Editor;

            var ptRes = ed.GetPoint(new PromptPointOptions($"\nSpecify insertion point for {toolTipText}: "));
            if (ptRes.Status != PromptStatus.OK)
                return ObjectId.Null;

            var br = new BlockReference(ptRes.Value, blockDefinition) { LayerId = layer };
            if (sourceUnits != UnitsValue.Undefined && db.Insunits != UnitsValue.Undefined)
                br.ScaleFactors = new Scale3d(UnitOfMeasurementConversionLib.Convert(sourceUnits, db.Insunits));

            var space = db.GetCurrentSpace(tr);
            space.UpgradeOpen();
            var id = space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);

            if (br.IsDynamicBlock && dynamicProperties != null)
            {
                foreach (DynamicBlockReferenceProperty prop in br.DynamicBlockReferencePropertyCollection)
                {
                    if (!prop.ReadOnly && dynamicProperties.TryGetValue(prop.PropertyName, out var value))
                    {
                        try { prop.Value = value; } catch { }
                    }
                }
            }

            var rotOpts = new PromptPointOptions("\nSpecify rotation angle <0>: ") { UseBasePoint = true, BasePoint = ptRes.Value, AllowNone = true };
            var rotRes = ed.GetPoint(rotOpts);
            if (rotRes.Status == PromptStatus.OK)
                br.Rotation = new Vector3d(1, 0, 0).GetAngleTo(ptRes.Value.GetVectorTo(rotRes.Value), new Vector3d(0, 0, 1));

            return id;
        }

        #endregion

        #region Nested blocks and dynamic properties

        private const string NESTED_BLOCK_DEFINITION_ID_KEY = "AQSL-NESTEDBLOCKDEFID";

        /// <summary>
        /// The block references directly inside this reference's block, in block coordinates.
        /// </summary>
        public static IEnumerable<BlockReference> GetNestedBlocks(this BlockReference br, Transaction tr)
        {
            return br.GetChildEntities(tr)?.OfType<BlockReference>() ?? Enumerable.Empty<BlockReference>();
        }

        /// <summary>
        /// The id a block definition carries in its extension dictionary, or Guid.Empty.
        /// </summary>
        public static Guid GetNestedBlockDefinitionId(this BlockTableRecord btr, Transaction tr)
        {
            var raw = btr.GetDBObjectBRANONOData(NESTED_BLOCK_DEFINITION_ID_KEY, tr);
            return raw != null && raw.Length == 16 ? new Guid(raw) : Guid.Empty;
        }

        public static void SetNestedBlockDefinitionId(this BlockTableRecord btr, Guid id, Transaction tr)
        {
            btr.SetDBObjectBRANONOData(NESTED_BLOCK_DEFINITION_ID_KEY, id.ToByteArray(), tr);
        }

        /// <summary>
        /// For a dynamic block with a visibility parameter: each visibility state with the UIDs of
        /// the nested blocks visible in it. Each state is applied in turn and the reference is put
        /// back in its own state afterwards. Empty when the block has no visibility states.
        /// </summary>
        public static Dictionary<string, List<Guid>> GetVisibleNestedBlocksForVisibilityState(this BlockReference br, Transaction tr)
        {
            var result = new Dictionary<string, List<Guid>>();
            if (!br.IsDynamicBlock)
                return result;

            var visProp = br.DynamicBlockReferencePropertyCollection.OfType<DynamicBlockReferenceProperty>().FirstOrDefault(p => p.PropertyTypeCode == 5);
            var states = visProp?.GetAllowedValues();
            if (states == null || states.Length <= 1)
                return result;

            var upgraded = !br.IsWriteEnabled;
            if (upgraded)
                br.UpgradeOpen();

            var original = visProp.Value;
            try
            {
                foreach (var state in states)
                {
                    visProp.Value = state;
                    result[$"{state}"] = br.GetNestedBlocks(tr).Where(p => p.Visible).Select(p => p.GetUID(tr)).Where(p => p != Guid.Empty).ToList();
                }
            }
            finally
            {
                visProp.Value = original;
                if (upgraded)
                    br.DowngradeOpen();
            }

            return result;
        }

        /// <summary>
        /// The user's dynamic properties by name, with their values as text. The "Origin"
        /// properties AutoCAD adds to every parameter are left out.
        /// </summary>
        public static Dictionary<string, string> GetNonAutodeskDynamicProps(this BlockReference br, Transaction tr)
        {
            var result = new Dictionary<string, string>();
            if (br != null && br.IsDynamicBlock)
            {
                foreach (DynamicBlockReferenceProperty prop in br.DynamicBlockReferencePropertyCollection)
                {
                    if (!string.Equals(prop.PropertyName, "Origin", StringComparison.OrdinalIgnoreCase))
                    {
                        result[prop.PropertyName] = $"{prop.Value}";
                    }
                }
            }
            return result;
        }

        public static Dictionary<string, string> GetNonAutodeskDynamicProps(this ObjectId id, Transaction tr)
        {
            return (id.IsNull ? null : tr.GetObject(id, OpenMode.ForRead) as BlockReference).GetNonAutodeskDynamicProps(tr);
        }

        #endregion
    }
}
