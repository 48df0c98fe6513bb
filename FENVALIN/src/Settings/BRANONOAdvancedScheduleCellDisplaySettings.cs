/*
 * Holds one table cell's display settings (fill colour, text colour, alignment, text style,
 * height, format and rotation) in serializable form so they can be read from a cell, stored,
 * copied and written back. Initialize reads a live cell inside a caller's transaction, falling
 * back to InitializeTextStyle when the cell has no text style. ApplyToCell writes the stored
 * values back, and IsOverride compares them with the settings a style would give. Colours go
 * through SerializableACColor and the text style through BRANONOTextStyleRecord, which stores a
 * handle rather than an ObjectId.
 */
using FENVALIN.Lib;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Shared.Cad;

namespace FENVALIN.Settings;

[Serializable]
public class BRANONOAdvancedScheduleCellDisplaySettings
{
    public bool IsMetric { get; set; }

    public SerializableACColor FillColor { get; set; }

    /// <summary>
    /// A null FillColor reads as no fill, and the matching setter does nothing in that case.
    /// </summary>
    public Color GetACFillColor()
        => FillColor?.ToACColor() ?? CadUtil.ColorNone;
    public void SetACFillColor(Color color)
        => FillColor?.FromACColor(color);

    public BRANONOTextStyleRecord TextStyle { get; set; }

    /// <summary>
    /// Alignment of the text in the cell.
    /// </summary>
    public CellAlignment TextAlign { get; set; } = CellAlignment.MiddleCenter;

    /// <summary>
    /// Height of the font used in the text.
    /// </summary>
    public double TextHeight { get; set; } = 4.5d;

    /// <summary>
    /// Number and text formatting of the cell text.
    /// </summary>
    public TextFormatEnum TextFormatting { get; set; }

    /// <summary>
    /// Rotation of the text.
    /// </summary>
    public double TextRotation { get; set; }

    /// <summary>
    /// A null TextColor reads as ByLayer, although the constructor's default is ByBlock.
    /// </summary>
    public Color GetACTextColor()
        => TextColor?.ToACColor() ?? CadUtil.ColorByLayer;
    public void SetACTextColor(Color color)
        => TextColor?.FromACColor(color);

    /// <summary>
    /// Color of the text in the cell.
    /// </summary>
    public SerializableACColor TextColor { get; set; }

    /// <summary>
    /// Depends only on the text style having resolved, not on the colours or height.
    /// </summary>
    public bool IsInitialized => TextStyle?.IsInitialized == true;

    /// <summary>
    /// When true, ApplyToCell writes nothing and IsOverride reports no override.
    /// </summary>
    public bool IsEffectivelyNull =>
        FillColor == null ||
        TextStyle == null ||
        TextStyle.FontInfo == null ||
        TextHeight == 0 ||
        TextColor == null;

    public BRANONOAdvancedScheduleCellDisplaySettings() : this(false)
    {
    }

    public BRANONOAdvancedScheduleCellDisplaySettings(bool isMetric)
    {
        IsMetric = isMetric;
        TextStyle = new BRANONOTextStyleRecord();
        // Metric drawings get 100 instead of 4.5, and ApplyToCell writes this height unchanged.
        TextHeight = isMetric ? 100 : 4.5;
        FillColor = new SerializableACColor(CadUtil.ColorNone);
        TextColor = new SerializableACColor(CadUtil.ColorByBlock);
    }

    public BRANONOAdvancedScheduleCellDisplaySettings(ScheduleType type, Cell cell, Transaction tr, Document doc)
    {
        Initialize(type, cell, tr, doc);
    }

    /// <summary>
    /// Colours are rebuilt through the getters, so a null source colour comes back as None (fill)
    /// or ByLayer (text) instead of null.
    /// </summary>
    public BRANONOAdvancedScheduleCellDisplaySettings Clone() => new(IsMetric)
    {
        FillColor = new SerializableACColor(GetACFillColor()),
        TextColor = new SerializableACColor(GetACTextColor()),
        TextAlign = TextAlign,
        TextFormatting = TextFormatting,
        TextHeight = TextHeight,
        TextRotation = TextRotation,
        TextStyle = TextStyle.Clone()
    };

    public void Initialize(ScheduleType type, Cell cell, Transaction tr, Document doc)
    {
        // Colours are only replaced when the cell supplies one, so the constructor defaults
        // survive otherwise.
        if (cell?.BackgroundColor != null)
        {
            FillColor = new SerializableACColor(cell.BackgroundColor);
        }
        if (cell?.ContentColor != null)
        {
            TextColor = new SerializableACColor(cell.ContentColor);
        }
        TextAlign = cell?.Alignment ?? CellAlignment.MiddleCenter;
        ObjectId styleId = ObjectId.Null;
        if ((cell.TextStyleId ?? ObjectId.Null) != ObjectId.Null)
        {
            styleId = cell.TextStyleId.Value;
        }
        // A cell without its own text style gets the default style created by InitializeTextStyle,
        // because true is passed.
        if (styleId == ObjectId.Null)
        {
            styleId = InitializeTextStyle(type, tr, doc, true);
        }
        TextStyle = new BRANONOTextStyleRecord(styleId, tr, doc);

        TextFormatting = cell.DataFormat.ToTextFormatEnum();

        // If the cell reports no height, the previous TextHeight (100 or 4.5 from the constructor)
        // is kept.
        if (cell != null && cell.TextHeight != null)
        {
            TextHeight = cell.TextHeight.Value;
        }
        TextRotation = cell != null ? cell.GetRotation() : 0;
    }

    /// <summary>
    /// Sets TextStyle as a side effect and also returns the chosen id. When useDefaultTextStyle is
    /// false, it takes the first non-null text style from a new table style, checking the title,
    /// header, data and unknown rows in that order. If none is found, or the default is requested,
    /// it uses the default text style.
    /// </summary>
    public ObjectId InitializeTextStyle(ScheduleType type, Transaction tr, Document doc, bool useDefaultTextStyle)
    {
        ObjectId styleId = ObjectId.Null;
        if (!useDefaultTextStyle)
        {
            ObjectId advancedScheduleTableStyle = ScheduleStyleCreation.CreateNewTableStyle(tr, doc.Database, type);
            if (advancedScheduleTableStyle != ObjectId.Null && tr.GetObject(advancedScheduleTableStyle, OpenMode.ForRead) is TableStyle ts)
            {
                styleId = ts.TextStyle(RowType.TitleRow);
                if (styleId == ObjectId.Null)
                {
                    styleId = ts.TextStyle(RowType.HeaderRow);
                    if (styleId == ObjectId.Null)
                    {
                        styleId = ts.TextStyle(RowType.DataRow);
                        if (styleId == ObjectId.Null)
                        {
                            styleId = ts.TextStyle(RowType.UnknownRow);
                        }
                    }
                }
            }
        }
        if (styleId == ObjectId.Null)
        {
            styleId = ScheduleStyleCreation.CreateDefaultTextStyle(tr, doc.Database);
        }
        TextStyle = new BRANONOTextStyleRecord(styleId, tr, doc);
        return styleId;
    }

    public void ApplyToCell(Cell cell, Document doc, Transaction tr, bool allowResize = true)
    {
        if (IsEffectivelyNull)
        {
            return;
        }
        // These checks leave the cell untouched when it is detached or its row or column lies
        // outside the parent table.
        if (cell == null || cell.ParentTable == null || cell.IsNull)
        {
            return;
        }
        if (cell.Row >= cell.ParentTable.Rows.Count)
        {
            return;
        }
        if (cell.Column >= cell.ParentTable.Columns.Count)
        {
            return;
        }
        //fill color
        cell.BackgroundColor = FillColor.ToACColor();
        cell.ContentColor = TextColor.ToACColor();
        cell.Alignment = TextAlign;

        // The stored handle is resolved against the given document. The style is only assigned if
        // it still exists as an unerased text style record, so otherwise the cell keeps its
        // current style.
        ObjectId styleId = TextStyle.TextStyleHandle.ToObjectId(doc);
        if (styleId != ObjectId.Null)
        {
            if (tr.GetObject(styleId, OpenMode.ForRead) is TextStyleTableRecord tstr)
            {
                if (!tstr.IsErased)
                {
                    cell.TextStyleId = styleId;
                }
            }
        }
        cell.DataFormat = TextFormatting.TextFormatString();

        // Callers pass false to keep the cell's current text height and avoid resizing the row.
        if (allowResize)
        {
            cell.TextHeight = TextHeight;
        }

        // TextRotation is kept in degrees and converted here, so 90 is written as about 1.5708
        // radians.
        cell.SetRotation(GeometryUtils.ToRadian(TextRotation));
    }

    /// <summary>
    /// Check for an override setting on the <see cref="Cell"/> by
    /// comparing the settings to those of the style applied at insert.
    /// </summary>
    /// <param name="byStyle">Associated <see cref="Cell"/> style settings</param>
    /// <returns>True if the <see cref="Cell"/> settings differ than the style settings.</returns>
    public bool IsOverride(BRANONOAdvancedScheduleCellDisplaySettings byStyle)
    {
        // TextHeight is not among the compared values, so a height-only difference returns false.
        if (IsEffectivelyNull || byStyle == null)
        {
            return false;
        }

        //compare settings
        if (!FillColor.IsMatch(byStyle.FillColor))
        {
            return true;
        }
        if (!TextColor.IsMatch(byStyle.TextColor))
        {
            return true;
        }
        if (TextAlign != byStyle.TextAlign)
        {
            return true;
        }
        if (TextStyle != null && TextStyle.TextStyleHandle != byStyle.TextStyle.TextStyleHandle)
        {
            return true;
        }
        if (TextFormatting != byStyle.TextFormatting)
        {
            return true;
        }
        if (TextRotation != byStyle.TextRotation)
        {
            return true;
        }

        return false;
    }
}
