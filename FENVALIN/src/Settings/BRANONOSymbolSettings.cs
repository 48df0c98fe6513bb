using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Lib;
using FENVALIN.Serialization;
using System.Xml.Serialization;

namespace FENVALIN.Settings;

public class BRANONOSymbolSettings : DrawingDataBase
{
    public string? Name { get; set; }

    /// <summary>
    /// The name shown for the symbol; the block name until it is given another.
    /// </summary>
    public string? EditableName
    {
        get => __editableName ?? Name;
        set => __editableName = value;
    }
    private string? __editableName;

    public bool IsNameEditable { get; set; } = true;

    public string ObjectKey
    {
        // The key combines connection type and name, so a null part leaves an empty segment, e.g.
        // "AQSL--Door-LAYERS".
        get => $"AQSL-{ConnectionType}-{Name}-LAYERS";
    }

    public byte[]? Thumbnail { get; set; }

    public string? ConnectionType { get; set; }

    /// <summary>
    /// The block definition found or loaded by GetSymbol; not stored, as ids last one session.
    /// </summary>
    [XmlIgnore]
    public ObjectId SymbolId { get; set; } = ObjectId.Null;

    public bool HasSymbol => !SymbolId.IsNull && SymbolId.IsValid && !SymbolId.IsErased;

    public string? LayerName { get; set; }

    public bool DoNotRotateSymbol { get; set; }

    /// <summary>
    /// Chains to the named constructor with an empty name, which LoadObjectIds skips as whitespace.
    /// </summary>
    public BRANONOSymbolSettings() : this("")
    {
    } //end default initialization
    public BRANONOSymbolSettings(string name)
    {
        Name = name;
    }

    public void LoadObjectIds(Autodesk.AutoCAD.ApplicationServices.Document doc, Transaction tr)
    {
        if (!string.IsNullOrWhiteSpace(Name))
        {
            var id = doc.GetBlockId(tr, Name);
            // The stored drawing is only loaded when the document has no block of this name yet.
            if (id == ObjectId.Null)
            {
                // Looks for Name.dwg in a Drawings folder beside the running assembly; a null
                // directory gives a relative path.
                id = SetSymbol(doc, tr, Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "Drawings", Name + ".dwg"));
            }
            SymbolId = id;
        } //end if we have a valid name
    }//end LoadObjectIds

    /// <summary>
    /// The symbol's block definition in the drawing, loaded from the installed Drawings folder
    /// when the drawing has none yet; ObjectId.Null when neither has it.
    /// </summary>
    public ObjectId GetSymbol(Autodesk.AutoCAD.ApplicationServices.Document doc, Transaction tr)
    {
        LoadObjectIds(doc, tr);
        SymbolId = string.IsNullOrWhiteSpace(Name) ? ObjectId.Null : doc.GetBlockId(tr, Name);
        return SymbolId;
    }

    public ObjectId SetSymbol(Autodesk.AutoCAD.ApplicationServices.Document doc, Transaction tr, string symbolPath)
    {
        ObjectId retVal = ObjectId.Null;
        // A missing file leaves the thumbnail untouched and returns ObjectId.Null.
        if (File.Exists(symbolPath))
        {
            retVal = doc.Database.InsertBlockIntoDatabase(tr, symbolPath, Name, out _, true);
            SetThumbnail(symbolPath);
        }
        return retVal;
    }

    /// <summary>
    /// Keeps the drawing's preview bitmap as PNG bytes, read into a separate database.
    /// </summary>
    public void SetThumbnail(string symbolPath)
    {
        using var ms = new MemoryStream();
        using var db = new Database();
        db.ReadDwgFile(symbolPath, FileShare.Read, true, "");
        db.ThumbnailBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        Thumbnail = ms.ToArray();
    }
}
