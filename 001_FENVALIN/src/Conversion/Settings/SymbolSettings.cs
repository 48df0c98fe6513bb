using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Lib;

namespace FENVALIN.Conversion.Settings;

public class SymbolSettings
{
    public string? Name { get; set; }

    public bool IsNameEditable { get; set; } = true;

    public string ObjectKey
    {
        // The key combines connection type and name, so a null part leaves an empty segment, e.g.
        // "AQSL--Door-LAYERS".
        get => $"AQSL-{ConnectionType}-{Name}-LAYERS";
    }

    public byte[]? Thumbnail { get; set; }

    public string? ConnectionType { get; set; }

    public ObjectId SymbolId { get; set; } = ObjectId.Null;

    public string? LayerName { get; set; }

    public bool DoNotRotateSymbol { get; set; }

    /// <summary>
    /// Chains to the named constructor with an empty name, which LoadObjectIds skips as whitespace.
    /// </summary>
    public SymbolSettings() : this("")
    {
    } //end default initialization
    public SymbolSettings(string name)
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
                SetSymbol(doc, tr, Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "Drawings", Name + ".dwg"));
            }
        } //end if we have a valid name
    }//end LoadObjectIds

    public ObjectId SetSymbol(Autodesk.AutoCAD.ApplicationServices.Document doc, Transaction tr, string symbolPath)
    {
        ObjectId retVal = ObjectId.Null;
        // A missing file leaves the thumbnail untouched and returns ObjectId.Null.
        if (File.Exists(symbolPath))
        {
            retVal = doc.Database.InsertBlockIntoDatabase(tr, symbolPath, Name, out _, true);
            using var ms = new MemoryStream();
            // The drawing is read again into a separate database only to get its preview bitmap as
            // PNG bytes.
            using var db = new Database();
            db.ReadDwgFile(symbolPath, FileShare.Read, true, "");
            db.ThumbnailBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            Thumbnail = ms.ToArray();
        }
        return retVal;
    }
}
