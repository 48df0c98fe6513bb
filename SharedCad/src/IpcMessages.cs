using System;
using System.Collections.Generic;

namespace Shared.Cad
{
    /// <summary>
    /// A request that AQ8 answers later; the answer carries the same IPCGuid.
    /// </summary>
    public class IPCRequestBase
    {
        public Guid IPCGuid { get; set; }
    }

    public class DrawingAddedConfirmation : IPCRequestBase
    {
        public Guid? ProjectId { get; set; }
        public Guid? LineItemId { get; set; }
        public Guid? SubLineItemId { get; set; }
        public string LineItemNumber { get; set; }
        public bool? IsAccessory { get; set; }
        public Guid? ProdPkey { get; set; }
    }

    /// <summary>
    /// A drawing file of a project; Bloblink is its id in the project's cloud media.
    /// </summary>
    public class ProjectDrawingInfo
    {
        public Guid ProjectID { get; set; }
        public Guid? Bloblink { get; set; }
        public string FileName { get; set; }
        public string LocalFilePath { get; set; }
    }

    public class AttachDrawingRequest : IPCRequestBase
    {
        public ProjectDrawingInfo DrawingInfo { get; set; }
    }

    public class OpenDrawingData
    {
        public Guid ProjectID { get; set; }
        public Guid? CloudDrawingID { get; set; }
        public string FilePath { get; set; }
    }

    public class OpenDrawingRequest : IPCRequestBase
    {
        public OpenDrawingData DrawingData { get; set; }
    }

    public enum DrawingIdType
    {
        Project = 0,
        Cloud = 1
    }

    public class ActivateDrawingRequest : IPCRequestBase
    {
        public DrawingIdType drawingIdType { get; set; }
        public Guid drawingId { get; set; }
    }

    public class ProjectNameRequest : IPCRequestBase
    {
        public Guid PROJECT_ID { get; set; }
    }

    public class ProjectNameInfo
    {
        public Guid ProjectId { get; set; }
        public string ProjectName { get; set; }
    }

    public class ZoomToSelectedItemsRequest : IPCRequestBase
    {
        public Guid ProjectId { get; set; }
        public List<LineItemDetails> SelectedItems { get; set; } = new List<LineItemDetails>();
    }

    /// <summary>
    /// AQ8's answer to a request for the 3D drawings of some sub line items.
    /// </summary>
    public class Get3dReply
    {
        public Guid ProjectId { get; set; }
        public List<SubLineItem3dDrawing> Drawings { get; set; } = new List<SubLineItem3dDrawing>();
    }

    /// <summary>
    /// The licence state AQ8 holds for this session. The plug-in checks the session numbers
    /// against its ids; AQ8 alone can make them agree.
    /// </summary>
    public class AQDSessionInfo
    {
        public Guid AQSessionId { get; set; }
        public int AQDSession { get; set; }
        public Guid IPCGuid { get; set; }
        public int PluginSession { get; set; }
    }

    /// <summary>
    /// A column of a schedule AQ8 sends. Header "*" continues the group of the column before.
    /// </summary>
    public class ScheduleColumns
    {
        public string OriginalHeader { get; set; }
        public string Header { get; set; }
        public string GroupHeader { get; set; }
    }

    /// <summary>
    /// A schedule as AQ8 sends it: the columns and one row of values per line item.
    /// ItemNumberColumn is the index of the column holding the line item number, if any.
    /// </summary>
    public class UtilityScheduleRequestData
    {
        public Guid ProjectId { get; set; }
        public ScheduleType Type { get; set; }
        public string Title { get; set; }
        public bool IsPartial { get; set; }
        public int? ItemNumberColumn { get; set; }
        public List<ScheduleColumns> Columns { get; set; } = new List<ScheduleColumns>();
        public string[][] Values { get; set; } = new string[0][];
    }
}
