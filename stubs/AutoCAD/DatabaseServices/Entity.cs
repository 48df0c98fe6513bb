// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices.Entity.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A drawable object with layer, colour, linetype, lineweight and visibility. Its extents and intersections
    /// come from its geometry (see the subclasses). The stand-in has no screen: nothing is drawn or highlighted.
    /// </summary>
    public abstract class Entity : DBObject
    {
        private ObjectId _layerId;
        private string _layerName;
        private ObjectId _linetypeId;
        private string _linetypeName;
        private Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        protected Entity()
        {
        }

        /// <summary>The layer's name. Set before the entity is in a database, the name is looked up when it is added.</summary>
        public string Layer
        {
            get => _layerId.Target is LayerTableRecord layer ? layer.Name : _layerName ?? "";
            set
            {
                if (Database == null)
                {
                    _layerName = value;
                    return;
                }
                LayerId = LookUp(Database.LayerTableId, value);
            }
        }

        public ObjectId LayerId
        {
            get => _layerId;
            set
            {
                _layerId = value;
                _layerName = null;
            }
        }

        public string Linetype
        {
            get => _linetypeId.Target is LinetypeTableRecord linetype ? linetype.Name : _linetypeName ?? "";
            set
            {
                if (Database == null)
                {
                    _linetypeName = value;
                    return;
                }
                LinetypeId = LookUp(Database.LinetypeTableId, value);
            }
        }

        public ObjectId LinetypeId
        {
            get => _linetypeId;
            set
            {
                _linetypeId = value;
                _linetypeName = null;
            }
        }

        public Color Color
        {
            get => _color;
            set => _color = value ?? throw new ArgumentNullException(nameof(value));
        }

        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        public bool Visible { get; set; } = true;

        /// <summary>The block (model space, or a block definition) that owns the entity.</summary>
        public ObjectId BlockId => OwnerId;

        public string BlockName => OwnerId.Target is BlockTableRecord block ? block.Name : "";

        /// <summary>The box around the entity's geometry; an entity with no geometry has none (eNullExtents).</summary>
        public Extents3d GeometricExtents =>
            TryGetExtents(out Extents3d extents) ? extents : throw new Runtime.Exception(ErrorStatus.NullExtents);

        public Extents3d? Bounds => TryGetExtents(out Extents3d extents) ? extents : null;

        /// <summary>Moves, turns or scales the entity's geometry.</summary>
        public virtual void TransformBy(Matrix3d transform)
        {
            throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " cannot be transformed.");
        }

        /// <summary>Adds to points where this entity's outline meets the other's (both taken in the XY plane).</summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            foreach (Point3d p in Outline.Intersections(Pieces(), entityPointer.Pieces(), intersectType))
            {
                points.Add(p);
            }
        }

        /// <summary>Adds to points where this entity's bounding box outline meets the other entity's outline.</summary>
        public void BoundingBoxIntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            if (!TryGetExtents(out Extents3d box))
            {
                return;
            }
            foreach (Point3d p in Outline.Intersections(Outline.Box(box), entityPointer.Pieces(), intersectType))
            {
                points.Add(p);
            }
        }

        // ---- stand-in plumbing ----

        /// <summary>The entity's box in world coordinates; false when it has no geometry.</summary>
        internal virtual bool TryGetExtents(out Extents3d extents)
        {
            extents = default;
            return false;
        }

        /// <summary>The entity's outline as straight and circular pieces, for intersections.</summary>
        internal virtual IEnumerable<Outline.Piece> Pieces() =>
            TryGetExtents(out Extents3d box) ? Outline.Box(box) : Enumerable.Empty<Outline.Piece>();

        /// <summary>A copy of the entity's geometry, outside any database, that can be transformed freely.</summary>
        internal virtual Entity GeometryCopy() => (Entity)MemberwiseClone();

        /// <summary>A new entity like this one, outside any database, with its own copy of the geometry.</summary>
        internal Entity DetachedCopy()
        {
            Entity copy = GeometryCopy();
            copy.ForgetResidency();
            return copy;
        }

        /// <summary>Resolves names set before the entity was in a database; fills in the current layer and ByLayer linetype.</summary>
        internal void ApplyDatabaseDefaults(Database database)
        {
            if (_layerName != null)
            {
                _layerId = LookUp(database.LayerTableId, _layerName);
                _layerName = null;
            }
            else if (_layerId.IsNull)
            {
                _layerId = database.Clayer;
            }
            if (_linetypeName != null)
            {
                _linetypeId = LookUp(database.LinetypeTableId, _linetypeName);
                _linetypeName = null;
            }
            else if (_linetypeId.IsNull)
            {
                _linetypeId = database.ByLayerLinetype;
            }
        }

        private static ObjectId LookUp(ObjectId tableId, string name)
        {
            if (tableId.Target is SymbolTable table && table.Has(name))
            {
                return table[name];
            }
            throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);
        }
    }
}
