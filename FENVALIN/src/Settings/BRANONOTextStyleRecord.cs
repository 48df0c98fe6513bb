/*
 * Takes a snapshot of a text style record's handle, name and font details, so the style can be
 * stored and found again in a later session. Initialize reads the record inside a caller's
 * transaction. A handle of -1 marks a record that was never resolved.
 */
using FENVALIN.Lib;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace FENVALIN.Settings;

[Serializable]
public class BRANONOTextStyleRecord
{
    public long TextStyleHandle { get; set; } = -1;

    public bool Annotative { get; set; }

    public string TextStyleName { get; set; }

    /// <summary>
    /// object that stores Typeface, Bold, Italic, BigFont, FF_ attributes such as family, roman, sans, script,
    /// CharacterSet, Symbol, etc.
    /// </summary>
    public Autodesk.AutoCAD.GraphicsInterface.FontDescriptor FontInfo { get; set; }

    /// <summary>
    /// Flag bits of the text style record.
    /// </summary>
    public byte FontFlagBits { get; set; }

    /// <summary>
    /// Obliquing angle of the text style.
    /// </summary>
    public double FontObliquingAngle { get; set; }

    public bool IsBold => FontInfo.Bold;
    public bool IsItalic => FontInfo.Italic;
    public string FontName => FontInfo.TypeFace;
    /// <summary>
    /// All three must hold: a real handle, font data, and a typeface name that is not blank.
    /// </summary>
    public bool IsInitialized => TextStyleHandle != -1 && FontInfo != null && !string.IsNullOrWhiteSpace(FontName);

    public BRANONOTextStyleRecord()
    {
    }

    public BRANONOTextStyleRecord(ObjectId styleId, Transaction tr, Document doc)
    {
        Initialize(styleId, tr, doc);
    }

    /// <summary>
    /// Copies all six stored properties into a new record; the font accessors are derived from
    /// FontInfo.
    /// </summary>
    public BRANONOTextStyleRecord Clone() => new()
    {
        Annotative = Annotative,
        TextStyleHandle = TextStyleHandle,
        TextStyleName = TextStyleName,
        FontInfo = FontInfo,
        FontFlagBits = FontFlagBits,
        FontObliquingAngle = FontObliquingAngle
    };

    public void Initialize(ObjectId styleId, Transaction tr, Document doc)
    {
        // A null id, or an object that is not a text style record, leaves the handle at -1, so
        // IsInitialized stays false.
        if (styleId == ObjectId.Null)
        {
            return;
        }
        if (tr.GetObject(styleId, OpenMode.ForRead) is TextStyleTableRecord styleRecord)
        {
            // The handle is stored as a long so it can be serialized. If it cannot be obtained, -1
            // is stored.
            TextStyleHandle = styleId.ToHandle().GetValueOrDefault(-1L);
            Annotative = styleRecord.Annotative == AnnotativeStates.False;
            FontFlagBits = styleRecord.FlagBits;
            FontInfo = styleRecord.Font;
            FontObliquingAngle = styleRecord.ObliquingAngle;
            TextStyleName = styleRecord.Name;
        }
    }
}
