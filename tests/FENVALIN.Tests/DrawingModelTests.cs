using System.Xml.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.Controllers;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FENVALIN.Tests;

/// <summary>
/// Settings and data stored in a stand-in drawing and read back, as the plug-in does when a drawing
/// is opened (BRANONODrawingDataController.Init, as Handle_DocumentCreated calls it).
/// </summary>
public class DrawingModelTests
{
    /// <summary>
    /// Runs the work under a document lock in its own transaction and commits only if the work
    /// returns; if it throws, the transaction is disposed uncommitted, which in AutoCAD aborts it
    /// and leaves the drawing unchanged.
    /// </summary>
    static T InTransaction<T>(Document doc, Func<Transaction, T> work)
    {
        using (doc.LockDocument())
        using (var tr = doc.TransactionManager.StartTransaction())
        {
            var result = work(tr);
            tr.Commit();
            return result;
        }
    }

    /// <summary>
    /// Turns an object into its XML text so that two objects can be compared by their serialized
    /// public state rather than by reference.
    /// </summary>
    static string Xml(object o)
    {
        using var writer = new StringWriter();
        // The runtime type is used because XmlSerializer writes only the members of the type it is
        // built for, and a serializer built for object could not write these types.
        new XmlSerializer(o.GetType()).Serialize(writer, o);
        return writer.ToString();
    }

    /// <summary>A block reference and a leader in model space; returns their handles.</summary>
    static (long block, long leader) AddBlockAndLeader(Document doc, Transaction tr)
    {
        var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
        // A GUID in "N" format, 32 hex digits without hyphens, keeps each definition name
        // distinct, so calling this twice on one drawing does not add a second record of the same
        // name.
        var definition = new BlockTableRecord { Name = "Item" + Guid.NewGuid().ToString("N") };
        bt.Add(definition);
        tr.AddNewlyCreatedDBObject(definition, true);
        var modelSpace = doc.Database.GetModelSpace(tr, true);
        var block = new BlockReference(Point3d.Origin, definition.ObjectId);
        modelSpace.AppendEntity(block);
        tr.AddNewlyCreatedDBObject(block, true);
        var leader = new MLeader();
        modelSpace.AppendEntity(leader);
        tr.AddNewlyCreatedDBObject(leader, true);
        // Handle values are returned as long because the data dictionaries and the link methods
        // key their entries by that number.
        return (block.Handle.Value, leader.Handle.Value);
    }

    [Fact]
    public void Default_settings_saved_into_a_drawing_load_back_the_same()
    {
        var doc = Application.DocumentManager.Add("");
        var id = Guid.NewGuid();
        var saved = new BRANONODrawingSettings();
        InTransaction(doc, tr =>
        {
            Assert.True(saved.Init(doc, id, false, tr).Item1);
            // One default is changed before saving, so a match after loading shows the value was
            // read from the drawing rather than made again as a default.
            saved.PlanSettings[LeaderPlanTypes.Elevation].Tag = false;
            Assert.True(saved.Save(doc, tr, true));
            // The version is stamped after Save, so the second Init, called with true, reads the
            // drawing as one already in the current format.
            doc.SetBRANONODrawingVersion(tr);
            return true;
        });

        var loaded = new BRANONODrawingSettings();
        Assert.True(InTransaction(doc, tr => loaded.Init(doc, id, true, tr).Item1));

        // Six plan settings and fifteen connection settings are the defaults that the first Init
        // created and saved.
        Assert.Equal(6, loaded.PlanSettings.ToList().Count);
        Assert.Equal("E", loaded.PlanSettings[LeaderPlanTypes.Electrical].TagPrefix);
        Assert.False(loaded.PlanSettings[LeaderPlanTypes.Elevation].Tag);
        Assert.Equal(15, loaded.ConnectionSettings.ToList().Count);
        Assert.Equal(Xml(saved.PlanSettings.ReadOnlyDictionary), Xml(loaded.PlanSettings.ReadOnlyDictionary));
        // Connection settings are compared by name and by the ordered names of their symbols, e.g.
        // "Floor Box:AQSL-FBX", rather than by their XML.
        Assert.Equal(saved.ConnectionSettings.ToList().Select(p => p.Name + ":" + string.Join(",", p.Symbols.Select(q => q.Name))),
            loaded.ConnectionSettings.ToList().Select(p => p.Name + ":" + string.Join(",", p.Symbols.Select(q => q.Name))));
        Assert.Equal(Xml(saved.LayerSettings), Xml(loaded.LayerSettings));
        Assert.Equal(Xml(saved.ScheduleSettings), Xml(loaded.ScheduleSettings));
        Assert.Equal(Xml(saved.NewScheduleSettings), Xml(loaded.NewScheduleSettings));
    }

    [Fact]
    public void Schedule_settings_of_a_current_drawing_that_has_none_stored_load_as_the_defaults()
    {
        var doc = Application.DocumentManager.Add("");
        var settings = new BRANONOAdvancedScheduleSettings();
        // With the version stamped and no schedule settings stored, Load still succeeds and fills
        // in the five default schedule settings.
        Assert.True(InTransaction(doc, tr => { doc.SetBRANONODrawingVersion(tr); return settings.Load(doc, tr); }));
        Assert.Equal(5, settings.AllSettings.Count);
    }

    [Fact]
    public void Drawing_data_saved_into_a_drawing_loads_back()
    {
        var doc = Application.DocumentManager.Add("");
        var id = Guid.NewGuid();
        var projectId = Guid.NewGuid();
        var subtable = Guid.NewGuid();
        var saved = new BRANONODrawingData();
        var (block, leader) = InTransaction(doc, tr =>
        {
            Assert.True(saved.Init(doc, id, false, tr).Item1);
            var handles = AddBlockAndLeader(doc, tr);
            saved.SetProjectId(doc, projectId, tr);
            // The collection initializer on AutoTaggedLeaderTypes adds Structural to the
            // collection the new object already holds.
            saved.BlockDataDictionary.SetValue(doc, handles.block, new BRANONOBlockData { Handle = handles.block, DrawingType = DrawingType.CadFloor, Model = "M-1", Manufacturer = "Acme", AutoTaggedLeaderTypes = { LeaderPlanTypes.Structural } }, tr);
            saved.ProjectDataDictionary.SetValue(doc, handles.block, new BRANONOProjectData { Handle = handles.block, ProjectId = projectId, SubLineItemId = Guid.NewGuid(), LineItemNumber = "12", IsAccessory = false, IsLinked = true }, tr);
            saved.MLeaderDataDictionary.SetValue(doc, handles.leader, new AQXMLeaderData { Handle = handles.leader, LeaderPlanType = LeaderPlanTypes.Structural }, tr);
            // Links are stored in both directions; GetProjectDataForLeader goes from the leader
            // through its linked block to the block's project data, so both links must survive the
            // round trip.
            saved.AddBlockLeaderLink(handles.block, handles.leader, BlockLeaderLinkType.BlockHandleToLeaders, doc, tr);
            saved.AddBlockLeaderLink(handles.leader, handles.block, BlockLeaderLinkType.LeaderHandleToBlocks, doc, tr);
            // The same row pinned twice is kept once.
            saved.AddPinnedRow(subtable, new PinnedDataRow { CellsToMatch = { new PinnedRowCellValue { AQColumnHeader = "ITEM", TextToMatch = "12" } } });
            saved.AddPinnedRow(subtable, new PinnedDataRow { CellsToMatch = { new PinnedRowCellValue { AQColumnHeader = "ITEM", TextToMatch = "12" } } });
            saved.SetLayerToggleState(LeaderPlanTypes.Electrical, true);
            Assert.True(saved.Save(doc, tr, true));
            doc.SetBRANONODrawingVersion(tr);
            return handles;
        });

        var loaded = new BRANONODrawingData();
        Assert.True(InTransaction(doc, tr => loaded.Init(doc, id, true, tr).Item1));

        Assert.Equal(projectId, loaded.BRANONOProjectId);
        Assert.Equal("12", loaded.GetProjectDataForLeader(leader).LineItemNumber);
        // The link survives the round trip as the leader's handle alone under the block's handle.
        Assert.Equal(new[] { leader }, loaded.GetLinkedBlocksOrLeaders(block, BlockLeaderLinkType.BlockHandleToLeaders));
        Assert.Single(loaded.PinnedRowDataDictionary[subtable].Rows);
        Assert.True(loaded.GetLayerToggleState(LeaderPlanTypes.Electrical));
        Assert.Equal(Xml(saved.BlockDataDictionary.ReadOnlyDictionary), Xml(loaded.BlockDataDictionary.ReadOnlyDictionary));
        Assert.Equal(Xml(saved.ProjectDataDictionary.ReadOnlyDictionary), Xml(loaded.ProjectDataDictionary.ReadOnlyDictionary));
        Assert.Equal(Xml(saved.BlockLeaderLinkDataDictionary.ReadOnlyDictionary), Xml(loaded.BlockLeaderLinkDataDictionary.ReadOnlyDictionary));
    }

    [Fact]
    public void Copied_data_and_drawing_details_keep_their_own_handle_and_kind()
    {
        var dd = new BRANONODrawingData();
        // A null document and transaction keep these edits in memory, so no drawing is needed.
        dd.DynamicDataDictionary.SetValue(null, 1, new BRANONODynamicPropertiesData { Handle = 1 });
        // Copying the entry from handle 1 to handle 2 also rewrites the Handle field of the copy,
        // so the field matches its new key.
        dd.CopyFromOneHandleToAnother(1, 2, null, null);
        Assert.Equal(2, dd.DynamicDataDictionary[2].Handle);

        dd.CustomTagProjectDataDictionary.SetValue(null, 3, new BRANONOProjectData { Handle = 3, LineItemNumber = "7" });
        dd.CustomTagMLeaderDataDictionary.SetValue(null, 3, new AQXMLeaderData { Handle = 3, LeaderPlanType = LeaderPlanTypes.Structural });
        // Handle 3 holds both custom tag project data and custom tag leader data, and the detail
        // listed for it is of kind MLeader.
        Assert.Equal(Shared.Cad.DrawingDetailType.MLeader, dd.GetDrawingDetails().Single(p => p.ObjectIdHandle == 3).Type);
    }

    [Fact]
    public void A_removed_block_restored_is_again_the_block_of_its_tag()
    {
        var dd = new BRANONODrawingData();
        dd.ProjectDataDictionary.SetValue(null, 1, new BRANONOProjectData { Handle = 1, LineItemNumber = "4" });
        dd.MLeaderDataDictionary.SetValue(null, 2, new AQXMLeaderData { Handle = 2, LeaderPlanType = LeaderPlanTypes.Structural });
        dd.AddBlockLeaderLink(1, 2, BlockLeaderLinkType.BlockHandleToLeaders, null, null);
        dd.AddBlockLeaderLink(2, 1, BlockLeaderLinkType.LeaderHandleToBlocks, null, null);

        // Removing the block's key breaks the lookup from leader to project data, which the next
        // assert shows; RestoreKey brings back both the data and the links.
        dd.RemoveKey(1);
        Assert.Null(dd.GetProjectDataForLeader(2));
        dd.RestoreKey(1);

        Assert.Equal("4", dd.GetProjectDataForLeader(2)?.LineItemNumber);
        Assert.Equal(new[] { 2L }, dd.GetLinkedBlocksOrLeaders(1, BlockLeaderLinkType.BlockHandleToLeaders));
    }

    [Fact]
    public void A_copied_block_gets_its_own_uid_and_link_while_the_linked_one_keeps_the_stored_uid()
    {
        var d = new Drawing();
        d.Doc.LockAndDoTransaction("copy", tr =>
        {
            var blockId = d.DefineBlock(tr, "RR-48", 48, 30);
            var original = d.InsertProduct(tr, blockId, Point3d.Origin, "1");
            var copy = new BlockReference(new Point3d(100, 0, 0), blockId);
            d.Doc.Database.GetModelSpace(tr, true).AppendEntity(copy);
            tr.AddNewlyCreatedDBObject(copy, true);
            var uid = Guid.NewGuid();
            // The copy carries the same UID as the original, as a copied block would, while the
            // stored link names only the original's handle.
            original.SetUID(uid, tr);
            copy.SetUID(uid, tr);
            d.Data.UidToHandleDataDictionary.SetValue(d.Doc, uid, new BRANONOUidLinkData(uid, original.Handle.Value), tr);

            // The block whose handle matches the stored link keeps the UID; the other is given a
            // new UID and a link entry of its own.
            d.Data.CheckUidConsistency(d.Doc, tr);

            Assert.Equal(uid, original.GetUID(tr));
            Assert.NotEqual(uid, copy.GetUID(tr));
            Assert.Equal(copy.Handle.Value, d.Data.UidToHandleDataDictionary[copy.GetUID(tr)].Handle);
            tr.Commit();
        });
    }

    [Fact]
    public void Init_creates_a_new_drawings_model_and_loads_it_when_reopened()
    {
        var doc = Application.DocumentManager.Add("");
        var id = Guid.NewGuid();
        var controller = BRANONODrawingDataController.Instance;
        var dd = new BRANONODrawingData();
        var ds = new BRANONODrawingSettings();

        // A new drawing: no version, no records. Defaults are made, stored and marked current.
        var block = InTransaction(doc, tr =>
        {
            // On a drawing with no version and no records, Init returns true twice and stamps
            // version 7.
            Assert.Equal(Tuple.Create(true, true), controller.Init(doc, id, false, dd, ds, tr, null));
            Assert.Equal(7, doc.GetBRANONODrawingVersion(tr));
            var handles = AddBlockAndLeader(doc, tr);
            dd.BlockDataDictionary.SetValue(doc, handles.block, new BRANONOBlockData { Handle = handles.block, Model = "M-2" }, tr);
            ds.PlanSettings[LeaderPlanTypes.Electrical].TagPrefix = "EL";
            ds.PlanSettings.MarkChanged();
            dd.Save(doc, tr);
            ds.Save(doc, tr, false);
            return handles.block;
        });
        // Init registers the very objects it was passed in the controller's static dictionaries
        // under the drawing id.
        Assert.Same(dd, BRANONODrawingDataController.DrawingData[id]);
        Assert.Same(ds, BRANONODrawingDataController.SettingsData[id]);

        // The same drawing opened again: what it holds is loaded, not replaced by defaults.
        controller.Remove(id);
        Assert.Null(BRANONODrawingDataController.DrawingData[id]);
        var dd2 = new BRANONODrawingData();
        var ds2 = new BRANONODrawingSettings();
        // Reopening with the same id and a fresh pair of objects fills them from what the drawing
        // holds, not from defaults.
        Assert.Equal(Tuple.Create(true, true), InTransaction(doc, tr => controller.Init(doc, id, true, dd2, ds2, tr, null)));
        Assert.Equal("EL", ds2.PlanSettings[LeaderPlanTypes.Electrical].TagPrefix);
        Assert.Equal("M-2", dd2.BlockDataDictionary[block].Model);
        // The reloaded data can also be found by the document's name.
        Assert.Same(dd2, controller.GetDrawingDataByFileName(doc.Name));
    }

    [Fact]
    public void A_version_1_drawing_is_upgraded_and_then_keeps_its_pinned_rows()
    {
        var doc = Application.DocumentManager.Add("");
        var dd = new BRANONODrawingData();
        var row = new PinnedDataRow { CellsToMatch = { new PinnedRowCellValue { AQColumnHeader = "ITEM", TextToMatch = "4" } } };
        InTransaction(doc, tr =>
        {
            // Marking the drawing as version 1 makes Init upgrade it, which the version 7 check
            // below confirms.
            doc.SetBRANONODrawingVersion(tr, 1);
            Assert.Equal(Tuple.Create(true, true), BRANONODrawingDataController.Instance.Init(doc, Guid.NewGuid(), true, dd, new BRANONODrawingSettings(), tr, null));
            Assert.Equal(7, doc.GetBRANONODrawingVersion(tr));
            dd.AddPinnedRow(Guid.Empty, row);
            return dd.Save(doc, tr);
        });

        var reopened = new BRANONODrawingData();
        // A new drawing id is used, so the pinned row can only come from what was saved into the
        // drawing, not from the controller's memory.
        InTransaction(doc, tr => BRANONODrawingDataController.Instance.Init(doc, Guid.NewGuid(), true, reopened, new BRANONODrawingSettings(), tr, null));
        Assert.Equal(row, reopened.PinnedRowDataDictionary[Guid.Empty].Rows.Single());
    }

    [Fact]
    public void A_version_0_drawing_keeps_its_plan_connections_and_symbols_when_converted()
    {
        var doc = Application.DocumentManager.Add("");
        // Version 0 settings are one XML text in an Xrecord under the named objects dictionary; no
        // version is stamped, so Init has to convert them.
        const string xml = "<DatabaseSettings><Plans><PlanSettings><Name>Electrical Plan</Name><LeaderPlanType>Electrical</LeaderPlanType>"
            + "<Connections><ConnectionSettings><Name>Floor Box</Name><AttributePrefix>AQSL-FB</AttributePrefix>"
            + "<Symbols><SymbolSettings><Name>AQSL-FBX</Name></SymbolSettings></Symbols></ConnectionSettings></Connections>"
            + "</PlanSettings></Plans></DatabaseSettings>";
        var ds = new BRANONODrawingSettings();
        InTransaction(doc, tr =>
        {
            var nod = (DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForWrite);
            var record = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, xml)) };
            nod.SetAt("AQSL-DrawingSettings", record);
            tr.AddNewlyCreatedDBObject(record, true);
            return BRANONODrawingDataController.Instance.Init(doc, Guid.NewGuid(), true, new BRANONODrawingData(), ds, tr, null);
        });

        var connection = ds.ConnectionSettings["Floor Box"];
        Assert.Equal("AQSL-FB", connection.AttributePrefix);
        // The connection takes its plan type from the plan that contains it in the XML.
        Assert.Equal(LeaderPlanTypes.Electrical, connection.PlanType);
        Assert.Equal("AQSL-FBX", Assert.Single(connection.Symbols).Name);
        // The symbol named under the connection is also registered among the drawing's symbol
        // settings.
        Assert.NotNull(ds.SymbolSettings["AQSL-FBX"]);
    }

    [Fact]
    public void A_schedule_settings_file_another_program_holds_open_loads_as_empty_settings()
    {
        // GetTempFileName creates an empty file, which is then given a minimal schedule document.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "<ScheduleSettingsFile/>");
        // The stream opened with FileShare.None keeps any other open of the file failing until it
        // is disposed, and LoadSchedules is expected to return settings anyway.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.NotNull(new FENVALIN.Conversion.Settings.ScheduleSettingsController().LoadSchedules(path));
        // The file is deleted only after the stream is closed at the end of the using statement,
        // since the lock would block deletion.
        File.Delete(path);
    }
}
