/*
 * Static AutoCAD helpers for tag symbols, plan layers, drawing data and tables, most of them
 * working inside a Transaction that the caller passes in and leaves open. Tag shapes are drawn
 * once into block definitions named by shape and size, then attached to one multileader style per
 * plan type; after the style callback runs, UpdateTagType re-points the style's block. Plan and
 * tag layers are found or created by name, moved to newly configured names by ProcessLayerChanges,
 * and switched through maps of layer id to visibility that the layer-state methods build for the
 * caller. Drawing data records keyed by entity handle, with -1 meaning none, link entities to
 * project blocks, leaders, schedules and symbols, and the delete, prune, retag and flip methods
 * keep those records and the entities in step.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using FENVALIN.Data;
using FENVALIN.Settings;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using FENVALIN.Lib;
using Autodesk.AutoCAD.Colors;
using System.ServiceModel;
using FENVALIN.Serialization;
using FENVALIN.UI;
using Shared.Cad;
using System.Linq;
using System.Xml.Serialization;
using System;

using System.Runtime.CompilerServices;
using System.IO;
using System.Windows;
using Autodesk.AutoCAD.Geometry;

namespace FENVALIN.Lib;

public static class CadUtil {
    /// <summary>
    /// ByBlock colour for entities placed inside the tag block definitions, so each tag shows the
    /// colour of the block reference or multileader that displays it.
    /// </summary>
    public static readonly Color ColorByBlock = Color.FromColorIndex(ColorMethod.ByBlock, 0);
    /// <summary>
    /// Index 256 is stored here with ByLayer as the colour method. ColorNone uses index 257 with
    /// the None method.
    /// </summary>
    public static readonly Color ColorByLayer = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    public static readonly Color ColorNone = Color.FromColorIndex(ColorMethod.None, 257);

    /// <summary>
    /// Converts a path relative to the project root into a complete URI
    /// </summary>
    /// <param name="componentPath">A path relative to the project root</param>
    /// <returns>An URI pointing to the given component path relative to the current assembly</returns>
    public static Uri GetRelativeUri(string componentPath) {
        // Relative pack URI into the FENVALIN assembly, used for WPF resources.
        return new Uri("FENVALIN;component/" + componentPath, UriKind.Relative);
    }

    /// <summary>
    /// True only when a layout is active (TileMode off) and CVPORT reads 1, the paper space
    /// viewport itself; a layout with a model-space viewport active gives false. The system
    /// variable is formatted to text and parsed, so a value that does not parse as a short also
    /// gives false.
    /// </summary>
    public static bool IsPaperSpace(this Database db) {
        return !db.TileMode && short.TryParse($"{Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT")}", out var val) && val == 1;
    }

    /// <summary>
    /// Divides the INSUNITS conversion factor by the paper-to-model factor for the same units,
    /// while GetTableScaleForDB multiplies the same two factors, so the two results always differ
    /// by the square of the paper-to-model factor.
    /// </summary>
    public static double GetTableDownScale(this Database db) => UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits) /
                                                                UnitOfMeasurementConversionLib.PaperSpaceToModelSpaceScaleFactor(db.Insunits);
    
    public static double GetTableScaleForDB(this Database db) {
        return UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits) *
               UnitOfMeasurementConversionLib.PaperSpaceToModelSpaceScaleFactor(db.Insunits);
    }
    /// <summary>
    /// Reads only the INSUNITS value of a DWG on disk by loading it into a new Database built
    /// without a default drawing, with the file opened for shared read. A failed read throws out of
    /// the method, so the Inches start value is only a placeholder that every successful read
    /// overwrites.
    /// </summary>
    public static UnitsValue GetUnitsValueForDWG(string filepath) {
        var result = UnitsValue.Inches;

        using (Database db = new Database(false, false)) {
            using (var trans = db.TransactionManager.StartTransaction()) {
                db.ReadDwgFile(filepath, FileShare.Read, true, "");
                result = db.Insunits;
                // Nothing in the side database is changed; the using blocks dispose the
                // transaction and the side database once the units have been read.
                trans.Commit();
            }
        }

        return result;
    }

    public static DwgVersion GetDwgVersion() {
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major >= 22 ? DwgVersion.AC1032 : DwgVersion.AC1027;
    }

    /// <summary>
    /// Gives an empty string when the id is null, has no database, or opens to something that is
    /// not a LayerTableRecord; the short-circuit order keeps GetObject from ever being called on a
    /// null id.
    /// </summary>
    public static string GetLayerName(this ObjectId layerId, Transaction tr) {
        return layerId == ObjectId.Null ||
               layerId.Database == null ||
               tr.GetObject(layerId, OpenMode.ForRead) is not LayerTableRecord layer
            ? string.Empty
            : layer.Name ?? "";
    }

    /// <summary>
    /// Returns the block definition for an oval tag of the given size, creating it on first use;
    /// the name includes the size text, so each size and unit system gets its own definition, and
    /// later calls reuse it unchanged. Every coordinate is scaled by s = convertedsize / 0.5 and by
    /// the INSUNITS factor f. With s = f = 1 the two half-circle arcs have radius 0.125 and are
    /// centred at x = ±0.125, and two lines join their ends at y = ±0.125, giving an oval 0.5 wide
    /// and 0.25 tall.
    /// </summary>
    public static ObjectId GetNewTagOval(this Database db, Transaction tr, TagSizeInches tagSize) {
        var btrId = ReadOrCreateBlockTableRecord(db, $"AQSL-NewTagOval_{tagSize.GetDBText(db.IsMetric())}", tr, btr => {
            var convertedsize = tagSize.GetSize(db.IsMetric());
            var bubbleCenterDistance = (convertedsize / 0.5) * 0.25 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits);
            var bubbleRadius = (convertedsize / 0.5) * 0.125 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits);

            // The arc runs counter-clockwise from 90° to 270°, so it is the left half circle; the
            // second arc, from -90° to 90°, is the right half.
            var arc1 = new Arc {
                Radius = bubbleRadius,
                Center = new Point3d(-bubbleCenterDistance / 2, 0.0, 0.0),
                StartAngle = GeometryUtils.ToRadian(90),
                EndAngle = GeometryUtils.ToRadian(270),
                Color = ColorByBlock,
                LinetypeId = btr.Database.ByBlockLinetype,
                LineWeight = LineWeight.ByBlock,
                Layer = "0"
            };
            // Appending gives the entity an ObjectId inside this definition, and
            // AddNewlyCreatedDBObject hands it to the caller's transaction, which commits or
            // discards it with the rest of the work.
            btr.AppendEntity(arc1);
            tr.AddNewlyCreatedDBObject(arc1, true);

            var arc2 = new Arc {
                Radius = bubbleRadius,
                Center = new Point3d(bubbleCenterDistance / 2, 0.0, 0.0),
                StartAngle = GeometryUtils.ToRadian(-90),
                EndAngle = GeometryUtils.ToRadian(90),
                Color = ColorByBlock,
                LinetypeId = btr.Database.ByBlockLinetype,
                LineWeight = LineWeight.ByBlock,
                Layer = "0"
            };
            btr.AppendEntity(arc2);
            tr.AddNewlyCreatedDBObject(arc2, true);

            var line1 = new Line {
                StartPoint = new Point3d(-bubbleCenterDistance / 2, bubbleRadius, 0.0),
                EndPoint = new Point3d(bubbleCenterDistance / 2, bubbleRadius, 0.0),
                Color = ColorByBlock,
                LinetypeId = btr.Database.ByBlockLinetype,
                LineWeight = LineWeight.ByBlock,
                Layer = "0"
            };

            btr.AppendEntity(line1);
            tr.AddNewlyCreatedDBObject(line1, true);

            var line2 = new Line {
                StartPoint = new Point3d(-bubbleCenterDistance / 2, -bubbleRadius, 0.0),
                EndPoint = new Point3d(bubbleCenterDistance / 2, -bubbleRadius, 0.0),
                Color = ColorByBlock,
                LinetypeId = btr.Database.ByBlockLinetype,
                LineWeight = LineWeight.ByBlock,
                Layer = "0"
            };

            btr.AppendEntity(line2);
            tr.AddNewlyCreatedDBObject(line2, true);

            // With BaseCenter justification the text is placed by AlignmentPoint, so the tag
            // number is centred on x = 0 with its baseline at -0.0469·s·f. That is half of the
            // 0.0938·s·f text height below the origin, which puts the text across the middle of
            // the shape.
            var att1 = new AttributeDefinition {
                Position = new Point3d((convertedsize / 0.5) * -0.4184 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), (convertedsize / 0.5) * -0.0469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Tag = "TAGNUMBER",
                TextString = "TAGNUMBER",
                Prompt = "Enter tag number",
                Justify = AttachmentPoint.BaseCenter,
                AlignmentPoint = new Point3d(0, (convertedsize / 0.5) * -0.0469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Height = (convertedsize / 0.5) * 0.0938 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits),
                Color = ColorByBlock,
                Layer = "0"
            };
            btr.AppendEntity(att1);
            tr.AddNewlyCreatedDBObject(att1, true);
        });
        return btrId;
    }

    /// <summary>
    /// Circle tag built like the oval: one circle of radius 0.25·s·f at the origin, 0.5 across when
    /// s = f = 1, with the same centred TAGNUMBER attribute and its own definition per size.
    /// </summary>
    public static ObjectId GetNewTagCircle(this Database db, Transaction tr, TagSizeInches tagSize) {
        var btrId = ReadOrCreateBlockTableRecord(db, $"AQSL-NewTagCircle_{tagSize.GetDBText(db.IsMetric())}", tr, btr => {
            var convertedsize = tagSize.GetSize(db.IsMetric());
            var bubbleRadius = (convertedsize / 0.5) * 0.25 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits);

            var circle1 = new Circle {
                Center = new Point3d(0.0, 0.0, 0.0),
                Radius = bubbleRadius,
                Color = ColorByBlock,
                LinetypeId = btr.Database.ByBlockLinetype,
                LineWeight = LineWeight.ByBlock,
                Layer = "0"
            };
            btr.AppendEntity(circle1);
            tr.AddNewlyCreatedDBObject(circle1, true);

            var att1 = new AttributeDefinition {
                Position = new Point3d((convertedsize / 0.5) * -0.4184 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), (convertedsize / 0.5) * -0.0469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Tag = "TAGNUMBER",
                TextString = "TAGNUMBER",
                Prompt = "Enter tag number",
                Justify = AttachmentPoint.BaseCenter,
                AlignmentPoint = new Point3d(0, (convertedsize / 0.5) * -0.0469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Height = (convertedsize / 0.5) * 0.0938 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits),
                Color = ColorByBlock,
                Layer = "0"
            };
            btr.AppendEntity(att1);
            tr.AddNewlyCreatedDBObject(att1, true);
        });
        return btrId;
    }

    /// <summary>
    /// Hexagon tag: with w = 0.25·s·f and h = √3/2·w, the six vertices (±w/2, ±h) and (±w, 0) form
    /// a regular hexagon whose side and centre-to-corner distance both equal w. For s = f = 1 it
    /// spans x ±0.25 and y ±0.2165.
    /// </summary>
    public static ObjectId GetNewTagHexagon(this Database db, Transaction tr, TagSizeInches tagSize) {
        var btrId = ReadOrCreateBlockTableRecord(db, $"AQSL-NewTagHexagon_{tagSize.GetDBText(db.IsMetric())}", tr, btr => {
            var convertedsize = tagSize.GetSize(db.IsMetric());
            var width = (convertedsize / 0.5) * 0.25 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits);
            var height = Math.Sqrt(3) / 2 * width;

            var pl = new Polyline();
            pl.AddVertexAt(0, new Point2d(-width / 2, height), 0.0, 0.0, 0.0);
            pl.AddVertexAt(1, new Point2d(width / 2, height), 0.0, 0.0, 0.0);
            pl.AddVertexAt(2, new Point2d(width, 0.0), 0.0, 0.0, 0.0);
            pl.AddVertexAt(3, new Point2d(width / 2, -height), 0.0, 0.0, 0.0);
            pl.AddVertexAt(4, new Point2d(-width / 2, -height), 0.0, 0.0, 0.0);
            pl.AddVertexAt(5, new Point2d(-width, 0.0), 0.0, 0.0, 0.0);
            // Closed adds the sixth edge back to the first vertex, so the first vertex is not
            // repeated at the end.
            pl.Closed = true;
            pl.Layer = "0";
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);

            var att1 = new AttributeDefinition {
                Position = new Point3d((convertedsize / 0.5) * -0.4184 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), (convertedsize / 0.5) * -0.0469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Tag = "TAGNUMBER",
                TextString = "TAGNUMBER",
                Prompt = "Enter tag number",
                Justify = AttachmentPoint.BaseCenter,
                AlignmentPoint = new Point3d(0, (convertedsize / 0.5) * -0.0469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Height = (convertedsize / 0.5) * 0.0938 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits),
                Color = ColorByBlock,
                Layer = "0"
            };
            btr.AppendEntity(att1);
            tr.AddNewlyCreatedDBObject(att1, true);
        });
        return btrId;
    }

    /// <summary>
    /// Square tag: sizeOfBubble is half the side, so for s = f = 1 it is 0.375 / 2 = 0.1875, and
    /// the square is 0.375 on each side, centred at the origin.
    /// </summary>
    public static ObjectId GetNewTagSquare(this Database db, Transaction tr, TagSizeInches tagSize) {
        var btrId = ReadOrCreateBlockTableRecord(db, $"AQSL-NewTagSquare_{tagSize.GetDBText(db.IsMetric())}", tr, btr => {
            var convertedsize = tagSize.GetSize(db.IsMetric());
            var sizeOfBubble = (convertedsize / 0.5) * 0.375 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits) / 2;

            var pl = new Polyline();
            pl.AddVertexAt(0, new Point2d(-sizeOfBubble, sizeOfBubble), 0.0, 0.0, 0.0);
            pl.AddVertexAt(1, new Point2d(sizeOfBubble, sizeOfBubble), 0.0, 0.0, 0.0);
            pl.AddVertexAt(2, new Point2d(sizeOfBubble, -sizeOfBubble), 0.0, 0.0, 0.0);
            pl.AddVertexAt(3, new Point2d(-sizeOfBubble, -sizeOfBubble), 0.0, 0.0, 0.0);
            pl.Closed = true;
            pl.Layer = "0";
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);

            var att1 = new AttributeDefinition {
                Position = new Point3d((convertedsize / 0.5) * -0.4184 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), (convertedsize / 0.5) * -0.0469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Tag = "TAGNUMBER",
                TextString = "TAGNUMBER",
                Prompt = "Enter tag number",
                Justify = AttachmentPoint.BaseCenter,
                AlignmentPoint = new Point3d(0, (convertedsize / 0.5) * -0.0469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Height = (convertedsize / 0.5) * 0.0938 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits),
                Color = ColorByBlock,
                Layer = "0"
            };
            btr.AppendEntity(att1);
            tr.AddNewlyCreatedDBObject(att1, true);
        });
        return btrId;
    }

    /// <summary>
    /// Rectangle tag with one definition per size, built the same way as the other shapes and
    /// sharing their centred attribute.
    /// </summary>
    public static ObjectId GetNewTagRectangle(this Database db, Transaction tr, TagSizeInches tagSize) {
        var btrId = ReadOrCreateBlockTableRecord(db, $"AQSL-NewTagRectangle_{tagSize.GetDBText(db.IsMetric())}", tr, btr => {
            var convertedsize = tagSize.GetSize(db.IsMetric());
            var heightOfBubble = (convertedsize / 0.5) * 0.375 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits);
            // Half the width is heightOfBubble, so the rectangle spans twice its height. For example, a
            // height of 0.375 gives vertices at x ±0.375 and y ±0.1875.
            var widthOfBubble = heightOfBubble;
            var halfHeight = heightOfBubble / 2;

            var pl = new Polyline();
            pl.AddVertexAt(0, new Point2d(-widthOfBubble, halfHeight), 0.0, 0.0, 0.0);
            pl.AddVertexAt(1, new Point2d(widthOfBubble, halfHeight), 0.0, 0.0, 0.0);
            pl.AddVertexAt(2, new Point2d(widthOfBubble, -halfHeight), 0.0, 0.0, 0.0);
            pl.AddVertexAt(3, new Point2d(-widthOfBubble, -halfHeight), 0.0, 0.0, 0.0);
            pl.Closed = true;
            pl.Layer = "0";
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);

            var att1 = new AttributeDefinition {
                Position = new Point3d((convertedsize / 0.5) * -0.4184 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), (convertedsize / 0.5) * -0.0469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Tag = "TAGNUMBER",
                TextString = "TAGNUMBER",
                Prompt = "Enter tag number",
                Justify = AttachmentPoint.BaseCenter,
                AlignmentPoint = new Point3d(0, (convertedsize / 0.5) * -0.0469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Height = (convertedsize / 0.5) * 0.0938 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits),
                Color = ColorByBlock,
                Layer = "0"
            };
            btr.AppendEntity(att1);
            tr.AddNewlyCreatedDBObject(att1, true);
        });
        return btrId;
    }

    /// <summary>
    /// Triangle tag: with w = 0.375·s·f the half base is √3/2·w and the half height is 0.75·w, so
    /// for s = f = 1 the vertices are (-0.3248, -0.28125), (0, 0.28125) and (0.3248, -0.28125). The
    /// outline is centred on the origin by its vertical extent, not by its centroid.
    /// </summary>
    public static ObjectId GetNewTagTriangle(this Database db, Transaction tr, TagSizeInches tagSize) {
        var btrId = ReadOrCreateBlockTableRecord(db, $"AQSL-NewTagTriangle_{tagSize.GetDBText(db.IsMetric())}", tr, btr => {
            var convertedsize = tagSize.GetSize(db.IsMetric());
            var bubbleWidth = (convertedsize / 0.5) * 0.375 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits);
            var bubbleHeight = Math.Sqrt(3) / 2 * bubbleWidth;
            var triangleHeight = bubbleWidth * 0.75;

            var pl = new Polyline();
            pl.AddVertexAt(0, new Point2d(-bubbleHeight, -triangleHeight), 0.0, 0.0, 0.0);
            pl.AddVertexAt(1, new Point2d(0.0, triangleHeight), 0.0, 0.0, 0.0);
            pl.AddVertexAt(2, new Point2d(bubbleHeight, -triangleHeight), 0.0, 0.0, 0.0);
            pl.Closed = true;
            pl.Layer = "0";
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);

            // The baseline sits at -0.1469·s·f, lower than the -0.0469 used by the other shapes,
            // which places the number in the wider lower part of the triangle.
            var att1 = new AttributeDefinition {
                Position = new Point3d((convertedsize / 0.5) * -0.4184 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), (convertedsize / 0.5) * -0.1469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Tag = "TAGNUMBER",
                TextString = "TAGNUMBER",
                Prompt = "Enter tag number",
                Justify = AttachmentPoint.BaseCenter,
                AlignmentPoint = new Point3d(0, (convertedsize / 0.5) * -0.1469 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits), 0),
                Height = (convertedsize / 0.5) * 0.0938 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits),
                Color = ColorByBlock,
                Layer = "0"
            };
            btr.AppendEntity(att1);
            tr.AddNewlyCreatedDBObject(att1, true);
        });
        return btrId;
    }

    /// <summary>
    /// Find-or-create by name. An existing definition is returned as it is and populate is not
    /// called, so changes to the drawing code above reach only drawings that lack the named block.
    /// When the record is created, it is added to the table and registered with the transaction
    /// before populate runs, so the callback appends entities to a record that already lives in the
    /// database. A null populate is accepted and creates an empty definition.
    /// </summary>
    private static ObjectId ReadOrCreateBlockTableRecord(Database db, string name, Transaction tr, Action<BlockTableRecord> populate) {
        var destId = ObjectId.Null;
        var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
        if (bt.Has(name)) {
            destId = bt[name];
        }

        if (destId == ObjectId.Null) {
            // The block table is opened for read and upgraded only when a record has to be added;
            // it is downgraded again after populate has run.
            bt.UpgradeOpen();
            var btr = new BlockTableRecord { Name = name };
            destId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            populate?.Invoke(btr);

            bt.DowngradeOpen();
        }

        return destId;
    }

    /// <summary>
    /// Returns the multileader style for the plan type in planSettings, creating it if needed; a
    /// null planSettings is replaced by a default BRANONOPlanSettings. The style name depends only
    /// on PlanType, so a change of symbol type or size reuses the same style, and UpdateTagType
    /// then re-points its block to the current definition.
    /// </summary>
    public static ObjectId GetAQMLeaderStyle(this Database db, BRANONOPlanSettings planSettings, Transaction tr) {
        if (planSettings == null)
            planSettings = new BRANONOPlanSettings();

        var styleName = $"AQSL-{planSettings.PlanType}MLeaderStyle";

        var styleId = CreateMLeaderStyle(db, tr, styleName, planSettings, (mleaderStyle, added) => {
            var symbolId = ObjectId.Null;
            var tagSize = planSettings.TagSize;
            // Each case fetches or creates the tag block for the chosen shape and size; Oval and
            // any value not listed share the default branch.
            switch (planSettings.SymbolType) {
                case TagSymbolType.Circle:
                    symbolId = GetNewTagCircle(db, tr, tagSize);
                    break;
                case TagSymbolType.Hexagon:
                    symbolId = GetNewTagHexagon(db, tr, tagSize);
                    break;
                case TagSymbolType.Rectangle:
                    symbolId = GetNewTagRectangle(db, tr, tagSize);
                    break;
                case TagSymbolType.Square:
                    symbolId = GetNewTagSquare(db, tr, tagSize);
                    break;
                case TagSymbolType.Triangle:
                    symbolId = GetNewTagTriangle(db, tr, tagSize);
                    break;
                // For a user block, symbolId stays null while the style already points at a valid
                // block, which skips the whole set-up below and leaves the user's block in place;
                // an unset or invalid block falls back to the oval.
                case TagSymbolType.UserAddedBlock:
                    if (mleaderStyle.BlockId == ObjectId.Null || !mleaderStyle.BlockId.IsValid)
                        symbolId = GetNewTagOval(db, tr, tagSize);
                    break;
                case TagSymbolType.Oval:
                default:
                    symbolId = GetNewTagOval(db, tr, tagSize);
                    break;
            }

            // CreateMLeaderStyle passes true for added on every call, so these values are
            // rewritten whenever the style is fetched, not only when it is new; only the null
            // symbolId of the user-block case skips them.
            if (added && !symbolId.IsNull) {
                // these will get updated each time a plan setting is changed for the next time it is opened
                mleaderStyle.ArrowSize = 0.180 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits);
                mleaderStyle.BreakSize = 0.125 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits);

                mleaderStyle.LeaderLineColor = ColorByBlock;
                mleaderStyle.TextColor = ColorByBlock;
                mleaderStyle.MaxLeaderSegmentsPoints = 2;

                // A lollipop tag has no landing, so the gap is zero; otherwise the gap is 0.36
                // times the INSUNITS conversion factor.
                mleaderStyle.LandingGap = planSettings.LollipopTag ? 0.0 : 0.36 * UnitOfMeasurementConversionLib.GetConversionFactor(db.Insunits);
                mleaderStyle.EnableLanding = !planSettings.LollipopTag;

                // BlockContent with BlockId makes every multileader of this style show the tag
                // block, and the ByBlock block colour lets the multileader's colour reach the
                // block's ByBlock entities.
                mleaderStyle.ContentType = ContentType.BlockContent;
                mleaderStyle.BlockId = symbolId;
                mleaderStyle.BlockScale = new Scale3d(36);
                mleaderStyle.BlockColor = ColorByBlock;
            }
        });

        // Runs after the callback, so for every symbol type except a user block the style's block
        // ends up as the definition named for the current shape and size.
        UpdateTagType(db, tr, styleName, planSettings);

        return styleId;
    }

    /// <summary>
    /// Picks the plan layer, or the tag layer when tagLayer is true, for the given plan type;
    /// Structural and every value not listed here, such as Details, fall through to the structure
    /// layers. Each getter creates its layer on first use.
    /// </summary>
    public static ObjectId GetDefaultPlanOrTagLayer(this Database db, Transaction tr, LeaderPlanTypes plan, bool tagLayer) {
        switch (plan) {
            case LeaderPlanTypes.Conditions:
                return !tagLayer ? GetDefaultConditionsLayer(db, tr) : GetDefaultConditionsLeaderLayer(db, tr);
            case LeaderPlanTypes.Electrical:
                return !tagLayer ? GetDefaultElectricalLayer(db, tr) : GetDefaultElectricalLeaderLayer(db, tr);
            case LeaderPlanTypes.PlumbingMechanical:
                return !tagLayer ? GetDefaultPlumbingMechanicalLayer(db, tr) : GetDefaultPlumbingMechanicalLeaderLayer(db, tr);
            case LeaderPlanTypes.Elevation:
                return !tagLayer ? GetDefaultElevationLayer(db, tr) : GetDefaultElevationLeaderLayer(db, tr);
            case LeaderPlanTypes.SideView:
                return !tagLayer ? GetDefaultSideViewLayer(db, tr) : GetDefaultSideViewLeaderLayer(db, tr);
            case LeaderPlanTypes.Structural:
            default:
                return !tagLayer ? GetDefaultStructureLayer(db, tr) : GetDefaultStructureLeaderLayer(db, tr);
        }
    }

    /// <summary>
    /// Creates the layer with this description and colour index only when it is missing; an
    /// existing layer of the same name is returned with its current properties untouched. Each plan
    /// layer and its tag layer use the same colour index.
    /// </summary>
    public static ObjectId GetDefaultStructureLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-PlanView", ltr => {
            ltr.Description = "Structure Layer for FenviVia Blocks";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 7);
        });
    }

    public static ObjectId GetDefaultStructureLeaderLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-PlanViewTag", ltr => {
            ltr.Description = "Layer for Structure MLeaders";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 7);
        });
    }

    public static ObjectId GetDefaultElectricalLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-Electrical", ltr => {
            ltr.Description = "Electrical";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 3);
        });
    }

    public static ObjectId GetDefaultElectricalLeaderLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-ElectricalTag", ltr => {
            ltr.Description = "Layer for Electrical MLeaders";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 3);
        });
    }

    public static ObjectId GetDefaultPlumbingMechanicalLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-PlumbingMechanical", ltr => {
            ltr.Description = "Plumbing and Mechanical";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 4);
        });
    }

    public static ObjectId GetDefaultPlumbingMechanicalLeaderLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-PlumbingMechanicalTag", ltr => {
            ltr.Description = "Layer for Plumbing and Mechanical MLeaders";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 4);
        });
    }

    public static ObjectId GetDefaultConditionsLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-Conditions", ltr => {
            ltr.Description = "Conditions";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 2);
        });
    }

    public static ObjectId GetDefaultConditionsLeaderLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-ConditionsTag", ltr => {
            ltr.Description = "Layer for Conditions MLeaders";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 2);
        });
    }

    public static ObjectId GetDefaultElevationLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-Elevation", ltr => {
            ltr.Description = "Elevation";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 31);
        });
    }

    public static ObjectId GetDefaultElevationLeaderLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-ElevationTag", ltr => {
            ltr.Description = "Elevation Tags";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 31);
        });
    }

    public static ObjectId GetDefaultSideViewLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-SideView", ltr => {
            ltr.Description = "Side View";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 30);
        });
    }

    public static ObjectId GetDefaultSideViewLeaderLayer(this Database db, Transaction tr) {
        return CreateLayerTableRecord(db, tr, "AQSL-SideViewTag", ltr => {
            ltr.Description = "Side View Tags";
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, 30);
        });
    }

    /// <summary>
    /// Overload that sets only a description and a ByColor index on a newly created layer.
    /// </summary>
    public static ObjectId CreateLayerTableRecord(Database db, Transaction tr, string layerName, string description,
        short colorIndex) {
        return CreateLayerTableRecord(db, tr, layerName, ltr => {
            ltr.Description = description;
            ltr.Color = Color.FromColorIndex(ColorMethod.ByColor, colorIndex);
        });
    }

    /// <summary>
    /// Returns the id of an existing layer with this name, or creates it. The name is validated
    /// before the record is built, so an invalid name throws with nothing added, while the table is
    /// still open for write inside the caller's transaction. setLayer runs before Add and must not
    /// be null.
    /// </summary>
    public static ObjectId CreateLayerTableRecord(Database db, Transaction tr, string layerName,
        Action<LayerTableRecord> setLayer) {
        var layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
        if (layerTable.Has(layerName)) {
            return layerTable[layerName];
        }

        layerTable.UpgradeOpen();
        SymbolUtilityServices.ValidateSymbolName(layerName, false);
        var ltr = new LayerTableRecord { Name = layerName };
        setLayer.Invoke(ltr);
        layerTable.Add(ltr);
        tr.AddNewlyCreatedDBObject(ltr, true);

        // The ObjectId was assigned by Add and is read before the table is downgraded.
        var returnValue = ltr.ObjectId;
        layerTable.DowngradeOpen();
        return returnValue;
    }

    /// <summary>
    /// Inserts one block from a DWG, loading the definition only when the drawing has none named
    /// blockName, then places and rotates a reference through InsertAndRotateBlockIntoDrawing using
    /// the source units. Any exception is swallowed and ObjectId.Null is returned, so callers must
    /// test the result.
    /// </summary>
    public static ObjectId InsertBlock(this Document doc, string dwgPath, string blockName, ObjectId blockLayer,
        Dictionary<string, object> dynamicProperties, string toolTipModelText, Transaction tr) {
        var db = doc.Database;

        ObjectId blockRefId = ObjectId.Null;
        try {
            var sourceunits = UnitsValue.Undefined;


            var blockSource = doc.GetBlockId(tr, blockName);
            // Blocks will be purged when the drawing is initialized, so this will always be false outside of that scenario
            if (blockSource.IsNull) {
                blockSource = db.InsertBlockIntoDatabase(tr, dwgPath, blockName, out sourceunits, false);
            }
            else {
                // When the definition already exists, its source units still come from the DWG on
                // disk, read in a separate side database.
                sourceunits = GetUnitsValueForDWG(dwgPath);
            }

            blockRefId = doc.InsertAndRotateBlockIntoDrawing(tr, blockSource, blockLayer, dynamicProperties, sourceunits,
                toolTipModelText);
        }
        catch { }

        return blockRefId;
    }

    /// <summary>
    /// Adds a reference to the 3D drawing in drawingInfo over an existing project block and reuses
    /// that block's BlockTransform, so position, rotation and scale match. Nothing is inserted when
    /// pd is null, its handle does not resolve, or it is not a BlockReference, and any exception is
    /// swallowed.
    /// </summary>
    public static ObjectId Insert3dBlockForExisting(this Document doc, BRANONODrawingData dd, ObjectId threeDLayer,
        BRANONOProjectData pd, SubLineItem3dDrawing drawingInfo, Transaction tr) {
        var db = doc.Database;

        ObjectId blockRefId = ObjectId.Null;
        try {
            var projectDataId = (pd?.Handle ?? -1).ToObjectId(doc);
            if (projectDataId != ObjectId.Null) {
                if (tr.GetObject(projectDataId, OpenMode.ForRead) is BlockReference br) {
                    var units = GetUnitsValueForDWG(drawingInfo.FilePath);
                    var existingMatrix = br.BlockTransform;

                    // The definition is named by the file name, extension included.
                    var blockSource = db.InsertBlockIntoDatabase(tr, drawingInfo.FilePath, Path.GetFileName(drawingInfo.FilePath), out var sourceunits, false);

                    var currentSpace = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    var blockDefinition = tr.GetObject(blockSource, OpenMode.ForRead) as BlockTableRecord;
                    var blockRef = new BlockReference(new Point3d(), blockDefinition.ObjectId);
                    blockRefId = currentSpace.AppendEntity(blockRef);
                    // The transform is set after appending and replaces the default placement at
                    // the origin.
                    blockRef.BlockTransform = existingMatrix;
                    tr.AddNewlyCreatedDBObject(blockRef, true);

                    blockRef.LayerId = threeDLayer;
                    // A fresh GUID is stored on the reference and linked to its handle in
                    // UidToHandleDataDictionary, so the 3D reference can be found again by uid; a
                    // handle that cannot be read is stored as -1.
                    var uid = Guid.NewGuid();
                    blockRef.SetUID(uid, tr);

                    dd.UidToHandleDataDictionary.SetValue(doc, uid, new BRANONOUidLinkData(uid, blockRefId.ToHandle() ?? -1), tr);
                }
            }
        }
        catch { }

        return blockRefId;
    }


    /// <summary>
    /// Shows or hides one block reference by handle; a handle of -1, an unresolved handle, or an
    /// object that is not a BlockReference leaves the drawing unchanged.
    /// </summary>
    public static void ToggleVisibility(this Document doc, long blockHandle, bool newVisibility, Transaction tr) {
        if (blockHandle != -1) {
            var id = blockHandle.ToObjectId(doc);
            if (id != ObjectId.Null) {
                if (tr.GetObject(id, OpenMode.ForWrite) is BlockReference br) {
                    br.Visible = newVisibility;
                }
            }
        }
    }

    #region Tags

    /// <summary>
    /// Runs the delete over every handle the drawing data knows, each converted to an ObjectId.
    /// </summary>
    public static bool DeleteAllAQTagsAndSymbols(Document doc, BRANONODrawingData data, Transaction tr) {
        return DeleteAQTagsAndSymbols(doc, data, data.GetAllHandles().Select(p=>p.ToObjectId(doc)).ToList(), tr);
    }

    /// <summary>
    /// Removes the auto tags, symbols and descriptions tied to the given objects, from the drawing
    /// data and from the drawing. Handles are first gathered for every object, then de-duplicated
    /// and removed from the data, and only then are the entities erased. Errors are swallowed per
    /// object and for the final phase, and true is returned in every case.
    /// </summary>
    public static bool DeleteAQTagsAndSymbols(this Document doc, BRANONODrawingData data, List<ObjectId> objects, Transaction tr) {
        var handlesToRemove = new List<long>();
        for (var i = 0; i < objects.Count; i++) {
            try {
                var handle = objects[i].ToHandle() ?? -1;
                // A project-data block is used directly; any other handle is treated as a leader
                // and resolved to its project block, or to -1 when that fails. So selecting either
                // a block or one of its tags acts on the block.
                var actual_handle = data.ProjectDataDictionary.GetOrDefault(handle, null) == null
                    ? data.GetProjectDataForLeader(handle)?.Handle ?? -1
                    : handle;

                if (actual_handle != -1) {
                    var pdata = data.BlockDataDictionary.GetOrDefault(actual_handle, null);
                    if (pdata != null) {
                        // Clearing both auto-tagged type lists and writing the record back marks
                        // the block as having no automatic tags or symbols left.
                        pdata.AutoTaggedLeaderTypes.Clear();
                        pdata.AutoTaggedSymbolTypes.Clear();
                        data.BlockDataDictionary.SetValue(doc, actual_handle, pdata, tr);
                    }

                    // Blocks whose handle is a custom tag keep their leaders and symbols, but
                    // their descriptions are still removed below.
                    if (!data.IsCustomTagHandle(actual_handle)) {
                        // A null leader list adds nothing.
                        handlesToRemove.AddRange(data.GetAllLeaderDataForBlock(actual_handle)?.Select(p => p.Handle).ToList() ?? Enumerable.Empty<long>());
                        handlesToRemove.AddRange(data.GetAllSymbolDataHandlesForBlock(actual_handle));
                    }

                    handlesToRemove.AddRange(data.GetAllDescriptionHandlesForBlock(actual_handle));
                }
            }
            catch { }
        }

        try {
            handlesToRemove = handlesToRemove.Distinct().ToList();

            foreach (var handle in handlesToRemove) {
                data.HardRemoveKey(handle);
            }

            DeleteObjectsFromHandleList(doc, tr, handlesToRemove);
        }
        catch { }

        return true;
    }

    /// <summary>
    /// Erases each distinct handle that resolves to a valid object not yet erased; a failure on one
    /// handle skips it, and the loop goes on.
    /// </summary>
    public static void DeleteObjectsFromHandleList(Document doc, Transaction tr, IEnumerable<long> handles) {
        var handlesToErase = handles.Distinct().ToList();
        for (var i = 0; i < handlesToErase.Count; i++) {
            try {
                var id = handlesToErase[i].ToObjectId(doc);
                if (id != ObjectId.Null && id.IsValid && !id.IsErased) {
                    
                    var dbo = tr.GetObject(id, OpenMode.ForWrite);
                    dbo.Erase();
                    dbo.DowngradeOpen();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Drops project data whose block reference no longer exists, is erased, or is not owned by
    /// model space; references in layouts or nested in other blocks count as obsolete. Only data is
    /// removed and no entity is erased. Handles are collected during the scan of a copied list and
    /// removed afterwards.
    /// </summary>
    public static void PruneObsoleteData(this Document doc, BRANONODrawingData dd, Transaction tr) {
        List<long> handlesToRemove = new List<long>();

        var allProjectData = dd.ProjectDataDictionary.ToList();

        var modelSpace = doc.Database.GetModelSpace(tr);
        foreach (var projectData in allProjectData) {
            var id = projectData?.Handle.ToObjectId(doc);
            if (id != null && id != ObjectId.Null && id.Value.IsValid && tr.GetObject(id.Value, OpenMode.ForRead) is BlockReference br && !br.IsErased && br.BlockId == modelSpace.ObjectId) {
                continue;
            }
            handlesToRemove.Add(projectData.Handle);
        }

        foreach (var handle in handlesToRemove) {
            dd.HardRemoveKey(handle);
        }
    }

    /// <summary>
    /// Rewrites the tag text of each model-space multileader in the data to the text its plan
    /// settings generate from its project data. The texts are compared first, and a leader is
    /// upgraded for write only when they differ, so unchanged leaders are not modified. An
    /// exception for one leader is logged, and the loop goes on.
    /// </summary>
    public static void SetTagsToProjectData(this Document doc, BRANONODrawingData data, BRANONODrawingSettings settings, Transaction tr) {
        var modelSpace = doc.Database.GetModelSpace(tr);

        List<AQXMLeaderData> leaders = data.GetAllLeaderData(true);

        foreach (var leader in leaders) {
            var actual_handle = leader.Handle;
            if (actual_handle != -1) {
                var projectData = data.GetProjectDataForLeader(actual_handle);
                var leaderSettings = settings.PlanSettings[leader.LeaderPlanType];

                var handleObject = actual_handle.ToObjectId(doc);
                if (handleObject.IsValid) {
                    // Erased objects, and objects at the handle that are not multileaders, are
                    // skipped without a log entry.
                    if (tr.GetObject(handleObject, OpenMode.ForRead) is MLeader aq_mleader &&
                        !aq_mleader.IsErased) {
                        try {
                            // Comparing the owner name with model space skips leaders in layouts
                            // or blocks.
                            if (aq_mleader.BlockName == modelSpace.Name) {
                                var currentTag = aq_mleader.GetTagText(tr) ?? "";
                                var expectedTag = leaderSettings.GenerateTagText(projectData);

                                if (!currentTag.Equals(expectedTag)) {
                                    aq_mleader.UpgradeOpen();
                                    aq_mleader.SetTagText(expectedTag, tr);
                                    aq_mleader.DowngradeOpen();
                                }
                            }
                        }
                        catch (System.Exception e) {
                            DebugAQDLogging.Instance.Log($"Set Tag Exception: {e}");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Flips tags for a selection. A selected project block adds all its leaders, a selected auto
    /// tag adds itself, and a custom tag goes to a separate set; the HashSets keep a leader from
    /// being flipped twice when both it and its block are selected. Auto tags toggle between Back
    /// and Front through an AutoTagger, while custom tags are mirrored geometrically.
    /// </summary>
    public static void FlipTags(Document doc, BRANONODrawingSettings settings, BRANONODrawingData data, List<ObjectId> selectedIds, Transaction tr) {
        var leaderHandles = new HashSet<long>();
        var shiftableMLeaderHandles = new HashSet<long>();

        foreach (var sel in selectedIds) {
            var handle = sel.ToHandle();
            // Ids without a handle, given as null or -1, are skipped.
            if (handle != null && handle != -1) {
                // Block data is checked first, so a handle held both as a block and as a tag
                // counts as a block.
                if (data.BlockDataDictionary.HasKey(handle.Value)) {
                    data.GetAllLeaderDataForBlock(handle.Value).ForEach(p => leaderHandles.Add(p.Handle));
                }
                else if (data.IsAutoTagHandle(handle.Value)) {
                    leaderHandles.Add(handle.Value);
                }
                else if (data.IsCustomTagHandle(handle.Value)) {
                    shiftableMLeaderHandles.Add(handle.Value);
                }
            }
        }

        // One tagger serves all leaders, built with the Structural plan settings and tag layer;
        // the fallback passed to GetLayerId creates the default structural tag layer when the
        // configured one is missing. Each leader's own lollipop setting is passed per call.
        var tagger = new AutoTagger(doc, settings.PlanSettings[LeaderPlanTypes.Structural], data,
            doc.GetLayerId(settings.PlanSettings[LeaderPlanTypes.Structural].LeaderLayerName, tr,
                () =>
                    GetDefaultPlanOrTagLayer(doc.Database, tr, LeaderPlanTypes.Structural, true)), [], tr);

        foreach (var leaderhandle in leaderHandles) {
            var leaderData = data.GetMLeaderData(leaderhandle);
            if (leaderData != null) {
                var newLocation =
                    leaderData.TagDirection == TagLocation.Back ? TagLocation.Front : TagLocation.Back;
                // The new direction is stored in the data before the tagger moves the leader.
                leaderData.TagDirection = newLocation;

                var lollipopTag = settings.PlanSettings[leaderData.LeaderPlanType].LollipopTag;

                data.UpdateMLeaderData(doc, leaderData, tr);
                tagger.FlipTags(leaderhandle, newLocation, lollipopTag, tr);
            }
        }

        // A custom tag's first leader line is mirrored through its first vertex: each segment
        // vector is negated and the line is rebuilt from that vertex. For vertices (0,0), (2,1),
        // (3,1) the vectors (2,1) and (1,0) become (-2,-1) and (-1,0), giving (0,0), (-2,-1),
        // (-3,-1).
        foreach (var shiftable in shiftableMLeaderHandles) {
            try {
                if (tr.GetObject(shiftable.ToObjectId(doc), OpenMode.ForWrite) is MLeader ml) {
                    var first = ml.GetFirstVertex_SAFE(0);

                    var vectors = new List<Vector3d>();
                    var prev = first;
                    for (var i = 1; i < ml.VerticesCount(0); ++i) {
                        var v = ml.GetVertex_SAFE(0, i);
                        vectors.Add(v - prev);
                        prev = v;
                    }

                    prev = first;
                    // Vertex 0 is never written, so the first vertex stays where it was.
                    for (var i = 0; i < vectors.Count; ++i) {
                        prev += vectors[i].Negate();
                        ml.SetVertex(0, i + 1, prev);
                    }
                }
            }
            catch { }
        }
    }

    #endregion

    /// <summary>
    /// Sizes table rows and columns to their measured text. The first skipRowsCount rows are
    /// measured against maxColWidth, and the remaining rows use each column's recorded widest width
    /// when one exists. Rows get the tallest measured height plus margins, and columns not listed
    /// in columnsWithFixedWidth get the widest non-merged width plus margins; a row or column with
    /// nothing measured keeps its size. Only value cells with a text height are measured.
    /// </summary>
    public static void FitTableToContent(Table tab, TableStyle style, double maxColWidth, int skipRowsCount, double scale, IEnumerable<int> columnsWithFixedWidth) {
        var maxWidthForCol = new Dictionary<int, double>();
        var marginsizeh = style.HorizontalCellMargin;
        var marginsizev = style.VerticalCellMargin;

        // A scale of 0 means no scaling; for example, maxColWidth 2 with scale 1.5 becomes 3.
        if (scale != 0) maxColWidth *= scale;

        Dictionary<CellReference, Lib.QuadTree.SizeD> cellRefToSizeDic = new Dictionary<CellReference, Lib.QuadTree.SizeD>();
        List<CellReference> mergedCells = new();

        //pass 1 - calculate col widths based only on first x rows
        for (var j = 0; j < skipRowsCount && j < tab.Rows.Count; j++) {
            foreach (CellReference cellRange in tab.Rows[j]) {
                var cell = tab.Cells[cellRange.Row, cellRange.Column];
                if (cell.ContentTypes == CellContentTypes.Value) {
                    if (cell.TextHeight.HasValue) {
                        Lib.QuadTree.SizeD size = CalcRotatedTextSize(cell.TextString, cell.TextStyleId, cell.GetRotation(), cell.TextHeight.Value, maxColWidth, marginsizeh, marginsizev);
                        cellRefToSizeDic[cellRange] = size;
                        // Widths above maxColWidth are recorded per column, so later rows in that
                        // column wrap at the wider limit.
                        if (!(cell.IsMerged ?? false) && size.Width > maxColWidth) {
                            if (!maxWidthForCol.ContainsKey(cell.Column) || size.Width > maxWidthForCol[cell.Column]) {
                                maxWidthForCol[cell.Column] = size.Width;
                            }
                        }

                        // In this pass a merged cell is remembered only when it was measured; the
                        // second pass records merged cells of any content.
                        if (cell.IsMerged ?? false) {
                            mergedCells.Add(cellRange);
                        }
                    }
                }
            }
        }

        //pass 2 - everything else use forced width
        for (var j = skipRowsCount; j < tab.Rows.Count; j++) {
            foreach (CellReference cellRange in tab.Rows[j]) {
                var cell = tab.Cells[cellRange.Row, cellRange.Column];
                if (cell.ContentTypes == CellContentTypes.Value) {
                    if (cell.TextHeight.HasValue) {
                        // Each cell wraps at its column's recorded widest width when one exists,
                        // otherwise at maxColWidth.
                        Lib.QuadTree.SizeD size = CalcRotatedTextSize(cell.TextString, cell.TextStyleId, cell.GetRotation(), cell.TextHeight.Value, maxWidthForCol.ContainsKey(cell.Column) ? maxWidthForCol[cell.Column] : maxColWidth, marginsizeh, marginsizev);
                        cellRefToSizeDic[cellRange] = size;
                        if (!(cell.IsMerged ?? false) && size.Width > maxColWidth) {
                            if (!maxWidthForCol.ContainsKey(cell.Column) || size.Width > maxWidthForCol[cell.Column]) {
                                maxWidthForCol[cell.Column] = size.Width;
                            }
                        }
                    }
                }

                if (cell.IsMerged ?? false) {
                    mergedCells.Add(cellRange);
                }
            }
        }

        foreach (Row row in tab.Rows) {
            // A row without a measured, non-empty value cell with a text height keeps its
            // current height.
            var heights = cellRefToSizeDic.Where(p => p.Key.Row == row.TopRow && !p.Value.IsEmpty).Select(p => p.Value.Height).ToList();
            if (heights.Count == 0) continue;
            var maximumHeight = heights.Max();
            // The measured height may already include two vertical margins, and two more are added
            // here; for example, 0.3 measured with a 0.06 margin gives a row 0.42 high.
            row.Height = maximumHeight + 2 * marginsizev;
        }

        foreach (Column col in tab.Columns) {
            // Fixed columns keep their width even when their cells were measured.
            if(!columnsWithFixedWidth.Contains(col.LeftColumn)) {
                // Like a row, a column without a measured, non-merged cell keeps its current
                // width.
                var widths = cellRefToSizeDic.Where(p => p.Key.Column == col.LeftColumn && !p.Value.IsEmpty && !mergedCells.Contains(p.Key)).Select(p => p.Value.Width).ToList();
                if (widths.Count == 0) continue;
                var maximumWidth = widths.Max();
                // Four horizontal margins are added on top of the four already added in CalcRotatedTextSize.
                col.Width = maximumWidth + 4 * marginsizeh;
            }
        }
    }

    /// <summary>
    /// Measures text as it would lay out in a cell, using temporary MText objects that are never
    /// added to a database. Unrotated text keeps its wrapped width unless it would run past
    /// maxWidth on one line, in which case the width becomes maxWidth. Rotated text takes the
    /// axis-aligned box of its rotated rectangle, at most six text heights tall. Margins are then
    /// added, and a result as wide as maxWidth is clamped to it, with a height of one text height
    /// per needed line.
    /// </summary>
    private static Lib.QuadTree.SizeD CalcRotatedTextSize(string text, ObjectId? textStyleId, double rotation, double textHeight, double maxWidth, double horizontalMargin, double verticalMargin) {
        var mtext = new MText { TextHeight = textHeight, Contents = text, Width = maxWidth };
        if (textStyleId != null && textStyleId != ObjectId.Null)
            mtext.TextStyleId = textStyleId.Value;

        var actualwidth = mtext.ActualWidth;
        var actualHeight = mtext.ActualHeight;

        if (rotation == 0d) {
            // A width 1000 times the limit lets the text lay out, in effect, unwrapped, which
            // shows whether its natural line is longer than maxWidth.
            var unwrappedMText = new MText { Width = maxWidth * 1000, Contents = text, TextHeight = textHeight };
            if (textStyleId != null && textStyleId != ObjectId.Null)
                unwrappedMText.TextStyleId = textStyleId.Value;
            if (unwrappedMText.ActualWidth > maxWidth) {
                actualwidth = maxWidth;
            }
        } else {
            var polyline = new Polyline(4);
            polyline.AddVertexAt(0, new Point2d(0, 0), 0d, 0d, 0d);
            polyline.AddVertexAt(1, new Point2d(actualwidth, 0), 0d, 0d, 0d);
            polyline.AddVertexAt(2, new Point2d(actualwidth, actualHeight), 0d, 0d, 0d);
            polyline.AddVertexAt(3, new Point2d(0, actualHeight), 0d, 0d, 0d);
            polyline.Closed = true;

            // Rotating the box about its centre and taking the min and max of its corners gives
            // the space it covers; a 2 × 0.5 box turned 90° covers 0.5 × 2.
            var matrix = Matrix3d.Rotation(rotation, new Vector3d(0, 0, 1), new Point3d(actualwidth / 2, actualHeight / 2, 0));
            polyline.TransformBy(matrix);

            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            for (int i = 0; i < polyline.NumberOfVertices; i++) {
                var p = polyline.GetPoint2dAt(i);
                var x = p.X;
                var y = p.Y;
                minx = Math.Min(x, minx);
                miny = Math.Min(y, miny);
                maxx = Math.Max(x, maxx);
                maxy = Math.Max(y, maxy);
            }

            // The height is capped at six text heights, so with text height 0.1 a rotated cell is
            // at most 0.6 tall before margins.
            actualHeight = Math.Min(maxy - miny, 6.0d * textHeight);
            actualwidth = maxx - minx;
        }

        actualHeight += 2 * verticalMargin;
        // Four horizontal margins are added, against two vertical ones.
        actualwidth += 4 * horizontalMargin;

        // When the padded width reaches the limit, the line count is estimated by division: padded
        // width 5 with maxWidth 2 gives ceil(2.5) = 3 lines, so the height is 3 × textHeight, with
        // no margin in that height.
        return actualwidth >= maxWidth
            ? new Lib.QuadTree.SizeD(
                maxWidth,
                Math.Ceiling(actualwidth / maxWidth) * textHeight)
            : new Lib.QuadTree.SizeD(
                actualwidth,
                actualHeight);
    }

    /// <summary>
    /// Points an existing style's block at the definition named for the current symbol type and tag
    /// size. Null settings or a user block leave the style as it is, and a style name not in the
    /// dictionary is ignored. The names match those built by the GetNewTag methods, so the block
    /// they created is found; populate is null here, so a definition missing at this point is
    /// created empty.
    /// </summary>
    private static void UpdateTagType(Database db, Transaction tr, string styleName, BRANONOPlanSettings planSettings) {
        if (planSettings == null || planSettings.SymbolType == TagSymbolType.UserAddedBlock) return;
        var dict = tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForWrite) as DBDictionary;

        if (dict != null && dict.Contains(styleName)) {
            var styleId = dict.GetAt(styleName);
            var tagSize = planSettings.TagSize;

            var mleaderStyle = tr.GetObject(styleId, OpenMode.ForWrite) as MLeaderStyle;
            var tagStyle = planSettings.SymbolType switch {
                TagSymbolType.Circle => "AQSL-NewTagCircle",
                TagSymbolType.Hexagon => "AQSL-NewTagHexagon",
                TagSymbolType.Rectangle => "AQSL-NewTagRectangle",
                TagSymbolType.Square => "AQSL-NewTagSquare",
                TagSymbolType.Triangle => "AQSL-NewTagTriangle",
                _ => "AQSL-NewTagOval"
            };
            var symbolId = ReadOrCreateBlockTableRecord(db, $"{tagStyle}_{tagSize.GetDBText(db.IsMetric())}",
                tr, null);
            mleaderStyle.BlockId = symbolId;
        }
    }

    /// <summary>
    /// Opens the multileader style dictionary for write and either reuses the named style or adds a
    /// new one under that name. Dogleg, landing and block connection are set from the lollipop flag
    /// on every call, then the callback runs with added set to true. Returns ObjectId.Null when the
    /// dictionary cannot be read as a DBDictionary.
    /// </summary>
    private static ObjectId CreateMLeaderStyle(Database db, Transaction tr, string styleName, BRANONOPlanSettings planSettings,
        Action<MLeaderStyle, bool> setMLeaderStyle) {
        var lollipopTag = planSettings.LollipopTag;

        //get style
        var styleId = ObjectId.Null;
        var dict = tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForWrite) as DBDictionary;

        if (dict != null) {
            MLeaderStyle mleaderStyle;
            if (dict.Contains(styleName)) {
                styleId = dict.GetAt(styleName);

                mleaderStyle = tr.GetObject(styleId, OpenMode.ForWrite) as MLeaderStyle;
            }
            else {
                mleaderStyle = new MLeaderStyle();
                dict[styleName] = mleaderStyle;

                tr.AddNewlyCreatedDBObject(mleaderStyle, true);
                styleId = mleaderStyle.ObjectId;
            }

            mleaderStyle.EnableDogleg = !lollipopTag;
            mleaderStyle.EnableLanding = !lollipopTag;
            // Lollipop tags attach the block at its base point, and other tags attach to the
            // block's extents.
            mleaderStyle.BlockConnectionType = lollipopTag
                ? BlockConnectionType.ConnectBase
                : BlockConnectionType.ConnectExtents;

            setMLeaderStyle.Invoke(mleaderStyle, true);

            dict.DowngradeOpen();
        }

        return styleId;
    }

    /// <summary>
    /// Builds the layer visibility for showing or hiding one plan type: displayLayer goes to that
    /// plan's layers and to the layers of its connection symbols, while the overhead layer and the
    /// elevation and structural plan layers are set on in every case. A layer found by neither its
    /// configured nor its default name gets no entry.
    /// </summary>
    public static Dictionary<ObjectId, bool> GetToggledLayerState(Document doc, BRANONODrawingSettings settings, LeaderPlanTypes tagType, bool displayLayer, Transaction tr) {

        var layerState = new Dictionary<ObjectId, bool>();
        var layers = doc.Database.GetLayers(tr).ToList();

        // Looks up the configured name case-insensitively, then the default name; when both miss,
        // nothing is recorded. A later call overwrites an earlier one for the same layer id.
        void byname(string name, string defaultLayer, bool state) {
            var id =
                layers.Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Select(p => p.ObjectId).DefaultIfEmpty(ObjectId.Null).First();
            if (id == ObjectId.Null) {
                id = layers.Where(p =>
                        string.Equals(p.Name, defaultLayer, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault()?.ObjectId ?? ObjectId.Null;
            }
            if (id != ObjectId.Null) {
                layerState[id] = state;
            }
        }

        var config = settings.LayerSettings;

        switch (tagType) {
            // Details covers the detail, door and drawer, clearance and hidden layers from the
            // layer settings.
            case LeaderPlanTypes.Details:
                byname(config.DETAIL_LAYER_NAME, "AQSL-Detail", displayLayer);
                byname(config.DOORS_DRAWERS_LAYER_NAME, "AQSL-Doors-Drawers", displayLayer);
                byname(config.CLEARANCE_LAYER_NAME, "AQSL-Clearance", displayLayer);
                byname(config.CLEARANCE_E_LAYER_NAME, "AQSL-Clearance-E", displayLayer);
                byname(config.HIDDEN_E_LAYER_NAME, "AQSL-Hidden-E", displayLayer);
                byname(config.HIDDEN_LAYER_NAME, "AQSL-Hidden", displayLayer);
                break;
            // For Elevation, Structural and SideView only the tag layer is toggled; the plan
            // layers of the first two are forced on at the end.
            case LeaderPlanTypes.Elevation:
                byname(settings.PlanSettings[LeaderPlanTypes.Elevation].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.Elevation].DefaultTagLayer, displayLayer);
                break;
            case LeaderPlanTypes.Structural:
                byname(settings.PlanSettings[LeaderPlanTypes.Structural].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.Structural].DefaultTagLayer, displayLayer);
                break;
            // Conditions, Electrical and PlumbingMechanical toggle both their plan layer and their
            // tag layer.
            case LeaderPlanTypes.Conditions:
                byname(settings.PlanSettings[LeaderPlanTypes.Conditions].LayerName, settings.PlanSettings[LeaderPlanTypes.Conditions].DefaultLayer(), displayLayer);
                byname(settings.PlanSettings[LeaderPlanTypes.Conditions].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.Conditions].DefaultTagLayer, displayLayer);
                break;
            case LeaderPlanTypes.Electrical:
                byname(settings.PlanSettings[LeaderPlanTypes.Electrical].LayerName, settings.PlanSettings[LeaderPlanTypes.Electrical].DefaultLayer(), displayLayer);
                byname(settings.PlanSettings[LeaderPlanTypes.Electrical].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.Electrical].DefaultTagLayer, displayLayer);
                break;
            case LeaderPlanTypes.PlumbingMechanical:
                byname(settings.PlanSettings[LeaderPlanTypes.PlumbingMechanical].LayerName, settings.PlanSettings[LeaderPlanTypes.PlumbingMechanical].DefaultLayer(), displayLayer);
                byname(settings.PlanSettings[LeaderPlanTypes.PlumbingMechanical].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.PlumbingMechanical].DefaultTagLayer, displayLayer);
                break;
            case LeaderPlanTypes.SideView:
                byname(settings.PlanSettings[LeaderPlanTypes.SideView].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.SideView].DefaultTagLayer, displayLayer);
                break;
        }

        var defaultLayer = settings.PlanSettings[tagType]?.DefaultLayer();
        // Symbols of connections for this plan type fall back to the plan's default layer when
        // their own layer is missing; a null plan entry gives a null default, so only the symbol's
        // own name is tried.
        foreach (var s in settings.ConnectionSettings.ReadOnlyDictionary.Values.Where(p=>p.PlanType == tagType).SelectMany(p=>p.Symbols)) {
            byname(s.LayerName, defaultLayer, displayLayer);
        }

        // these are always on
        byname(config.OVERHEAD_LAYER_NAME, "AQSL-Overhead", true);
        // These calls run last, so they override a false set earlier for the same layer.
        byname(settings.PlanSettings[LeaderPlanTypes.Elevation].LayerName, settings.PlanSettings[LeaderPlanTypes.Elevation].DefaultLayer(), true);
        byname(settings.PlanSettings[LeaderPlanTypes.Structural].LayerName, settings.PlanSettings[LeaderPlanTypes.Structural].DefaultLayer(), true);
        
        return layerState;
    }
    /// <summary>
    /// Builds a full visibility map for switching to one plan type: the layers of that type get
    /// true, the layers of the other types get false, and the detail group is on for Structural and
    /// Elevation. The overhead layer and the elevation and structural plan layers stay on. When
    /// layer ids repeat, the later entry wins.
    /// </summary>
    public static Dictionary<ObjectId, bool> GetLayerState(Document doc, BRANONODrawingSettings settings, LeaderPlanTypes tagType, Transaction tr) {

        var layerState = new Dictionary<ObjectId, bool>();
        var layers = doc.Database.GetLayers(tr);

        void byname(string name, string defaultName, bool state) {
            var id =
                layers.Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Select(p => p.ObjectId).DefaultIfEmpty(ObjectId.Null).First();
            if (id != ObjectId.Null) {
                layerState[id] = state;
            }
        }

        var config = settings.LayerSettings;
        // Detail, door and drawer, clearance and hidden layers are on only for Structural and
        // Elevation.
        var isStructuralOrElevation = tagType.IsIn(LeaderPlanTypes.Structural, LeaderPlanTypes.Elevation);
        byname(config.DETAIL_LAYER_NAME, "AQSL-Detail", isStructuralOrElevation);
        byname(config.DOORS_DRAWERS_LAYER_NAME, "AQSL-Doors-Drawers", isStructuralOrElevation);
        byname(config.CLEARANCE_LAYER_NAME, "AQSL-Clearance", isStructuralOrElevation);
        byname(config.CLEARANCE_E_LAYER_NAME, "AQSL-Clearance-E", isStructuralOrElevation);
        byname(config.HIDDEN_E_LAYER_NAME, "AQSL-Hidden-E", isStructuralOrElevation);
        byname(config.HIDDEN_LAYER_NAME, "AQSL-Hidden", isStructuralOrElevation);

        byname(settings.PlanSettings[LeaderPlanTypes.Elevation].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.Elevation].DefaultTagLayer, tagType == LeaderPlanTypes.Elevation);
        byname(settings.PlanSettings[LeaderPlanTypes.Conditions].LayerName, settings.PlanSettings[LeaderPlanTypes.Conditions].DefaultLayer(), tagType == LeaderPlanTypes.Conditions);
        byname(settings.PlanSettings[LeaderPlanTypes.Conditions].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.Conditions].DefaultTagLayer, tagType == LeaderPlanTypes.Conditions);
        byname(settings.PlanSettings[LeaderPlanTypes.Electrical].LayerName, settings.PlanSettings[LeaderPlanTypes.Electrical].DefaultLayer(), tagType == LeaderPlanTypes.Electrical);
        byname(settings.PlanSettings[LeaderPlanTypes.Electrical].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.Electrical].DefaultTagLayer, tagType == LeaderPlanTypes.Electrical);
        byname(settings.PlanSettings[LeaderPlanTypes.PlumbingMechanical].LayerName, settings.PlanSettings[LeaderPlanTypes.PlumbingMechanical].DefaultLayer(), tagType == LeaderPlanTypes.PlumbingMechanical);
        byname(settings.PlanSettings[LeaderPlanTypes.PlumbingMechanical].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.PlumbingMechanical].DefaultTagLayer, tagType == LeaderPlanTypes.PlumbingMechanical);
        // The structural tag layer follows isStructuralOrElevation, so it also stays on in
        // Elevation.
        byname(settings.PlanSettings[LeaderPlanTypes.Structural].LeaderLayerName, settings.PlanSettings[LeaderPlanTypes.Structural].DefaultTagLayer, isStructuralOrElevation);

        // Each connection symbol layer is on only for its own plan type; a layer shared by
        // connections of different types takes the value of the last one processed.
        foreach (var conn in settings.ConnectionSettings.ToList()) {
            var defaultLayer = settings.PlanSettings[conn.PlanType].DefaultLayer();
            foreach (var s in conn.Symbols) {
                byname(s.LayerName, defaultLayer, tagType == conn.PlanType);
            }
        }

        // these are always on
        byname(config.OVERHEAD_LAYER_NAME, "AQSL-Overhead", true);
        byname(settings.PlanSettings[LeaderPlanTypes.Elevation].LayerName, settings.PlanSettings[LeaderPlanTypes.Elevation].DefaultLayer(), true);
        byname(settings.PlanSettings[LeaderPlanTypes.Structural].LayerName, settings.PlanSettings[LeaderPlanTypes.Structural].DefaultLayer(), true);

        return layerState;
    }

    /// <summary>
    /// Sets the starting toggle state of each plan from the drawing: a plan counts as visible when
    /// its representative layer exists and is not off. Nothing happens for an invalid document,
    /// empty plan settings, or data without PlanVisibility.
    /// </summary>
    public static void InitializePlanVisibilityStates(Document doc, BRANONODrawingData data, BRANONODrawingSettings? settings, Transaction tr) {
        if (!doc.__ValidDoc())
            return;

        if (settings?.PlanSettings?.ReadOnlyDictionary?.Any() == true) {
            //gets blank visibility states from the settings and then fills up the toggle states dictionary from plan visible or visible for if it needs creating
            if (data?.PlanVisibility != null) {
                // Null layer records are filtered out once, so the name checks below can read Name
                // directly.
                var layers = doc.Database.GetLayers(tr).Where(p => p != null).ToList();

                foreach (var planSettings in settings.PlanSettings.ReadOnlyDictionary.Values) {
                    // Details is represented by its plan layer and every other plan by its tag
                    // layer. A name missing from the drawing falls back to the default name, and a
                    // blank or still-missing name gives false.
                    var layerName = planSettings.PlanType == LeaderPlanTypes.Details ? planSettings.LayerName : planSettings.LeaderLayerName;
                    if (layers.Any(p => p.Name == layerName) == false) {
                        layerName = planSettings.PlanType == LeaderPlanTypes.Details
                            ? planSettings.DefaultLayer()
                            : planSettings.DefaultTagLayer;
                    }

                    var state = !string.IsNullOrWhiteSpace(layerName)
                                && layers.Any(p => p.Name == layerName && !p.IsOff);
                    data.PlanVisibility.SetToggleState(planSettings.PlanType, state);
                }
            }
        }
    }


    /// <summary>
    /// Checks that each configured layer exists in the drawing or is a mapping source, tries to
    /// load missing symbols, and shows one message listing what is missing. Returns true when no
    /// message is shown; otherwise it returns true only if the user answers No. On import the
    /// message is always shown, with a success title when nothing is missing.
    /// </summary>
    public static bool CheckMappedLayerValidity(BRANONODrawingSettings settings, Document doc, Transaction tr, ProgressWaitingOverlayWindow pwow, bool fromImport) {
        var result = true;

        List<string> missingLayers = new List<string>();
        List<string> missingSymbols = new List<string>();
        List<string> missingthings = new List<string>();

        // Drawing layer names as a set for the existence checks; the default string comparer makes
        // these checks case-sensitive.
        var dblayers = new HashSet<string>(doc.Database.GetLayers(tr).Where(p => p != null).Select(p => p.Name));

        var layerMappings = settings.LayerSettings.GetLayersToMap();

        // A layer name counts as present when the drawing has it or it appears as a key of the
        // layer mappings.
        void CheckLayerName(string layerName, string description) {
            if (!dblayers.Contains(layerName) && !layerMappings.ContainsKey(layerName)) {
                missingLayers.Add(description + " layer: " + layerName);
            }
        }

        void CheckSymbolValidity(BRANONOSymbolSettings symbol) {
            // A symbol without its block gets one attempt to load it before it is counted as
            // missing.
            if (!symbol.HasSymbol) {
                symbol.GetSymbol(doc, tr);
                if (!symbol.HasSymbol) {
                    missingSymbols.Add("Symbol " + symbol.Name + " is missing.");
                }
            }
        }

        foreach (var planSettings in settings.PlanSettings.ReadOnlyDictionary.Values.OrderBy(p=>p.PlanType)) {
            // Plan and tag layers are checked only when they differ from their default names.
            if (planSettings.LayerName != planSettings.DefaultLayer()) {
                CheckLayerName(planSettings.LayerName, planSettings.PlanType.GetDisplayName());
            }
            if (planSettings.LeaderLayerName != planSettings.DefaultTagLayer) {
                CheckLayerName(planSettings.LeaderLayerName, planSettings.PlanType.GetDisplayName() + " tag");
            }
        }

        var layerSettings = settings.LayerSettings;

        CheckLayerName(layerSettings.ELECTRICAL_SCHEDULE_LAYER_NAME, "Electrical Schedule");
        CheckLayerName(layerSettings.PLUMBING_SCHEDULE_LAYER_NAME, "Plumbing Schedule");
        CheckLayerName(layerSettings.CONDITIONS_SCHEDULE_LAYER_NAME, "Conditions Schedule");
        CheckLayerName(layerSettings.UTILITY_SCHEDULE_LAYER_NAME, "Utility Schedule");
        CheckLayerName(layerSettings.EQUIPMENT_SCHEDULE_LAYER_NAME, "Equipment Schedule");
        CheckLayerName(layerSettings.CLEARANCE_LAYER_NAME, "Clearance");
        CheckLayerName(layerSettings.CLEARANCE_E_LAYER_NAME, "Clearance_E");
        CheckLayerName(layerSettings.DETAIL_LAYER_NAME, "Detail");
        CheckLayerName(layerSettings.DOORS_DRAWERS_LAYER_NAME, "Doors and Drawers");
        CheckLayerName(layerSettings.HIDDEN_LAYER_NAME, "Hidden");
        CheckLayerName(layerSettings.HIDDEN_E_LAYER_NAME, "Hidden_E");
        CheckLayerName(layerSettings.OVERHEAD_LAYER_NAME, "Overhead");
        CheckLayerName(layerSettings.THREE_D_BLOCKS_LAYER_NAME, "3D blocks");
        CheckLayerName(layerSettings.WALL_LAYER_NAME, "Wall");

        // Symbols of deleted connections are not checked.
        foreach (var symboldef in settings.ConnectionSettings.ReadOnlyDictionary.Where(p => !p.Value.IsDeleted).SelectMany(p => p.Value.Symbols)) {
            CheckSymbolValidity(symboldef);
        }

        if (missingLayers.Any()) {
            missingthings.Add("The following mapped layers are missing in this drawing:");
            missingthings.AddRange(missingLayers);
            missingthings.Add(
                "Please recreate these layers in the layer properties manager or use the drop-down in AQD Settings to choose another layer.");
        }

        // The default title reports missing layers; on import it is replaced when nothing was
        // missing.
        var title = "Unable to find all mapped layers.";
        if (fromImport) {
            if (missingthings.Any()) {
                missingthings.Add("");
            }
            else {
                title = "Import successful";
            }

            // These two notes are added on every import, which is why the import path always shows
            // the message.
            missingthings.Add("Utility symbols are saved as blocks inside the drawing, so these will need to be updated manually if incorrect.");
            missingthings.Add("The utility symbol thumbnails may not reflect the symbols currently set for this drawing.");
        }

        if (missingthings.Any()) {
            var inlines = missingthings.Select(p => new System.Windows.Documents.Run(p + Environment.NewLine));
            // The progress overlay is sent behind the message box and brought back afterwards, so
            // the box is not hidden under it.
            pwow?.SetToBackground();
            result = AQDMessageBox.Show(inlines, title) == MessageBoxResult.No;
            pwow?.BringToForeground();
        }

        return result;
    }

    /// <summary>
    /// Moves entities to the layers named in the current settings and returns layers left unused as
    /// candidates for removal, without purging them. Entities come from idsToCheck or, when none
    /// are given, from all of model space. Locked layers are unlocked for the duration and locked
    /// again before the removal list is built. An entity is moved only when its layer is the
    /// target's default or its previously configured layer, so entities placed elsewhere stay put.
    /// RetainLayer records, per layer id, whether anything is still left on it.
    /// </summary>
    public static List<ObjectId> ProcessLayerChanges(Document doc, BRANONODrawingData data, BRANONODrawingSettings settings, Transaction tr,
        BRANONODrawingSettings? oldSettings,
        IEnumerable<ObjectId>? idsToCheck, List<ObjectId>? addedDefaultLayers) {

        List<Entity> changingEnts = new List<Entity>();

        if (idsToCheck != null && idsToCheck.Any()) {
            changingEnts.AddRange(idsToCheck.Select(p => tr.GetObject(p, OpenMode.ForRead) as Entity));
        } else {
            changingEnts.AddRange(doc.Database.GetModelSpaceEntities(tr).ToList());
        }

        var allLayers = doc.Database.GetLayers(tr).ToList();

        Dictionary<ObjectId, string> layerIdToNameDictionary = new();
        Dictionary<string, ObjectId> layerNameToIdDictionary = new();
        List<LayerTableRecord> lockedLayers = new List<LayerTableRecord>();


        allLayers.ForEach(layer => {
            if (layer != null) {
                layerIdToNameDictionary[layer.Id] = layer.Name;
                // Layers with a null name are keyed by the empty string.
                layerNameToIdDictionary[layer.Name ?? string.Empty] = layer.Id;
                if (layer.IsLocked) {
                    lockedLayers.Add(layer);
                    // Unlocking needs write access, and these records stay open for write so they
                    // can be relocked later.
                    layer.UpgradeOpen();
                    layer.IsLocked = false;
                }
            }
        });

        // Maps a source layer name to the name that entities on it should move to.
        var LayersToMove = settings.LayerSettings.GetLayersToMap();

        Dictionary<ObjectId, bool> RetainLayer = new();
        // Once a layer is marked retained it stays retained, because a later false is ORed with
        // the stored true.
        void SetRetainValue(ObjectId layerId, bool keep) {
            RetainLayer[layerId] = keep || RetainLayer.GetOrDefault(layerId);
        }

        // Moves e to newLayer only when its current layer is in mappable and differs from the
        // target; the old layer is then marked free, and otherwise it is marked retained. Example:
        // with mappable [A, B] and target C, an entity on A moves to C, and A stays unretained
        // unless another entity keeps it; an entity on D stays, and D is retained.
        void SetLayer(Entity e, ObjectId newLayer, List<ObjectId>? mappable) {
            if (e != null && newLayer != ObjectId.Null) {
                var oldLayer = e.LayerId;
                var modifiable = oldLayer != newLayer && mappable?.Contains(oldLayer) == true;
                if (modifiable) {
                    // An entity opened for read is upgraded only for the write and downgraded
                    // again, so it is returned in the open state it came in.
                    var upgraded = !e.IsWriteEnabled;
                    if (upgraded) {
                        e.UpgradeOpen();
                    }

                    e.LayerId = newLayer;

                    if (upgraded) {
                        e.DowngradeOpen();
                    }
                }

                SetRetainValue(oldLayer, !modifiable);
            }
        }

        ObjectId LayerIdForString(string s) {
            if (!layerNameToIdDictionary.TryGetValue(s, out var id)) {
                return ObjectId.Null;
            }

            return id;
        }

        // Applies the rules to one entity and recurses into the children of block references. A
        // top-level entity is first matched through the drawing data dictionaries in order: block
        // data, custom tag, auto tag, schedule, symbol link; the first hit decides the target
        // layer. Children and unmatched entities use only the name mapping, and anything still
        // unmatched marks its layer retained. Returns false when an id is invalid, combined over
        // the children.
        bool ApplyLayerChanges(Entity e, bool isChild) {
            bool localResult = true;
            if (e != null) {
                var entityLayer = string.Empty;
                var layerExists = layerIdToNameDictionary.TryGetValue(e.LayerId, out entityLayer);

                if (!string.IsNullOrWhiteSpace(entityLayer) && layerExists) {
                    var eId = e.ObjectId;
                    var oldLayerId = e.LayerId;

                    if (eId.IsValid && oldLayerId.IsValid) {
                        var handle = eId.ToHandle() ?? -1;
                        var handleMatching = false;

                        var possiblesList = new List<ObjectId>();

                        // handleMatching starts true for any handle in the data and is cleared
                        // only when none of the dictionaries below claims it, so handles held only
                        // in other data dictionaries also reach the mapping fallback.
                        if (!isChild && data.AnyDictionaryHasHandle(handle)) {
                            handleMatching = true;
                            // top-level entities may have new layers applied
                            var blockData = data.BlockDataDictionary.GetOrDefault(handle, null);
                            if (blockData != null) {
                                // Maps the drawing type to a plan type: elevation gives
                                // Elevation, side gives SideView, and everything else gives
                                // Structural.
                                var planType = blockData.DrawingType ==
                                               DrawingType.CadElevation
                                    ? LeaderPlanTypes.Elevation
                                    : blockData.DrawingType ==
                                      DrawingType.CadSide
                                        ? LeaderPlanTypes.SideView
                                        : LeaderPlanTypes.Structural;
                                // 3D blocks use the three-D blocks layer from the layer settings
                                // instead of a plan layer.
                                var currentLayer = blockData.DrawingType == DrawingType.Cad3D
                                    ? settings.LayerSettings.THREE_D_BLOCKS_LAYER_NAME
                                    : settings.PlanSettings[planType].LayerName;
                                var currentDefaultLayer = blockData.DrawingType == DrawingType.Cad3D
                                    ? settings.LayerSettings.GetDefault3dBlocksLayer()
                                    : settings.PlanSettings[planType].DefaultLayer();

                                // The allowed source layers are the default layer, plus the
                                // previously configured layer when oldSettings names a different
                                // one. Without oldSettings the current name stands in, so only the
                                // default is added.
                                possiblesList.Add(LayerIdForString(currentDefaultLayer));
                                if ((oldSettings?.PlanSettings[planType]?.LayerName ?? currentLayer) != currentLayer) {
                                    possiblesList.Add(LayerIdForString(oldSettings.PlanSettings[planType].LayerName));
                                }
                                var currentLayerId = LayerIdForString(currentLayer);
                                SetLayer(e, currentLayerId, possiblesList);

                            }
                            else {
                                var customTagInData = data.CustomTagMLeaderDataDictionary.GetOrDefault(handle, null);
                                if (customTagInData != null) {
                                    var currentLayer = settings.PlanSettings[
                                            customTagInData.LeaderPlanType]
                                        .LeaderLayerName;
                                    var currentDefaultLayer = settings.PlanSettings[
                                            customTagInData.LeaderPlanType]
                                        .DefaultTagLayer;

                                    var currentLayerId = LayerIdForString(currentLayer);

                                    possiblesList.Add(LayerIdForString(currentDefaultLayer));
                                    if ((oldSettings?.PlanSettings[customTagInData.LeaderPlanType]?
                                            .LeaderLayerName ?? currentLayer) != currentLayer) {
                                        possiblesList.Add(LayerIdForString(oldSettings.PlanSettings[
                                            customTagInData.LeaderPlanType].LeaderLayerName));
                                    }
                                    SetLayer(e, currentLayerId, possiblesList);
                                }
                                else {
                                    var tagInData = data.MLeaderDataDictionary.GetOrDefault(handle, null);
                                    if (tagInData != null) {
                                        var currentLayer = settings.PlanSettings[tagInData.LeaderPlanType].LeaderLayerName;
                                        var currentDefaultLayer = settings.PlanSettings[tagInData.LeaderPlanType].DefaultTagLayer;

                                        var currentLayerId = LayerIdForString(currentLayer);

                                        possiblesList.Add(LayerIdForString(currentDefaultLayer));
                                        if ((oldSettings?.PlanSettings[tagInData.LeaderPlanType].LeaderLayerName ?? currentLayer) != currentLayer) {
                                            possiblesList.Add(LayerIdForString(oldSettings.PlanSettings[tagInData.LeaderPlanType].LeaderLayerName));
                                        }
                                        SetLayer(e, currentLayerId, possiblesList);
                                    }
                                    else {
                                        var scheduleInData = data.ScheduleDataDictionary.GetOrDefault(handle, null);
                                        if (scheduleInData != null) {
                                            var currentLayer =
                                                settings.LayerSettings.GetScheduleLayer(scheduleInData
                                                    .ScheduleType);
                                            var currentDefaultLayer =
                                                settings.LayerSettings.GetDefaultScheduleLayer(scheduleInData
                                                    .ScheduleType);

                                            var currentLayerId = LayerIdForString(currentLayer);

                                            possiblesList.Add(LayerIdForString(currentDefaultLayer));
                                            if ((oldSettings?.LayerSettings?.GetScheduleLayer(
                                                    scheduleInData.ScheduleType) ?? currentLayer) !=
                                                currentLayer) {
                                                possiblesList.Add(LayerIdForString(oldSettings.LayerSettings
                                                    .GetScheduleLayer(scheduleInData.ScheduleType)));
                                            }

                                            // Schedules are moved only when their target layer
                                            // exists; an unknown name gives ObjectId.Null, which
                                            // is not valid.
                                            if (currentLayerId.IsValid)
                                                SetLayer(e, currentLayerId, possiblesList);
                                        }
                                        else {
                                            var sld = data.SymbolLinkDataDictionary.GetOrDefault(handle, null);
                                            if (sld != null) {
                                                // check to see if symbol has changed connection types
                                                var symbolsMatching = settings.SymbolSettings.ToList().Where(p =>
                                                    p.ConnectionType == sld.ConnectionType);
                                                if (symbolsMatching.Any()) {
                                                    var symbolConnection = symbolsMatching.First();
                                                    var currentLayerId = LayerIdForString(symbolConnection.LayerName);

                                                    var planTypeWithSymbol =
                                                        settings.GetPlanTypeForSymbolConnectionType(symbolConnection
                                                            .ConnectionType);

                                                    possiblesList.Add(
                                                        LayerIdForString(settings.PlanSettings[planTypeWithSymbol]
                                                            .DefaultLayer()));

                                                    var symbolsMatchOld = oldSettings?.SymbolSettings?.ToList()?.Where(p =>
                                                        p.ConnectionType == sld.ConnectionType);
                                                    if (symbolsMatchOld?.Any() == true) {
                                                        var oldSymbolConnection = symbolsMatchOld.First();
                                                        if ((oldSymbolConnection?.LayerName ??
                                                                symbolConnection.LayerName) !=
                                                            symbolConnection.LayerName) {
                                                            possiblesList.Add(
                                                                LayerIdForString(oldSymbolConnection
                                                                    .LayerName));
                                                        }
                                                    }

                                                    if (currentLayerId.IsValid)
                                                        SetLayer(e, currentLayerId, possiblesList);
                                                }
                                            }
                                            else {
                                                // A handle in the data but in none of these
                                                // dictionaries goes to the mapping fallback.
                                                handleMatching = false;
                                            }
                                        }
                                    }
                                }
                            }


                            // leader, custom leader, schedule, cad or new style cad block
                        }


                        // check for fallback
                        if (!handleMatching) {
                            // check for mapped layers
                            if ((!string.IsNullOrWhiteSpace(entityLayer) && LayersToMove.ContainsKey(entityLayer))) {
                                // A mapping to the same name is ignored; otherwise the entity's
                                // own layer is the allowed source, so the entity moves whenever
                                // the target layer exists.
                                var mappedLayer = LayersToMove[entityLayer];
                                if (mappedLayer != entityLayer) {
                                    possiblesList.Add(LayerIdForString(entityLayer));
                                    SetLayer(e, LayerIdForString(mappedLayer), possiblesList);
                                    handleMatching = true;
                                }
                            }
                        }

                        // An entity that no rule applies to keeps its layer in use.
                        if (!handleMatching && !string.IsNullOrWhiteSpace(entityLayer)) {
                            // unchanged
                            SetRetainValue(LayerIdForString(entityLayer), true);
                        }


                        // Children of block references are handled with isChild set, so they skip
                        // the data lookup and follow only the name mapping.
                        if (e is BlockReference br) {
                            var children = br.GetChildEntities(tr)?.ToList() ?? new List<Entity>();

                            for (int i = 0; i < children.Count; i++) {
                                var child = children[i];
                                var childResult = ApplyLayerChanges(child, true);
                                localResult &= childResult;
                            }
                        }
                    }
                    else {
                        localResult = false;
                    }
                }
            }

            return localResult;
        }

        // The top-level results are not used, and every entity is processed regardless.
        for (var i = 0; i < changingEnts.Count; i++) {
            ApplyLayerChanges(changingEnts[i], false);
        }

        // Relocking before the candidate scan restores each layer that the loop unlocked.
        foreach (var ll in lockedLayers) {
            ll.IsLocked = true;
        }

        // filter out DETAIL, defaults and aqsl- layers that are not in use
        var layersToCheck = settings.GetPlanAndTagLayers();
        // Plan and tag layers named in the settings, and every mapping target, are kept off the
        // removal list.
        layersToCheck.AddRange(LayersToMove.Values);

        var layersToRemove = new List<ObjectId>();

        // A layer counts as unused when some entity left it and no entity stayed on it or marked
        // it retained.
        var unusedLayers = RetainLayer.Where(p=>!p.Value).Select(p=>p.Key).ToList();
        foreach (var r in unusedLayers) {
            var name = string.Empty;
            layerIdToNameDictionary.TryGetValue(r, out name);

            if (string.IsNullOrWhiteSpace(name) || !layersToCheck.Contains(name)) {
                // Only layers whose lower-cased name begins with aqsl are returned, so other
                // layers are never offered for removal.
                if (name.ToLower().StartsWith("aqsl")) {
                    layersToRemove.Add(r);
                }
            }
        }

        // Default layers the caller added, other than those already in the unused list, go through
        // the same name tests.
        if (addedDefaultLayers != null && addedDefaultLayers.Any()) {
            foreach (var r in addedDefaultLayers) {
                if (!unusedLayers.Contains(r)) {
                    var name = string.Empty;
                    layerIdToNameDictionary.TryGetValue(r, out name);

                    if (string.IsNullOrWhiteSpace(name) || !layersToCheck.Contains(name)) {
                        if (name.ToLower().StartsWith("aqsl")) {
                            layersToRemove.Add(r);
                        }
                    }
                }
            }
        }

        return layersToRemove;
    }

    /// <summary>
    /// Returns the object ids the user chooses, taking the pickfirst set first when canPreselect is
    /// true. Preselected ids are kept only when their runtime class is exactly one of allowedTypes,
    /// and a preselection of more than one id is discarded when allowMultiple is false. When
    /// nothing is kept, the user is prompted for a multi-object selection or for a single entity
    /// pick restricted to allowedTypes. A cancelled or empty prompt gives an empty list.
    /// </summary>
    public static List<ObjectId> GetBlocksFromSelection(this Editor ed, bool canPreselect, string optionsText, string rejectMessage = "", bool allowMultiple = true, IEnumerable<Type>? allowedTypes = null) {

        var selectedIds = new List<ObjectId>();

        var allowedRxTypes = new List<RXClass>();
        if (allowedTypes != null) {
            // RXObject.GetClass maps each managed type to its runtime class, which is compared
            // with ObjectClass.
            allowedRxTypes.AddRange(allowedTypes.Select(p => RXObject.GetClass(p)));
        }

        if (canPreselect) {
            var pQSet = ed.SelectImplied();

            if (pQSet.Status == PromptStatus.OK && pQSet.Value.Count > 0) {
                foreach (var sel in pQSet.Value.GetObjectIds()) {
                    if (allowedRxTypes.Any() == false || allowedRxTypes.Contains(sel.ObjectClass)) {
                        selectedIds.Add(sel);
                    }
                }
            }

            if (allowMultiple == false && selectedIds.Count > 1) selectedIds.Clear();
        }

        if (!selectedIds.Any()) {
            if (allowMultiple) {
                // Objects outside the current space, objects on locked layers and paper space
                // viewports are rejected during the prompt, and duplicates are dropped.
                var opts = new PromptSelectionOptions {
                    MessageForRemoval = rejectMessage,
                    MessageForAdding = optionsText,
                    RejectObjectsFromNonCurrentSpace = true,
                    RejectObjectsOnLockedLayers = true,
                    RejectPaperspaceViewport = true,
                    AllowDuplicates = false,
                    AllowSubSelections = false,
                    ForceSubSelections = false,
                    SingleOnly = false, SinglePickInSpace = false
                };

                var selectionResult = ed.GetSelection(opts);
                if (selectionResult != null && selectionResult.Status == PromptStatus.OK &&
                    selectionResult.Value.Count > 0) {
                    selectedIds.AddRange(selectionResult.Value.GetObjectIds());
                }
            } else {
                PromptEntityOptions promptEntityOptions = new PromptEntityOptions(optionsText) {
                    AllowObjectOnLockedLayer = false
                };
                promptEntityOptions.SetRejectMessage(rejectMessage);
                if (allowedTypes != null && allowedTypes.Any()) {
                    foreach (var t in allowedTypes) {
                        // Passing true requires an exact class match, so subclasses of an allowed
                        // type are rejected.
                        promptEntityOptions.AddAllowedClass(t, true);
                    }
                }

                var promptEntityRes = ed.GetEntity(promptEntityOptions);
                if (promptEntityRes != null && promptEntityRes.Status == PromptStatus.OK &&
                    promptEntityRes.ObjectId != ObjectId.Null) {
                    selectedIds.Add(promptEntityRes.ObjectId);
                }
            }
        }

        return selectedIds;
    }

    /// <summary>
    /// Sets the view to cover the extents while keeping the view's width-to-height ratio, by
    /// stretching the short side. Example: a view with ratio 2 and extents 10 × 10 gives height 10
    /// and width 20, centred on the extents. The view is reset to a plan view looking down Z at a
    /// target at the origin.
    /// </summary>
    public static void Zoom(this ViewTableRecord vtr, Extents3d extents) {
        var screenRatio = vtr.Width / vtr.Height;
        var width = extents.MaxPoint.X - extents.MinPoint.X;
        var height = extents.MaxPoint.Y - extents.MinPoint.Y;
        var center = new Point2d(extents.MinPoint.X + width / 2.0, extents.MinPoint.Y + height / 2.0);

        if (width > height * screenRatio) {
            height = width / screenRatio;
        } else if (height > width / screenRatio) {
            width = height * screenRatio;
        }

        vtr.Height = height;
        vtr.Width = width;
        vtr.CenterPoint = center;
        vtr.Target = new Point3d(0, 0, 0);
        vtr.ViewDirection = new Vector3d(0, 0, 1);
    }
}
