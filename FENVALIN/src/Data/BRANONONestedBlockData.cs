/*
 * Describes a block definition, identified by a Guid, that holds nested blocks, each paired with
 * its project and block data. For dynamic blocks it also keeps the name of the visibility-state
 * property and, for each state, the Guids of the project data visible in it. It derives from
 * DrawingDataBase directly, so unlike the record types it carries no drawing handle. Clone copies
 * every field, and GetToolTip summarizes the line item numbers.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace FENVALIN.Data
{
    [Serializable]
    public class BRANONONestedBlockData : DrawingDataBase
    {
        public Guid BlockDefinitionUid { get; set; }
        public bool IsDynamic { get; set; }
        public string VisibilityStateProperty { get; set; } = string.Empty;
        public List<BRANONONestedItemData> NestedProjectData { get; set; } = new List<BRANONONestedItemData>();

        public List<BRANONOVisibilityProjectStateData> VisibilityStates { get; set; } = new List<BRANONOVisibilityProjectStateData>();

        public BRANONONestedBlockData() : base()
        {
        }

        public BRANONONestedBlockData(Guid blockDefinitionUid)
        {
            BlockDefinitionUid = blockDefinitionUid;
        }

        public BRANONONestedBlockData(Guid blockDefinitionUid, List<BRANONONestedItemData> projectData, bool isDynamic) : this(blockDefinitionUid)
        {
            // The list is copied so the caller's list is not shared; a null projectData makes the
            // List constructor throw.
            NestedProjectData = new List<BRANONONestedItemData>(projectData);
            IsDynamic = isDynamic;
        }

        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONONestedBlockData bCopy)
            {
                base.Clone(bCopy);

                BlockDefinitionUid = bCopy.BlockDefinitionUid;
                IsDynamic = bCopy.IsDynamic;
                // Both lists are new but hold the same item objects as copy.
                NestedProjectData = new List<BRANONONestedItemData>(bCopy.NestedProjectData);
                VisibilityStateProperty = bCopy.VisibilityStateProperty;
                VisibilityStates = new List<BRANONOVisibilityProjectStateData>(bCopy.VisibilityStates);

                result = true;
            }

            return result;
        }

        public string GetToolTip()
        {
            // Numbers are made distinct and sorted. For example, B2, A1, B2 and an item without
            // project data give "Items: A1,B2,NULL".
            return $"Items: " +
                   $"{string.Join(",", NestedProjectData.Select(p => p?.ProjectData?.LineItemNumber ?? "NULL").Distinct().OrderBy(p => p))}";
        }
    }

    [Serializable]
    public class BRANONONestedItemData
    {
        public Guid BlockUid { get; set; }
        public BRANONOProjectData ProjectData { get; set; }
        public BRANONOBlockData BlockData { get; set; }
        public BRANONONestedItemData() { }
    }
    [Serializable]
    public class BRANONOVisibilityProjectStateData
    {
        public string VisibilityStateName { get; set; }

        public List<Guid> VisibleProjectDataUids { get; set; }

        public BRANONOVisibilityProjectStateData()
        {
        }
    }
}
