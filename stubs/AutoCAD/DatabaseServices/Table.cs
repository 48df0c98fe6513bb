// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices Table, its rows,
// columns, cells and merges, and TableStyle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Flags]
    public enum RowType
    {
        UnknownRow = 0,
        DataRow = 1,
        TitleRow = 2,
        HeaderRow = 4,
    }

    public enum CellAlignment
    {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        MiddleLeft = 4,
        MiddleCenter = 5,
        MiddleRight = 6,
        BottomLeft = 7,
        BottomCenter = 8,
        BottomRight = 9,
    }

    /// <summary>
    /// Only Unknown and Value exist in this stub, while AutoCAD also has field and block content
    /// types. So a cell with any content always reports Value here.
    /// </summary>
    [Flags]
    public enum CellContentTypes
    {
        Unknown = 0,
        Value = 1,
    }

    public enum ParseOption
    {
        ParseOptionNone = 0,
    }

    /// <summary>
    /// A table: rows down from its position (the top left corner), columns to the right, each cell holding text
    /// and its format overrides; what a cell does not override comes from the table style for its row's kind.
    /// </summary>
    public class Table : BlockReference
    {
        private List<RowData> _rows = new List<RowData>();
        private List<ColumnData> _columns = new List<ColumnData>();
        private List<(int Top, int Left, int Bottom, int Right)> _merges = new List<(int, int, int, int)>();
        private double _marginScale = 1.0;

        public Table() : base(Point3d.Origin, ObjectId.Null)
        {
        }

        public ObjectId TableStyle { get; set; }

        public RowsCollection Rows => new RowsCollection(this);
        public ColumnsCollection Columns => new ColumnsCollection(this);
        public CellRange Cells => new CellRange(this, 0, 0, _rows.Count - 1, _columns.Count - 1);

        /// <summary>The sum of the column widths; setting it scales every column alike.</summary>
        public double Width
        {
            get => _columns.Sum(c => c.Width);
            set
            {
                double width = Width;
                if (width > 0)
                {
                    _columns.ForEach(c => c.Width *= value / width);
                }
            }
        }

        /// <summary>The sum of the row heights; setting it scales every row alike.</summary>
        public double Height
        {
            get => _rows.Sum(r => r.Height);
            set
            {
                double height = Height;
                if (height > 0)
                {
                    _rows.ForEach(r => r.Height *= value / height);
                }
            }
        }

        public void InsertRows(int row, double height, int rows)
        {
            if (row < 0 || row > _rows.Count || rows < 0)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
            for (int i = 0; i < rows; i++)
            {
                var data = new RowData { Height = height, Style = "_DATA" };
                data.Cells.AddRange(_columns.Select(_ => new CellData()));
                _rows.Insert(row + i, data);
            }
            ShiftMerges(row, rows, true);
        }

        /// <summary>Inserts rows with the height, style and cell formats of the row inheritFrom (as it was before the insert).</summary>
        public void InsertRowsAndInherit(int index, int inheritFrom, int numRows)
        {
            if (inheritFrom < 0 || inheritFrom >= _rows.Count)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
            RowData source = _rows[inheritFrom];
            InsertRows(index, source.Height, numRows);
            for (int i = 0; i < numRows; i++)
            {
                RowData row = _rows[index + i];
                row.Style = source.Style;
                for (int c = 0; c < row.Cells.Count; c++)
                {
                    row.Cells[c] = source.Cells[c].FormatCopy();
                }
            }
        }

        public void DeleteRows(int row, int rows)
        {
            if (row < 0 || rows < 0 || row + rows > _rows.Count)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
            _rows.RemoveRange(row, rows);
            ShiftMerges(row, rows, false);
        }

        public void InsertColumns(int col, double width, int cols)
        {
            if (col < 0 || col > _columns.Count || cols < 0)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
            for (int i = 0; i < cols; i++)
            {
                _columns.Insert(col + i, new ColumnData { Width = width, Name = "" });
                foreach (RowData row in _rows)
                {
                    row.Cells.Insert(col + i, new CellData());
                }
            }
            ShiftMergeColumns(col, cols, true);
        }

        public void DeleteColumns(int col, int cols)
        {
            if (col < 0 || cols < 0 || col + cols > _columns.Count)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
            _columns.RemoveRange(col, cols);
            foreach (RowData row in _rows)
            {
                row.Cells.RemoveRange(col, cols);
            }
            ShiftMergeColumns(col, cols, false);
        }

        /// <summary>Merges the range into one cell shown by its top left cell; a range overlapping a merge is refused.</summary>
        public void MergeCells(CellRange range)
        {
            CheckRange(range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn);
            if (_merges.Any(m => Overlap(m, range)))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "The cells are merged already.");
            }
            if (range.TopRow != range.BottomRow || range.LeftColumn != range.RightColumn)
            {
                _merges.Add((range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn));
            }
        }

        /// <summary>Lays the table out again: each row grows to hold its cells' text (lines, text height and margins).</summary>
        public void RecomputeTableBlock(bool forceUpdate)
        {
            // In this stub the method only raises row heights, from each unmerged or single-row
            // cell's text height, line count and vertical margins. Rows never shrink and column
            // widths stay as they are. AutoCAD's RecomputeTableBlock instead rebuilds the table's
            // block graphics.
            for (int r = 0; r < _rows.Count; r++)
            {
                double needed = 0;
                for (int c = 0; c < _columns.Count; c++)
                {
                    if (MergeAt(r, c) is var merge && merge != null && (merge.Value.Top != r || merge.Value.Bottom != r))
                    {
                        continue;
                    }
                    var cell = new Cell(this, r, c);
                    string text = cell.TextString;
                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }
                    double height = cell.TextHeight ?? 0;
                    int lines = MText.StripFormatting(text).Split('\n').Length;
                    needed = Math.Max(needed, height + (lines - 1) * height * TextMetrics.LineSpacing + 2 * VerticalMargin);
                }
                if (_rows[r].Height < needed)
                {
                    _rows[r].Height = needed;
                }
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            double scale = transform.UniformScale;
            if (Math.Abs(scale - 1) > 1e-12)
            {
                // Scaling a table scales its rows, columns, text and margins.
                for (int r = 0; r < _rows.Count; r++)
                {
                    _rows[r].Height *= scale;
                    for (int c = 0; c < _columns.Count; c++)
                    {
                        var cell = new Cell(this, r, c);
                        double? height = cell.TextHeight;
                        if (height != null)
                        {
                            _rows[r].Cells[c].TextHeight = height * scale;
                        }
                    }
                }
                _columns.ForEach(c => c.Width *= scale);
                _marginScale *= scale;
            }
            Position = Position.TransformBy(transform);
            Rotation = Outline.Normalize(Rotation + Curve.TurnAngle(transform));
        }

        internal override bool TryGetExtents(out Extents3d extents)
        {
            double width = Width, height = Height;
            var corners = new[] { new Point3d(0, 0, 0), new Point3d(width, 0, 0), new Point3d(width, -height, 0), new Point3d(0, -height, 0) };
            Matrix3d place = Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
            extents = Extents3d.FromPoint(corners[0].TransformBy(place));
            foreach (var corner in corners.Skip(1))
            {
                extents.AddPoint(corner.TransformBy(place));
            }
            return _rows.Count > 0 && _columns.Count > 0;
        }

        internal override IEnumerable<Outline.Piece> Pieces() =>
            TryGetExtents(out Extents3d box) ? Outline.Box(box) : Enumerable.Empty<Outline.Piece>();

        internal override Entity GeometryCopy()
        {
            var copy = (Table)base.GeometryCopy();
            copy._rows = _rows.Select(r => r.Copy()).ToList();
            copy._columns = _columns.Select(c => new ColumnData { Width = c.Width, Name = c.Name }).ToList();
            copy._merges = _merges.ToList();
            return copy;
        }

        // ---- used by the row, column and cell views ----

        internal int RowCount => _rows.Count;
        internal int ColumnCount => _columns.Count;
        internal RowData RowAt(int row) => row >= 0 && row < _rows.Count ? _rows[row] : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        internal ColumnData ColumnAt(int column) => column >= 0 && column < _columns.Count ? _columns[column] : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        internal CellData CellAt(int row, int column) => RowAt(row).Cells[column >= 0 && column < _columns.Count ? column : throw new Runtime.Exception(ErrorStatus.InvalidIndex)];

        internal (int Top, int Left, int Bottom, int Right)? MergeAt(int row, int column)
        {
            foreach (var m in _merges)
            {
                if (row >= m.Top && row <= m.Bottom && column >= m.Left && column <= m.Right)
                {
                    return m;
                }
            }
            return null;
        }

        internal TableStyle Style => TableStyle.Target as TableStyle;

        internal double VerticalMargin => (Style?.VerticalCellMargin ?? 0.06) * _marginScale;

        internal static RowType RowTypeOf(string style)
        {
            switch (style)
            {
                case "_TITLE":
                    return RowType.TitleRow;
                case "_HEADER":
                    return RowType.HeaderRow;
                case "_DATA":
                    return RowType.DataRow;
                default:
                    return RowType.UnknownRow;
            }
        }

        private void CheckRange(int top, int left, int bottom, int right)
        {
            if (top < 0 || left < 0 || bottom < top || right < left || bottom >= _rows.Count || right >= _columns.Count)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            }
        }

        private static bool Overlap((int Top, int Left, int Bottom, int Right) m, CellRange r) =>
            m.Top <= r.BottomRow && r.TopRow <= m.Bottom && m.Left <= r.RightColumn && r.LeftColumn <= m.Right;

        // Merges below an inserted row move down; deleted rows take merges they cover, and shrink those they cut.
        private void ShiftMerges(int at, int count, bool insert)
        {
            for (int i = _merges.Count - 1; i >= 0; i--)
            {
                var m = _merges[i];
                if (insert)
                {
                    if (m.Top >= at)
                    {
                        m.Top += count;
                        m.Bottom += count;
                    }
                    else if (m.Bottom >= at)
                    {
                        m.Bottom += count;
                    }
                }
                else
                {
                    int end = at + count;
                    int top = m.Top >= end ? m.Top - count : Math.Min(m.Top, at);
                    int bottom = m.Bottom >= end ? m.Bottom - count : Math.Min(m.Bottom, at - 1);
                    if (bottom < top || (top == bottom && m.Left == m.Right))
                    {
                        _merges.RemoveAt(i);
                        continue;
                    }
                    m.Top = top;
                    m.Bottom = bottom;
                }
                _merges[i] = m;
            }
        }

        private void ShiftMergeColumns(int at, int count, bool insert)
        {
            for (int i = _merges.Count - 1; i >= 0; i--)
            {
                var m = _merges[i];
                if (insert)
                {
                    if (m.Left >= at)
                    {
                        m.Left += count;
                        m.Right += count;
                    }
                    else if (m.Right >= at)
                    {
                        m.Right += count;
                    }
                }
                else
                {
                    int end = at + count;
                    int left = m.Left >= end ? m.Left - count : Math.Min(m.Left, at);
                    int right = m.Right >= end ? m.Right - count : Math.Min(m.Right, at - 1);
                    if (right < left || (left == right && m.Top == m.Bottom))
                    {
                        _merges.RemoveAt(i);
                        continue;
                    }
                    m.Left = left;
                    m.Right = right;
                }
                _merges[i] = m;
            }
        }

        internal sealed class RowData
        {
            internal double Height;
            internal string Style = "_DATA";
            internal List<CellData> Cells = new List<CellData>();

            internal RowData Copy() => new RowData { Height = Height, Style = Style, Cells = Cells.Select(c => c.Copy()).ToList() };
        }

        internal sealed class ColumnData
        {
            internal double Width;
            internal string Name = "";
        }

        /// <summary>A cell's own values; null means "as the style says".</summary>
        internal sealed class CellData
        {
            internal List<CellContent> Contents = new List<CellContent>();
            internal double? TextHeight;
            internal ObjectId? TextStyleId;
            internal CellAlignment? Alignment;
            internal Color BackgroundColor;
            internal Color ContentColor;
            internal string DataFormat;
            internal string Style;
            internal bool? ContentEditable;

            internal CellData Copy()
            {
                var copy = FormatCopy();
                copy.Contents = Contents.Select(c => c.Copy()).ToList();
                return copy;
            }

            internal CellData FormatCopy() => new CellData
            {
                TextHeight = TextHeight, TextStyleId = TextStyleId, Alignment = Alignment, BackgroundColor = BackgroundColor,
                ContentColor = ContentColor, DataFormat = DataFormat, Style = Style, ContentEditable = ContentEditable,
            };
        }
    }

    /// <summary>One content of a cell: its value, shown as text, and the angle the text is turned by.</summary>
    public sealed class CellContent
    {
        internal CellContent()
        {
        }

        public object Value { get; set; }
        public double Rotation { get; set; }
        public string TextString
        {
            get => Value is string s ? s : Value == null ? "" : Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
            set => Value = value;
        }

        internal CellContent Copy() => new CellContent { Value = Value, Rotation = Rotation };
    }

    /// <summary>
    /// This stub offers only counting, indexing and enumeration, while AutoCAD's collection can
    /// also add and remove contents. Here a content comes into being only when a cell's text or
    /// value is set.
    /// </summary>
    public sealed class CellContentsCollection : IEnumerable
    {
        private readonly List<CellContent> _contents;

        internal CellContentsCollection(List<CellContent> contents)
        {
            _contents = contents;
        }

        public int Count => _contents.Count;
        public CellContent this[int index] => _contents[index];
        public IEnumerator GetEnumerator() => _contents.GetEnumerator();
    }

    public struct CellReference : IEquatable<CellReference>
    {
        public CellReference(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; }
        public int Column { get; }

        public bool Equals(CellReference other) => Row == other.Row && Column == other.Column;
        public override bool Equals(object obj) => obj is CellReference c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(Row, Column);
        public override string ToString() => "(" + Row + "," + Column + ")";
    }

    /// <summary>A block of cells of a table, top row to bottom row and left column to right column; enumerates its cells.</summary>
    public class CellRange : IEnumerable<CellReference>
    {
        internal CellRange(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            ParentTable = table;
            TopRow = topRow;
            LeftColumn = leftColumn;
            BottomRow = bottomRow;
            RightColumn = rightColumn;
        }

        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
            new CellRange(table, topRow, leftColumn, bottomRow, rightColumn);

        public Table ParentTable { get; }
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }

        /// <summary>True for a range that names no table.</summary>
        public bool IsNull => ParentTable == null;

        public Cell this[int row, int column] => new Cell(ParentTable, row, column);

        public IEnumerator<CellReference> GetEnumerator()
        {
            for (int r = TopRow; r <= BottomRow; r++)
            {
                for (int c = LeftColumn; c <= RightColumn; c++)
                {
                    yield return new CellReference(r, c);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A row of a table (a range over all its columns): height and cell style.</summary>
    public sealed class Row : CellRange
    {
        internal Row(Table table, int row) : base(table, row, 0, row, table.ColumnCount - 1)
        {
        }

        public double Height
        {
            get => ParentTable.RowAt(TopRow).Height;
            set => ParentTable.RowAt(TopRow).Height = value;
        }

        /// <summary>The cell style of the row: _TITLE, _HEADER or _DATA.</summary>
        public string Style
        {
            get => ParentTable.RowAt(TopRow).Style;
            set => ParentTable.RowAt(TopRow).Style = value;
        }

        public Cell TopLeft => new Cell(ParentTable, TopRow, 0);
    }

    public sealed class Column : CellRange
    {
        internal Column(Table table, int column) : base(table, 0, column, table.RowCount - 1, column)
        {
        }

        public double Width
        {
            get => ParentTable.ColumnAt(LeftColumn).Width;
            set => ParentTable.ColumnAt(LeftColumn).Width = value;
        }

        public string Name
        {
            get => ParentTable.ColumnAt(LeftColumn).Name;
            set => ParentTable.ColumnAt(LeftColumn).Name = value;
        }
    }

    public sealed class RowsCollection : IEnumerable<Row>
    {
        private readonly Table _table;

        internal RowsCollection(Table table)
        {
            _table = table;
        }

        public int Count => _table.RowCount;

        public Row this[int index] => index >= 0 && index < _table.RowCount ? new Row(_table, index) : throw new Runtime.Exception(ErrorStatus.InvalidIndex);

        public IEnumerator<Row> GetEnumerator()
        {
            for (int i = 0; i < _table.RowCount; i++)
            {
                yield return new Row(_table, i);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ColumnsCollection : IEnumerable<Column>
    {
        private readonly Table _table;

        internal ColumnsCollection(Table table)
        {
            _table = table;
        }

        public int Count => _table.ColumnCount;

        public Column this[int index] => index >= 0 && index < _table.ColumnCount ? new Column(_table, index) : throw new Runtime.Exception(ErrorStatus.InvalidIndex);

        public IEnumerator<Column> GetEnumerator()
        {
            for (int i = 0; i < _table.ColumnCount; i++)
            {
                yield return new Column(_table, i);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One cell of a table. What the cell does not set itself comes from the table style for its row's kind.</summary>
    public sealed class Cell : CellRange
    {
        internal Cell(Table table, int row, int column) : base(table, row, column, row, column)
        {
            if (table != null)
            {
                table.CellAt(row, column);
            }
        }

        public int Row => TopRow;
        public int Column => LeftColumn;

        private Table.CellData Data => ParentTable.CellAt(Row, Column);
        private RowType Kind => Table.RowTypeOf(Style);
        private TableStyle TableStyle => ParentTable.Style;

        /// <summary>The cell style: the cell's own, else its row's.</summary>
        public string Style
        {
            get => Data.Style ?? ParentTable.RowAt(Row).Style;
            set => Data.Style = value;
        }

        public string TextString
        {
            get => Data.Contents.Count == 0 ? "" : Data.Contents[0].TextString;
            set => FirstContent().TextString = value;
        }

        public object Value
        {
            get => Data.Contents.Count == 0 ? null : Data.Contents[0].Value;
            set => FirstContent().Value = value;
        }

        /// <summary>
        /// The parse option is ignored in this stub and the value is stored as given. In AutoCAD
        /// the option controls how the value is parsed.
        /// </summary>
        public void SetValue(object value, ParseOption option) => Value = value;

        public CellContentsCollection Contents => new CellContentsCollection(Data.Contents);

        public CellContentTypes ContentTypes => Data.Contents.Count == 0 ? CellContentTypes.Unknown : CellContentTypes.Value;

        public double? TextHeight
        {
            get => Data.TextHeight ?? TableStyle?.TextHeight(Kind);
            set => Data.TextHeight = value;
        }

        public ObjectId? TextStyleId
        {
            get => Data.TextStyleId ?? TableStyle?.TextStyle(Kind);
            set => Data.TextStyleId = value;
        }

        public CellAlignment? Alignment
        {
            get => Data.Alignment ?? TableStyle?.Alignment(Kind);
            set => Data.Alignment = value;
        }

        public Color BackgroundColor
        {
            get => Data.BackgroundColor ?? TableStyle?.BackgroundColor(Kind) ?? Color.FromColorIndex(ColorMethod.None, 257);
            set => Data.BackgroundColor = value;
        }

        public Color ContentColor
        {
            get => Data.ContentColor ?? TableStyle?.Color(Kind) ?? Color.FromColorIndex(ColorMethod.ByBlock, 0);
            set => Data.ContentColor = value;
        }

        public string DataFormat
        {
            get => Data.DataFormat ?? "";
            set => Data.DataFormat = value;
        }

        /// <summary>Whether the content may be edited; header and title cells of a table made from a style are editable like the rest.</summary>
        public bool? IsContentEditable
        {
            get => Data.ContentEditable ?? true;
            set => Data.ContentEditable = value;
        }

        public bool? IsMerged => ParentTable.MergeAt(Row, Column) != null;

        /// <summary>The merge the cell belongs to, or null when it is not merged.</summary>
        public CellRange GetMergeRange()
        {
            var merge = ParentTable.MergeAt(Row, Column);
            return merge == null ? null : new CellRange(ParentTable, merge.Value.Top, merge.Value.Left, merge.Value.Bottom, merge.Value.Right);
        }

        private CellContent FirstContent()
        {
            if (Data.Contents.Count == 0)
            {
                Data.Contents.Add(new CellContent());
            }
            return Data.Contents[0];
        }
    }

    /// <summary>A table style: per kind of row (title, header, data) text height, text style, colours and alignment, and cell margins.</summary>
    public class TableStyle : DBObject
    {
        private readonly Dictionary<RowType, RowFormat> _formats = new Dictionary<RowType, RowFormat>
        {
            [RowType.TitleRow] = new RowFormat { TextHeight = 0.25 },
            [RowType.HeaderRow] = new RowFormat { TextHeight = 0.18 },
            [RowType.DataRow] = new RowFormat { TextHeight = 0.18, Alignment = CellAlignment.TopCenter },
        };

        public TableStyle()
        {
        }

        public double HorizontalCellMargin { get; set; } = 0.06;
        public double VerticalCellMargin { get; set; } = 0.06;
        public bool IsTitleSuppressed { get; set; }
        public bool IsHeaderSuppressed { get; set; }

        public double TextHeight(RowType rowType) => Format(rowType).TextHeight;
        public ObjectId TextStyle(RowType rowType) => Format(rowType).TextStyle;
        public Color Color(RowType rowType) => Format(rowType).Color;
        public Color BackgroundColor(RowType rowType) => Format(rowType).BackgroundColor;
        public CellAlignment Alignment(RowType rowType) => Format(rowType).Alignment;

        /// <summary>The setters take the kinds of row as RowType flags combined into an int.</summary>
        public void SetTextHeight(double height, int rowTypes) => Each(rowTypes, f => f.TextHeight = height);
        public void SetTextStyle(ObjectId id, int rowTypes) => Each(rowTypes, f => f.TextStyle = id);
        public void SetColor(Color color, int rowTypes) => Each(rowTypes, f => f.Color = color);
        public void SetBackgroundColor(Color color, int rowTypes) => Each(rowTypes, f => f.BackgroundColor = color);
        public void SetAlignment(CellAlignment alignment, int rowTypes) => Each(rowTypes, f => f.Alignment = alignment);

        public void SetBackgroundColorNone(bool value, int rowTypes) =>
            Each(rowTypes, f => f.BackgroundColor = value
                ? Colors.Color.FromColorIndex(ColorMethod.None, 257)
                : (f.BackgroundColor.IsNone ? Colors.Color.FromColorIndex(ColorMethod.ByAci, 7) : f.BackgroundColor));

        internal override void OnResident()
        {
            foreach (RowFormat format in _formats.Values.Where(f => f.TextStyle.IsNull))
            {
                format.TextStyle = Database.Textstyle;
            }
        }

        private RowFormat Format(RowType rowType) =>
            _formats.TryGetValue(rowType, out var format) ? format : _formats[RowType.DataRow];

        private void Each(int rowTypes, Action<RowFormat> set)
        {
            foreach (var pair in _formats)
            {
                if ((rowTypes & (int)pair.Key) != 0)
                {
                    set(pair.Value);
                }
            }
        }

        private sealed class RowFormat
        {
            internal double TextHeight;
            internal ObjectId TextStyle;
            internal Color Color = Colors.Color.FromColorIndex(ColorMethod.ByBlock, 0);
            internal Color BackgroundColor = Colors.Color.FromColorIndex(ColorMethod.None, 257);
            internal CellAlignment Alignment = CellAlignment.MiddleCenter;
        }
    }
}
