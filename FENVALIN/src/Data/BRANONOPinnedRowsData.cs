using FENVALIN.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.Data
{
    /// <summary>
    /// The rows pinned to one schedule subtable; stored under the subtable's id.
    /// </summary>
    [Serializable]
    public class BRANONOPinnedRowsData : DrawingDataBase
    {
        public List<PinnedDataRow> Rows { get; set; } = new List<PinnedDataRow>();

        public BRANONOPinnedRowsData() : base()
        { }

        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONOPinnedRowsData bCopy)
            {
                base.Clone(bCopy);
                Rows = new List<PinnedDataRow>(bCopy.Rows);

                result = true;
            }

            return result;
        }
    }

    /// <summary>
    /// A schedule row to pin, given as the text of each of its cells under its column header.
    /// Two rows are equal when they hold the same cells in the same order.
    /// </summary>
    [Serializable]
    public class PinnedDataRow
    {
        public List<PinnedRowCellValue> CellsToMatch { get; set; } = new List<PinnedRowCellValue>();

        public PinnedDataRow() { }

        /// <summary>
        /// True when every cell to match is found under its header in the row with the same
        /// text. A header the row does not have makes it no match.
        /// </summary>
        public bool IsMatch(string[] columnHeaders, string[] row)
        {
            return CellsToMatch.Any() && CellsToMatch.All(cell =>
            {
                var index = Array.IndexOf(columnHeaders, cell.AQColumnHeader);
                return index >= 0 && index < row.Length && string.Equals(row[index], cell.TextToMatch);
            });
        }

        public override bool Equals(object obj)
        {
            return obj is PinnedDataRow other && CellsToMatch.SequenceEqual(other.CellsToMatch);
        }

        public override int GetHashCode()
        {
            return CellsToMatch.Aggregate(17, (hash, cell) => hash * 31 + cell.GetHashCode());
        }
    }

    [Serializable]
    public class PinnedRowCellValue
    {
        public string AQColumnHeader { get; set; }
        public string TextToMatch { get; set; }

        public PinnedRowCellValue() { }

        public override bool Equals(object obj)
        {
            return obj is PinnedRowCellValue other
                && string.Equals(AQColumnHeader, other.AQColumnHeader)
                && string.Equals(TextToMatch, other.TextToMatch);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(AQColumnHeader, TextToMatch);
        }
    }
}
