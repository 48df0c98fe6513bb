using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.Controllers;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The drawings share the stand-in's DocumentManager and the prompts read Console.In.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FENVALIN.Tests;

/// <summary>
/// A new stand-in drawing made ready as Handle_DocumentCreated does (drawing id, data and settings
/// through the controller), linked to a project when one is given, with helpers to put product
/// blocks in it.
/// </summary>
sealed class Drawing
{
    public Document Doc { get; }
    public BRANONODrawingData Data { get; }
    public BRANONODrawingSettings Settings { get; }

    public Drawing(Guid? projectId = null)
    {
        Doc = Application.DocumentManager.Add("");
        Data = new BRANONODrawingData();
        Settings = new BRANONODrawingSettings();
        Doc.LockAndDoTransaction("test drawing", tr =>
        {
            var id = Doc.GetOrCreateBRANONODrawingId(tr);
            BRANONODrawingDataController.Instance.Init(Doc, id, false, Data, Settings, tr, null);
            Data.SetProjectId(Doc, projectId, tr);
            tr.Commit();
        });
    }

    /// <summary>
    /// A block definition drawn as a width x depth rectangle on layer 0, its lower left corner at
    /// the origin.
    /// </summary>
    public ObjectId DefineBlock(Transaction tr, string name, double width, double depth)
    {
        var bt = (BlockTable)tr.GetObject(Doc.Database.BlockTableId, OpenMode.ForWrite);
        var btr = new BlockTableRecord { Name = name };
        var id = bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);
        var pl = new Polyline();
        pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(width, 0), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(width, depth), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(0, depth), 0, 0, 0);
        pl.Closed = true;
        pl.Layer = "0";
        btr.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
        return id;
    }

    /// <summary>
    /// A product block in model space with its project and block data, as InsertDrawing records it.
    /// </summary>
    public BlockReference InsertProduct(Transaction tr, ObjectId blockId, Point3d at, string lineItemNumber, double rotation = 0, DrawingType type = DrawingType.CadFloor, Guid? subLineItemId = null)
    {
        var br = new BlockReference(at, blockId) { Rotation = rotation };
        Doc.Database.GetModelSpace(tr, true).AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);
        var pd = new BRANONOProjectData(br.ObjectId, null, null, subLineItemId ?? Guid.NewGuid(), lineItemNumber, false, false);
        var bd = new BRANONOBlockData(br.ObjectId, type, Guid.NewGuid(), "Model", "Maker", "");
        Data.ProjectDataDictionary.SetValue(Doc, pd.Handle, pd, tr);
        Data.BlockDataDictionary.SetValue(Doc, bd.Handle, bd, tr);
        return br;
    }
}
