/*
 * Looks up and adjusts layers and multileader styles in an AutoCAD document, and stores one flag
 * in per-document data. Every method except the ObjectId extensions first checks the document with
 * __ValidDoc. The layer methods take a caller-owned Transaction and return ObjectId.Null instead
 * of throwing when something is absent. GetAQDetailLayerId is the only method that opens its own
 * transaction, through LockAndDoOpenCloseTransaction. The wall-layer flag is a single byte saved
 * with SetBRANONOData and read back with GetBRANONOData.
 */
namespace FENVALIN.Lib
{
    using System;
    using System.Linq;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;

    public static class CadStylesLayersExtensions
    {
        public static ObjectId GetAQDetailLayerId(this Document doc)
        {
            var id = ObjectId.Null;
            if (doc.__ValidDoc())
            {
                // The value the lambda returns becomes the method's result. An invalid document
                // skips the lambda and yields ObjectId.Null.
                id = doc.LockAndDoOpenCloseTransaction("GetAQDetailLayerId", tr =>
                {
                    var id = ObjectId.Null;

                    // Fetch from xrecord
                    var ids = doc.GetObjectIds("AQSL-Detail-Layers").ToArray();
                    // The stored id is used only when exactly one is recorded. Zero ids or several
                    // ids both fall back to the "AQSL-Detail" layer by name, and the result is
                    // Null if that layer is absent too.
                    if (ids.Length == 1)
                    {
                        id = ids[0];
                    }
                    else
                    {
                        if (doc?.Database is Database db)
                        {
                            if (tr.GetObject(db.LayerTableId, OpenMode.ForRead) is LayerTable lt && lt.Has("AQSL-Detail"))
                            {
                                id = lt["AQSL-Detail"];
                            }
                        }
                    }

                    return id;
                });
            }
            return id;
        }

        /// <summary>
        /// Resolves a layer by name in the given transaction. GetDefault is invoked whenever the
        /// lookup yields Null: for an invalid document, a blank name, or a missing layer. It must
        /// then be non-null, and whatever it returns, including Null, is passed back unchanged.
        /// </summary>
        public static ObjectId GetLayerId(this Document doc, string name, Transaction tr, Func<ObjectId> GetDefault)
        {
            var id = ObjectId.Null;

            if (doc.__ValidDoc() && !string.IsNullOrWhiteSpace(name))
            {
                if (tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead) is LayerTable lt && lt.Has(name))
                {
                    id = lt[name];
                }
            }

            if (id == ObjectId.Null)
            {
                id = GetDefault();
            }

            return id;
        }

        public static bool IsLayerLockedOrFrozen(this ObjectId layerID, Transaction tr)
        {
            // A Null id, an id without a database, or an id that opens as something other than a
            // layer all count as not locked or frozen.
            if (layerID != ObjectId.Null && layerID.Database != null && tr.GetObject(layerID, OpenMode.ForRead) is LayerTableRecord ltr)
            {
                return ltr.IsLocked || ltr.IsFrozen;
            }
            return false;
        }

        public static void SetLayerLockState(this ObjectId layerID, bool lockState, Transaction tr)
        {
            if (layerID != ObjectId.Null && layerID.Database != null)
            {
                var ltr = tr.GetObject(layerID, OpenMode.ForWrite) as LayerTableRecord;
                // The layer is always thawed, even when lockState is false, so after this call it
                // is never frozen.
                ltr.IsFrozen = false;
                ltr.IsLocked = lockState;
            }
        }

        /// <summary>
        /// Returns ObjectId.Null when the document is invalid, the name is blank, or no style has
        /// that name in the multileader style dictionary.
        /// </summary>
        public static ObjectId GetMLeaderStyleId(this Document doc, Transaction tr, string name)
        {
            var id = ObjectId.Null;

            if (doc.__ValidDoc() && !string.IsNullOrWhiteSpace(name))
            {
                if (tr.GetObject(doc.Database.MLeaderStyleDictionaryId, OpenMode.ForRead) is DBDictionary dict && dict.Contains(name))
                {
                    id = dict.GetAt(name);
                }
            }

            return id;
        }

        /// <summary>
        /// Builds a new, unsaved MLeaderStyle that copies the listed properties of style. Any entry
        /// already stored under name is removed first, which needs styleDictionary open for write.
        /// The new style is not added to the dictionary or the transaction here, and the name
        /// argument is used only for that removal. For an invalid document nothing is removed and
        /// null is returned.
        /// </summary>
        public static MLeaderStyle CloneMLeaderStyle(this Document doc, DBDictionary styleDictionary, MLeaderStyle style, Transaction tr, string name)
        {
            MLeaderStyle newStyle = null;

            if (doc.__ValidDoc())
            {
                if (styleDictionary.Contains(name))
                {
                    styleDictionary.Remove(name);
                }

                newStyle = new MLeaderStyle()
                {
                    Annotative = style.Annotative,
                    ArrowSize = style.ArrowSize,
                    ArrowSymbolId = style.ArrowSymbolId,
                    BlockColor = style.BlockColor,
                    BlockConnectionType = style.BlockConnectionType,
                    BlockId = style.BlockId,
                    BlockRotation = style.BlockRotation,
                    BlockScale = style.BlockScale,
                    BreakSize = style.BreakSize,
                    ContentType = style.ContentType,
                    DefaultMText = style.DefaultMText,
                    DoglegLength = style.DoglegLength,
                    DrawLeaderOrderType = style.DrawLeaderOrderType,
                    DrawMLeaderOrderType = style.DrawMLeaderOrderType,
                    EnableBlockRotation = style.EnableBlockRotation,
                    EnableBlockScale = style.EnableBlockScale,
                    EnableDogleg = style.EnableDogleg,
                    EnableFrameText = style.EnableFrameText,
                    EnableLanding = style.EnableLanding,
                    ExtendLeaderToText = style.ExtendLeaderToText,
                    FirstSegmentAngleConstraint = style.FirstSegmentAngleConstraint,
                    LandingGap = style.LandingGap,
                    LeaderLineColor = style.LeaderLineColor,
                    LeaderLineType = style.LeaderLineType,
                    LeaderLineTypeId = style.LeaderLineTypeId,
                    LeaderLineWeight = style.LeaderLineWeight,
                    MaxLeaderSegmentsPoints = style.MaxLeaderSegmentsPoints,
                    Scale = style.Scale,
                    SecondSegmentAngleConstraint = style.SecondSegmentAngleConstraint,
                    TextAlignAlwaysLeft = style.TextAlignAlwaysLeft,
                    TextAlignmentType = style.TextAlignmentType,
                    TextAngleType = style.TextAngleType,
                    TextAttachmentDirection = style.TextAttachmentDirection,
                    TextAttachmentType = style.TextAttachmentType,
                    TextColor = style.TextColor,
                    TextHeight = style.TextHeight,
                    TextStyleId = style.TextStyleId,
                };
            }

            return newStyle;
        }

        public static bool GetWallLayerCreated(this Document doc, Transaction tr)
        {
            if (doc.__ValidDoc())
            {
                var data = doc.GetBRANONOData("AQSL-WallLayerCreated", tr);
                // The flag reads as set only when stored data exists and its first byte is 1.
                // Missing or empty data, or any other first byte, reads as false.
                return data != null && data.Count() > 0 ? data.First() == 1 : false;
            }
            return false;
        }

        public static void SetWallLayerCreated(this Document doc, Transaction tr)
        {
            if (doc.__ValidDoc())
            {
                // Writes the flag as a one-byte array, matching the first-byte test in
                // GetWallLayerCreated.
                doc.SetBRANONOData("AQSL-WallLayerCreated", new byte[] { 1 }, tr);
            }
        }
    }
}
