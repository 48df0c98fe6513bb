// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices BlockReference,
// AttributeCollection and the dynamic block properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>An insert of a block: position, scale and rotation, its attributes and dynamic property values.</summary>
    public class BlockReference : Entity
    {
        private List<ObjectId> _attributes = new List<ObjectId>();
        private Dictionary<string, object> _dynamicValues = new Dictionary<string, object>();

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1.0);
        public double Rotation { get; set; }

        /// <summary>The name of the block inserted (of its dynamic definition, for a dynamic block).</summary>
        public string Name => DynamicBlockTableRecord.Target is BlockTableRecord block ? block.Name : "";

        /// <summary>Block coordinates to world: scale about the block origin, turn, then move to the position.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                Point3d origin = BlockTableRecord.Target is BlockTableRecord block ? block.Origin : Point3d.Origin;
                var scale = new Matrix3d(new double[]
                {
                    ScaleFactors.X, 0, 0, 0,
                    0, ScaleFactors.Y, 0, 0,
                    0, 0, ScaleFactors.Z, 0,
                    0, 0, 0, 1
                });
                return Matrix3d.Displacement(Position - Point3d.Origin)
                       * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                       * scale
                       * Matrix3d.Displacement(Point3d.Origin - origin);
            }
            set
            {
                // Split the matrix back into position, turn about Z and scale per axis.
                Vector3d x = Vector3d.XAxis.TransformBy(value);
                Vector3d y = Vector3d.YAxis.TransformBy(value);
                Vector3d z = Vector3d.ZAxis.TransformBy(value);
                double sx = x.Length;
                double sy = y.Length * (Curve.Mirrors(value) ? -1 : 1);
                Rotation = Outline.Normalize(Math.Atan2(x.Y, x.X));
                ScaleFactors = new Scale3d(sx, sy, z.Length);
                Point3d origin = BlockTableRecord.Target is BlockTableRecord block ? block.Origin : Point3d.Origin;
                Position = origin.TransformBy(value);
            }
        }

        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        public bool IsDynamicBlock => DynamicBlockTableRecord.Target is BlockTableRecord block && block.IsDynamicBlock;

        /// <summary>The dynamic block this is an insert of; for other blocks, the block itself.</summary>
        public ObjectId DynamicBlockTableRecord =>
            BlockTableRecord.Target is BlockTableRecord block && block.DynamicSource.IsValid ? block.DynamicSource : BlockTableRecord;

        /// <summary>The dynamic block's properties with this reference's values (the block's defaults until set).</summary>
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection =>
            new DynamicBlockReferencePropertyCollection(((DynamicBlockTableRecord.Target as BlockTableRecord)?.DynamicProperties
                    ?? new List<DynamicPropertyDefinition>())
                .Select(d => new DynamicBlockReferenceProperty(this, d)).ToList());

        internal object GetDynamicValue(DynamicPropertyDefinition definition) =>
            _dynamicValues.TryGetValue(definition.Name, out object value) ? value : definition.DefaultValue;

        internal void SetDynamicValue(DynamicPropertyDefinition definition, object value) => _dynamicValues[definition.Name] = value;

        public override void TransformBy(Matrix3d transform)
        {
            BlockTransform = transform * BlockTransform;
            foreach (ObjectId id in _attributes)
            {
                (id.Target as AttributeReference)?.TransformBy(transform);
            }
        }

        internal override bool TryGetExtents(out Extents3d extents)
        {
            Extents3d? result = null;
            if (BlockTableRecord.Target is BlockTableRecord block)
            {
                Matrix3d transform = BlockTransform;
                foreach (Entity entity in block.Entities)
                {
                    if (!entity.Visible || (entity is AttributeDefinition definition && !definition.Constant))
                    {
                        continue;
                    }
                    Entity copy = entity.GeometryCopy();
                    copy.TransformBy(transform);
                    if (copy.TryGetExtents(out Extents3d box))
                    {
                        result = result == null ? box : Extents3d.Union(result.Value, box);
                    }
                }
            }
            foreach (ObjectId id in _attributes)
            {
                if (id.Target is AttributeReference attribute && !attribute.IsErased && attribute.TryGetExtents(out Extents3d box))
                {
                    result = result == null ? box : Extents3d.Union(result.Value, box);
                }
            }
            extents = result ?? default;
            return result != null;
        }

        internal override IEnumerable<Outline.Piece> Pieces()
        {
            if (!(BlockTableRecord.Target is BlockTableRecord block))
            {
                return Enumerable.Empty<Outline.Piece>();
            }
            Matrix3d transform = BlockTransform;
            return block.Entities.Where(e => e.Visible && !(e is AttributeDefinition)).SelectMany(e =>
            {
                Entity copy = e.GeometryCopy();
                copy.TransformBy(transform);
                return copy.Pieces();
            }).ToList();
        }

        internal override Entity GeometryCopy()
        {
            var copy = (BlockReference)base.GeometryCopy();
            copy._attributes = new List<ObjectId>();
            copy._dynamicValues = new Dictionary<string, object>(_dynamicValues);
            return copy;
        }

        internal List<ObjectId> AttributeIds => _attributes;

        /// <summary>
        /// A changed visibility state shows the entities the state lists and hides the others. As in AutoCAD, the
        /// reference then gets its own anonymous copy of the dynamic block, so other references keep theirs.
        /// </summary>
        internal void DynamicPropertyChanged(DynamicBlockReferenceProperty property)
        {
            var states = property.Definition.VisibleEntities;
            if (states == null || Database == null || !(DynamicBlockTableRecord.Target is BlockTableRecord dynamicBlock))
            {
                return;
            }
            if (!(BlockTableRecord.Target is BlockTableRecord copy) || copy == dynamicBlock)
            {
                copy = Database.CopyAsAnonymousBlock(dynamicBlock);
                BlockTableRecord = copy.ObjectId;
            }
            states.TryGetValue(property.Value?.ToString() ?? "", out List<long> shown);
            foreach (var pair in copy.CopiedEntities)
            {
                if (pair.Value.Target is Entity entity)
                {
                    entity.Visible = shown != null && shown.Contains(pair.Key);
                }
            }
        }

        internal override void RemoveOwned(ObjectId id)
        {
            base.RemoveOwned(id);
            _attributes.Remove(id);
        }
    }

    /// <summary>The attribute references of a block reference, which owns them.</summary>
    public class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;

        internal AttributeCollection(BlockReference owner)
        {
            _owner = owner;
        }

        private List<ObjectId> Live => _owner.AttributeIds.Where(id => id.IsValid && !id.IsErased).ToList();

        /// <summary>Makes the attribute resident, owned by the block reference.</summary>
        public ObjectId AppendAttribute(AttributeReference attributeToAppend)
        {
            if (_owner.Database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase, "Add the block reference to the drawing first.");
            }
            attributeToAppend.ApplyDatabaseDefaults(_owner.Database);
            ObjectId id = _owner.Database.AddObject(attributeToAppend, _owner.ObjectId);
            _owner.AttributeIds.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => Live.GetEnumerator();
    }

    /// <summary>
    /// A dynamic block's property as the block defines it: name, default and the values it allows. AutoCAD's block
    /// editor makes these; in the stand-in they come only from a drawing file (the fields are filled when read).
    /// </summary>
#pragma warning disable CS0649
    internal sealed class DynamicPropertyDefinition
    {
        internal string Name = "";
        internal object DefaultValue;
        internal object[] AllowedValues = Array.Empty<object>();
        internal bool ReadOnly;

        /// <summary>For a visibility property: per state, the handles of the block's entities shown in it.</summary>
        internal Dictionary<string, List<long>> VisibleEntities;
    }
#pragma warning restore CS0649

    public class DynamicBlockReferencePropertyCollection : IEnumerable
    {
        private readonly List<DynamicBlockReferenceProperty> _properties;

        internal DynamicBlockReferencePropertyCollection(List<DynamicBlockReferenceProperty> properties)
        {
            _properties = properties;
        }

        public IEnumerator GetEnumerator() => _properties.GetEnumerator();
    }

    /// <summary>One dynamic property of a block reference, with the reference's current value.</summary>
    public class DynamicBlockReferenceProperty
    {
        private readonly BlockReference _owner;
        private readonly DynamicPropertyDefinition _definition;

        internal DynamicBlockReferenceProperty(BlockReference owner, DynamicPropertyDefinition definition)
        {
            _owner = owner;
            _definition = definition;
        }

        public string PropertyName => _definition.Name;
        public bool ReadOnly => _definition.ReadOnly;

        /// <summary>The kind of value, numbered as DWG data types: 1 real, 2 32-bit integer, 3 16-bit integer, 5 text, 11 point.</summary>
        public short PropertyTypeCode
        {
            get
            {
                switch (_definition.DefaultValue)
                {
                    case double _:
                        return 1;
                    case int _:
                        return 2;
                    case short _:
                        return 3;
                    case Point3d _:
                        return 11;
                    default:
                        return 5;
                }
            }
        }

        /// <summary>The value; one of the allowed values when the property lists them (else eInvalidInput).</summary>
        public object Value
        {
            get => _owner.GetDynamicValue(_definition);
            set
            {
                if (ReadOnly)
                {
                    throw new Runtime.Exception(ErrorStatus.NotApplicable, PropertyName + " is read-only.");
                }
                object converted = Convert(value);
                if (_definition.AllowedValues.Length > 0 && !_definition.AllowedValues.Any(a => Equals(a, converted)))
                {
                    throw new Runtime.Exception(ErrorStatus.InvalidInput, PropertyName + ": " + value + " is not an allowed value.");
                }
                _owner.SetDynamicValue(_definition, converted);
                _owner.DynamicPropertyChanged(this);
            }
        }

        public object[] GetAllowedValues() => (object[])_definition.AllowedValues.Clone();

        internal DynamicPropertyDefinition Definition => _definition;

        private object Convert(object value)
        {
            object current = _definition.DefaultValue;
            if (value == null || current == null || value.GetType() == current.GetType())
            {
                return value;
            }
            if (current is string)
            {
                return value.ToString();
            }
            return System.Convert.ChangeType(value, current.GetType(), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
