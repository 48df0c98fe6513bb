using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;

namespace FENVALIN.Lib
{
    /// <summary>
    /// Values the plug-in keeps per open document, by key, for as long as the document lives.
    /// </summary>
    public static class DocumentData
    {
        static readonly ConditionalWeakTable<Document, Dictionary<string, object>> __userData = new();

        public static Dictionary<string, object> GetUserData(Document doc)
        {
            return __userData.GetValue(doc, _ => new Dictionary<string, object>());
        }
    }
}
