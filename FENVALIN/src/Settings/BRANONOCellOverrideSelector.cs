/*
 * Finds the cells of a table that an override applies to. Selector picks the search mode and Index
 * names a row, column or single cell. Matches collects candidates with GetCells and filters them
 * by TextMatch through IsMatch. TextByCell is the exception and compares the text exactly.
 */
using FENVALIN.Lib;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

using Shared.Cad;

namespace FENVALIN.Settings;

[Serializable]
public class BRANONOCellOverrideSelector
{
    public CellIndex Index { get; set; }

    public string TextMatch { get; set; } = string.Empty;

    public CellOverrideSelectionType Selector { get; set; } = CellOverrideSelectionType.TextByCell;

    public BRANONOCellOverrideSelector()
    {
    }

    /// <summary>
    /// Checks are made in the order column, row, single cell. An index outside the table, or a null
    /// index or table, gives an empty list.
    /// </summary>
    public List<Cell> GetCells(Table t, CellIndex ci)
    {
        List<Cell> cells = [];
        if (ci.IsNull || t == null)
        {
            return cells;
        }

        if (ci.IsColumn && t.Columns.Count > ci.Column)
        {
            for (int i = 0; i < t.Rows.Count; i++)
            {
                cells.Add(t.Cells[i, ci.Column.Value]);
            }
        }
        else if (ci.IsRow && t.Rows.Count > ci.Row)
        {
            for (int i = 0; i < t.Columns.Count; i++)
            {
                cells.Add(t.Cells[ci.Row.Value, i]);
            }
        }
        else if (ci.IsCell)
        {
            cells.Add(t.Cells[ci.Row.Value, ci.Column.Value]);
        }

        return cells;
    }

    /// <summary>
    /// Removing hyphens lets "A-12" and "A12" match; null becomes empty.
    /// </summary>
    public string CleanTextForSearch(string text) => text?.Replace("-", string.Empty) ?? string.Empty;

    public bool IsMatch(string toMatch)
    {
        string text = CleanTextForSearch(TextMatch);
        // Ignores case after removing hyphens. If TextMatch is "Sample data" in any case, every
        // input matches.
        return text != null && (string.Equals(text, CleanTextForSearch(toMatch), StringComparison.OrdinalIgnoreCase) || string.Equals(text, "Sample data", StringComparison.OrdinalIgnoreCase));
    }

    public List<Cell> Matches(Table t)
    {
        List<Cell> cells = [];
        switch (Selector)
        {
            // Scans every row, so each matching cell in the table is returned once.
            case CellOverrideSelectionType.AnyTextMatch:
                for (int i = 0; i < t.Rows.Count; i++)
                {
                    cells.AddRange(GetCells(t, new CellIndex() { Row = i }).Where(p => IsMatch(p.TextString)));
                }
                break;

            case CellOverrideSelectionType.TextByRow:
                if (Index.Row != null)
                {
                    cells.AddRange(GetCells(t, new CellIndex() { Row = Index.Row }).Where(p => IsMatch(p.TextString)));
                }
                break;

            case CellOverrideSelectionType.TextByColumn:
                if (Index.Column != null)
                {
                    cells.AddRange(GetCells(t, new CellIndex() { Column = Index.Column }).Where(p => IsMatch(p.TextString)));
                }
                break;

            case CellOverrideSelectionType.TextByCell:
                if (Index.IsCell)
                {
                    // Unlike the other modes, this compares text case-sensitively and keeps the
                    // hyphens.
                    cells.AddRange(GetCells(t, Index).Where(p => string.Equals(p.TextString, TextMatch)));
                }
                break;

            // This mode adds no cells, so Matches returns an empty list.
            case CellOverrideSelectionType.AnyTextAndAnyIndex:
                break;
        }

        return cells;
    }
}
