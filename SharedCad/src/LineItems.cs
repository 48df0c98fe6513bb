using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Cad
{
    /// <summary>
    /// One sub line item of an AQ8 project: a line item number with its quantity and product.
    /// Several rows share a LineItemId when a line item has accessories.
    /// </summary>
    public class LineItemDetails
    {
        public Guid? ProjectId { get; set; }
        public Guid LineItemId { get; set; }
        public Guid SubLineItemId { get; set; }
        public string LineItemNumber { get; set; }
        public int Quantity { get; set; }
        public bool IsSpare { get; set; }
        public bool IsAccessory { get; set; }
        public Guid? ProdPkey { get; set; }
        public string Category { get; set; }
    }

    /// <summary>
    /// A line item with its status in the project, e.g. "Active".
    /// </summary>
    public class LineItemStatusDetails : LineItemDetails
    {
        public string Status { get; set; }
    }

    /// <summary>
    /// The connections a sub line item needs, counted per kind; the symbols placed by auto tagging
    /// follow these counts.
    /// </summary>
    public class LineItemUtils
    {
        public Guid? SubLineItemId { get; set; }
        public List<ElectricalUtil> Electricals { get; set; } = new List<ElectricalUtil>();
        public int ColdWaterCount { get; set; }
        public int HotWaterCount { get; set; }
        public int DirectWasteCount { get; set; }
        public int IndirectWasteCount { get; set; }
        public int FilteredWaterInCount { get; set; }
        public int FilteredWaterOutCount { get; set; }
        public int ChilledWaterInCount { get; set; }
        public int ChilledWaterOutCount { get; set; }
        public int GasCount { get; set; }
        public int CondensateReturnCount { get; set; }
        public int SteamSupplyCount { get; set; }
        public int CompressedAirCount { get; set; }
        public int ExhaustCount { get; set; }
        public int MakeUpAirCount { get; set; }
    }

    public class ElectricalUtil
    {
        public string ElectricalType { get; set; }
        public int ElectricalCount { get; set; }
    }

    /// <summary>
    /// A line item offered for linking to a block, or sent with a drawing to insert.
    /// </summary>
    public class AddDrawingRequest
    {
        public Guid? ProjectId { get; set; }
        public Guid? LineItemId { get; set; }
        public Guid? SubLineItemId { get; set; }
        public string LineItemNumber { get; set; }
        public bool? IsAccessory { get; set; }
        public Guid? ProdPkey { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Spec { get; set; }
        /// <summary>
        /// The drawing file to insert, and AQ8's code for its type (GetDrawingTypeFromAQConvertedDrawingType).
        /// </summary>
        public string FilePath { get; set; }
        public int ConvertedDrawingType { get; set; }

        /// <summary>
        /// A request names the line item and sub line item it is for.
        /// </summary>
        public bool IsValid => LineItemId.HasValue && SubLineItemId.HasValue;

        public bool IsMatch(string text) => LineItemText.IsMatch(text, LineItemNumber, Manufacturer, Model, Spec);
    }

    /// <summary>
    /// A line item with its product, as the link dialog and the product descriptions show it.
    /// </summary>
    public class LineItemFullDetails
    {
        public Guid? ProjectId { get; set; }
        public Guid? LineItemId { get; set; }
        public Guid? SubLineItemId { get; set; }
        public string LineItemNumber { get; set; }
        public bool? IsAccessory { get; set; }
        public Guid? ProdPkey { get; set; }
        public string Category { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Spec { get; set; }

        public bool IsMatch(string text) => LineItemText.IsMatch(text, LineItemNumber, Category, Manufacturer, Model, Spec);
    }

    internal static class LineItemText
    {
        /// <summary>
        /// Blank text matches everything; otherwise any value containing it, ignoring case.
        /// </summary>
        public static bool IsMatch(string text, params string[] values)
        {
            return string.IsNullOrWhiteSpace(text)
                || values.Any(v => v?.IndexOf(text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    /// <summary>
    /// The 3D drawing file AQ8 holds for a sub line item.
    /// </summary>
    public class SubLineItem3dDrawing
    {
        public Guid SubLineItem { get; set; }
        public string FilePath { get; set; }
    }
}
