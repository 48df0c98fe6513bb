using System;

namespace Shared.Cad
{
    public enum DrawingDetailType
    {
        Block = 0,
        MLeader = 1
    }

    /// <summary>
    /// One tagged item of a drawing as sent to and received from AQ8: which object, which line item.
    /// </summary>
    public class DrawingDetails
    {
        public long ObjectIdHandle { get; set; } = -1;
        public DrawingDetailType Type { get; set; }
        public bool IsElevation { get; set; }
        public string DrawingFileName { get; set; }
        public Guid? ProdPkey { get; set; }
        public bool LinkedItem { get; set; }
        public bool IsAccessory { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid? LineItemId { get; set; }
        public Guid? SubLineItemId { get; set; }
        public string LineItemNumber { get; set; }
    }
}
