using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;

namespace FENVALIN.Data
{
    /// <summary>
    /// The product behind a block inserted from a drawing, and the plan types it has already been
    /// auto-tagged for, with leaders and with symbols.
    /// </summary>
    [Serializable]
    public class BRANONOBlockData : BRANONORecordBase
    {
        public List<LeaderPlanTypes> AutoTaggedLeaderTypes { get; set; } = new List<LeaderPlanTypes>();
        public List<LeaderPlanTypes> AutoTaggedSymbolTypes { get; set; } = new List<LeaderPlanTypes>();
        public DrawingType DrawingType { get; set; }
        public Guid? ProductId { get; set; }
        public string Model { get; set; }
        public string Manufacturer { get; set; }
        public string Spec { get; set; }
        public double? Width { get; set; }
        public double? Depth { get; set; }

        /// <summary>
        /// Floor and countertop blocks show the item in plan.
        /// </summary>
        public bool IsPlanDrawing => DrawingType.IsIn(DrawingType.CadFloor, DrawingType.CadCountertop);

        /// <summary>
        /// Plan, elevation and side view blocks; 3D and Revit blocks are neither.
        /// </summary>
        public bool IsPlanOrElevation => DrawingType.IsIn(DrawingType.CadFloor, DrawingType.CadCountertop, DrawingType.CadElevation, DrawingType.CadSide);

        public BRANONOBlockData() : base()
        { }

        public BRANONOBlockData(ObjectId oid) : base(oid)
        { }

        public BRANONOBlockData(ObjectId oid, DrawingType drawingType, Guid? productId, string model, string manufacturer, string spec) : this(oid)
        {
            DrawingType = drawingType;
            ProductId = productId;
            Model = model;
            Manufacturer = manufacturer;
            Spec = spec;
        }

        public void AddTaggedLeaderType(LeaderPlanTypes plan)
        {
            if (!AutoTaggedLeaderTypes.Contains(plan))
                AutoTaggedLeaderTypes.Add(plan);
        }

        public void AddTaggedSymbolType(LeaderPlanTypes plan)
        {
            if (!AutoTaggedSymbolTypes.Contains(plan))
                AutoTaggedSymbolTypes.Add(plan);
        }

        /// <summary>
        /// Returns false for other record types. The tagged lists are copied, not shared.
        /// </summary>
        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONOBlockData bCopy)
            {
                base.Clone(bCopy);

                Handle = bCopy.Handle;
                AutoTaggedLeaderTypes = new List<LeaderPlanTypes>(bCopy.AutoTaggedLeaderTypes);
                AutoTaggedSymbolTypes = new List<LeaderPlanTypes>(bCopy.AutoTaggedSymbolTypes);
                DrawingType = bCopy.DrawingType;
                ProductId = bCopy.ProductId;
                Model = bCopy.Model;
                Manufacturer = bCopy.Manufacturer;
                Spec = bCopy.Spec;
                Width = bCopy.Width;
                Depth = bCopy.Depth;

                result = true;
            }

            return result;
        }
    }
}
