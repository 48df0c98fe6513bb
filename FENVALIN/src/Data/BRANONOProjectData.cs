/*
 * Links a drawing object's handle to its project, line item and sub-line item ids, its line item
 * number and an accessory flag. NeedsRefresh and IsEffectivelyNull read these fields to tell
 * whether the link is incomplete or holds nothing. Both are get-only, so XmlSerializer skips them.
 */
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Xml.Serialization;

namespace FENVALIN.Data
{
    [Serializable]
    public class BRANONOProjectData : BRANONORecordBase
    {
        public Guid? ProjectId { get; set; }
        public Guid? LineItemId { get; set; }
        public Guid? SubLineItemId { get; set; }

        public string LineItemNumber { get; set; }
        public bool? IsAccessory { get; set; }

        public bool IsLinked { get; set; }

        public bool NeedsRefresh
        {
            get
            {
                // True unless every field is set, the record is linked and the number is not the
                // placeholder "TAGNUMBER". A full record with IsLinked false still needs a
                // refresh, and an empty number counts as present here.
                return !(this.ProjectId.HasValue &&  this.IsLinked && this.LineItemId.HasValue && this.SubLineItemId.HasValue && this.IsAccessory.HasValue && this.LineItemNumber != null && this.LineItemNumber != "TAGNUMBER");
            }
        }

        public bool IsEffectivelyNull
        {
            get
            {
                // IsLinked is not checked, and an empty or blank number counts as unset, unlike in
                // NeedsRefresh.
                return (!this.ProjectId.HasValue && !this.LineItemId.HasValue && !this.SubLineItemId.HasValue && string.IsNullOrWhiteSpace(this.LineItemNumber) && !this.IsAccessory.HasValue);
            }
        }

        public BRANONOProjectData() : base()
        { }

        public BRANONOProjectData(ObjectId oid) : base(oid)  
        { }
        /// <summary>
        /// isLinked defaults to true for callers that omit it.
        /// </summary>
        public BRANONOProjectData(ObjectId oid, Guid? projectId, Guid? lineItemId, Guid? subLineItemId,  string lineItemNumber, bool? isAccessory, bool isLinked = true) : this(oid)
        {
            ProjectId = projectId;
            SubLineItemId = subLineItemId;
            LineItemId = lineItemId;
            LineItemNumber = lineItemNumber;
            IsAccessory = isAccessory;
            IsLinked = isLinked;
        }
        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONOProjectData bCopy)
            {
                base.Clone(bCopy);

                Handle = bCopy.Handle;
                IsAccessory = bCopy.IsAccessory;
                IsLinked= bCopy.IsLinked;
                LineItemNumber = bCopy.LineItemNumber;
                ProjectId = bCopy.ProjectId;
                SubLineItemId = bCopy.SubLineItemId;
                LineItemId = bCopy.LineItemId;


                result = true;
            }

            return result;
        }        
    }


}
