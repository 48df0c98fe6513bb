using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.AQ8;
using FENVALIN.Controllers;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FENVALIN.Tests;

/// <summary>
/// The commands, run as AutoCAD runs them: on a new drawing whose data and settings are made as
/// Handle_DocumentCreated makes them, with the editor's answers on standard input and the AQ8
/// stand-in serving the example project.
/// </summary>
[Collection("AQ8")]
public class CommandsTests
{
    /// <summary>
    /// The sub-line item that LinkedBlock links every block to; tests compare tag links and AQ8
    /// messages against it.
    /// </summary>
    static readonly Guid Item1 = Guid.Parse("21111111-0000-4000-8000-000000000001");
    readonly AQ8StandIn aq8;
    readonly Document doc;
    readonly BRANONODrawingData dd;
    readonly BRANONODrawingSettings ds;

    public CommandsTests(AQ8StandIn aq8)
    {
        this.aq8 = aq8;
        doc = AcApp.DocumentManager.Add("");
        // The drawing id is created and committed in its own transaction before Init receives it.
        var id = doc.LockAndDoTransaction("test", tr =>
        {
            var key = doc.GetOrCreateBRANONODrawingId(tr);
            tr.Commit();
            return key;
        });
        dd = new BRANONODrawingData();
        ds = new BRANONODrawingSettings();
        doc.LockAndDoTransaction("test", tr =>
        {
            BRANONODrawingDataController.Instance.Init(doc, id, false, dd, ds, tr, null);
            // Commands that talk to AQ8 need the drawing linked to the example project; tests that
            // need another link overwrite it.
            dd.SetProjectId(doc, AQ8StandIn.ProjectId, tr);
            tr.Commit();
        });
    }

    /// <summary>A block on the plan, linked to line item 1 as ipc_LinkLineItemToBlock links one.</summary>
    ObjectId LinkedBlock(double x, double y, double z = 0) => doc.LockAndDoTransaction("test", tr =>
    {
        var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
        // Putting z in the name gives each depth its own definition. Repeated calls with the same
        // z reuse it through bt.Has, so z = 40 yields "RR-48-40".
        var name = "RR-48-" + z;
        ObjectId def;
        if (bt.Has(name)) def = bt[name];
        else
        {
            var btr = new BlockTableRecord { Name = name };
            def = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            // The single line is the block's whole outline, spanning 48 by 30 in plan and z in
            // depth.
            var box = new Line(new Point3d(0, 0, 0), new Point3d(48, 30, z));
            btr.AppendEntity(box);
            tr.AddNewlyCreatedDBObject(box, true);
        }
        var br = new BlockReference(new Point3d(x, y, 0), def);
        var id = doc.Database.GetModelSpace(tr, true).AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);
        // The reference's handle value is the key for both the block data and the project data.
        var h = id.Handle.Value;
        dd.BlockDataDictionary.SetValue(doc, h, new BRANONOBlockData(id, DrawingType.CadFloor, Guid.Parse("31111111-0000-4000-8000-000000000001"), "RR-48", "Coldline", "reach-in"), tr);
        // The project data carries item number "1" and Item1, which is the tag text and link the
        // tag tests expect.
        dd.ProjectDataDictionary.SetValue(doc, h, new BRANONOProjectData(id, AQ8StandIn.ProjectId, Guid.Parse("11111111-0000-4000-8000-000000000001"), Item1, "1", false, true), tr);
        // The data is saved inside the same transaction, so it is committed together with the new
        // reference.
        dd.Save(doc, tr);
        tr.Commit();
        return id;
    });

    /// <summary>
    /// Each answer becomes one line, and the trailing newline completes the last one: ("10,10",
    /// "40,30", "1") gives "10,10\n40,30\n1\n".
    /// </summary>
    static void Answers(params string[] lines) => Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));

    IEnumerable<MLeader> Leaders() => doc.LockAndDoTransaction("test", tr => doc.Database.GetModelSpace(tr).GetEntities(tr).OfType<MLeader>().ToList());

    /// <summary>
    /// Tests answer the commands' entity prompts with this handle string.
    /// </summary>
    static string Hex(ObjectId id) => id.Handle.ToString();

    string TagText(long handle) => doc.LockAndDoTransaction("test", tr => ((MLeader)tr.GetObject(handle.ToObjectId(doc), OpenMode.ForRead)).GetTagText(tr));

    [Fact]
    public void A_schedule_command_asks_AQ8_for_that_schedule()
    {
        new Commands.Commands().GetPlumbingSchedule();
        // The message must carry the project id with "|1" right after it.
        aq8.WaitFor("GET_SCHEDULE", AQ8StandIn.ProjectId + "|1");
    }

    [Fact]
    public void AutoTag_tags_a_linked_block_with_its_item_number()
    {
        var block = LinkedBlock(0, 0);
        new Commands.Commands().AutoTag();
        var tag = Assert.Single(dd.GetAllLeaderDataForBlock(block.Handle.Value));
        Assert.Equal(LeaderPlanTypes.Structural, tag.LeaderPlanType);
        Assert.Equal("1", TagText(tag.Handle));
    }

    [Fact]
    public void AddTag_places_a_tag_and_links_it_to_the_line_item_of_its_number_not_to_a_spare()
    {
        var ipc = ToAQ8IPC.GetInstance();
        // A spare with the same number "1" makes the number ambiguous, so the test shows that
        // AddTag picks the real item.
        ipc.AddSpare(AQ8StandIn.ProjectId, "1");
        try
        {
            // Two points followed by the tag number, consumed in that order.
            Answers("10,10", "40,30", "1");
            new Commands.Commands().AddTag();
        }
        finally
        {
            ipc.RemoveLineItem(AQ8StandIn.ProjectId, ipc.GetLineItemDetails(AQ8StandIn.ProjectId).Single(i => i.IsSpare).SubLineItemId);
        }
        var tag = Assert.Single(dd.CustomTagProjectDataDictionary.ReadOnlyDictionary.Values);
        Assert.Equal(Item1, tag.SubLineItemId);
        Assert.Equal("1", TagText(tag.Handle));
    }

    [Fact]
    public void An_electrical_tag_branched_off_a_placed_tag_is_linked_to_it()
    {
        doc.LockAndDoTransaction("test", tr =>
        {
            // The symbol line item 1's electrical connection names.
            var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
            // The symbol is given a line so that references to it have geometric extents.
            var symbol = new BlockTableRecord { Name = "AQSL-EDR" };
            bt.Add(symbol);
            tr.AddNewlyCreatedDBObject(symbol, true);
            var line = new Line(Point3d.Origin, new Point3d(1, 1, 0));
            symbol.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            tr.Commit();
        });
        Answers("10,10", "40,30", "1");
        new Commands.Commands().AddTag();
        var placed = Assert.Single(dd.CustomTagProjectDataDictionary.ReadOnlyDictionary.Values).Handle;
        // The placed tag's connection record, as a drawing tagged before holds one.
        doc.LockAndDoTransaction("test", tr =>
        {
            // The record is keyed by the placed tag's handle and names Item1, whose connections
            // AutoTagElectrical then reads.
            dd.AdvancedTagDataDictionary.SetValue(doc, placed, new BRANONOAdvancedTagData(placed) { SublineItemId = Item1 }, tr);
            tr.Commit();
        });

        new Commands.Commands().AutoTagElectrical();

        // Exactly one leader must be linked from the placed tag, and that leader must be an
        // electrical one.
        var branch = Assert.Single(dd.GetLinkedBlocksOrLeaders(placed, BlockLeaderLinkType.BlockHandleToLeaders));
        Assert.Equal(LeaderPlanTypes.Electrical, dd.GetMLeaderData(branch)?.LeaderPlanType);
    }

    [Fact]
    public void Auto_tagging_a_second_plan_keeps_the_first_plans_entries_in_the_blocks_record()
    {
        var block = LinkedBlock(0, 0);
        var symbols = doc.LockAndDoTransaction("test", tr =>
        {
            // The symbols the default electrical and condensate return connections name, and the
            // condensate return's attribute on the product block (line item 1 has both utilities).
            var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
            var ids = new Dictionary<LeaderPlanTypes, ObjectId>();
            foreach (var (plan, name) in new[] { (LeaderPlanTypes.Electrical, "AQSL-EDR"), (LeaderPlanTypes.PlumbingMechanical, "AQSL-CR") })
            {
                var symbol = new BlockTableRecord { Name = name };
                ids[plan] = bt.Add(symbol);
                tr.AddNewlyCreatedDBObject(symbol, true);
                var line = new Line(Point3d.Origin, new Point3d(1, 1, 0));
                symbol.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
            }
            var product = (BlockTableRecord)tr.GetObject(((BlockReference)tr.GetObject(block, OpenMode.ForRead)).BlockTableRecord, OpenMode.ForWrite);
            // (24, 30) is the middle of the outline's high-Y edge, because the block spans 0..48
            // in X and 0..30 in Y.
            var attribute = new AttributeDefinition { Position = new Point3d(24, 30, 0), Tag = "AQSL-CR" };
            product.AppendEntity(attribute);
            tr.AddNewlyCreatedDBObject(attribute, true);
            tr.Commit();
            return ids;
        });

        // Electrical runs first, so the plumbing pass has to keep the entry the first pass wrote.
        new Commands.Commands().AutoTagElectrical();
        new Commands.Commands().AutoTagPlumbingMechanical();

        var entries = dd.AdvancedTagDataDictionary[block.Handle.Value].ConnectionSettings;
        Assert.Equal(new[] { LeaderPlanTypes.Electrical, LeaderPlanTypes.PlumbingMechanical }, entries.Select(p => p.TagType).OrderBy(p => p));
        doc.LockAndDoTransaction("test", tr =>
        {
            // Each entry's symbol handle must resolve to a reference of the symbol block made for
            // its own plan.
            foreach (var entry in entries)
                Assert.Equal(symbols[entry.TagType], ((BlockReference)tr.GetObject(entry.SymbolHandle.ToObjectId(doc), OpenMode.ForRead)).BlockTableRecord);
        });
    }

    [Fact]
    public void InsertTags_tags_the_visible_plan_types()
    {
        var block = LinkedBlock(0, 0);
        // Structural is switched on so that InsertTags has a visible plan to tag.
        dd.PlanVisibility.SetToggleState(LeaderPlanTypes.Structural, true);
        new Commands.Commands().InsertTags();
        Assert.Contains(dd.GetAllLeaderDataForBlock(block.Handle.Value), t => t.LeaderPlanType == LeaderPlanTypes.Structural);
    }

    [Fact]
    public void ClearBlockTags_and_FlipTags_act_on_the_picked_blocks()
    {
        var block = LinkedBlock(0, 0);
        new Commands.Commands().AutoTag();
        var tag = Assert.Single(dd.GetAllLeaderDataForBlock(block.Handle.Value));

        // Each command reads its own line, so the handle is queued again before every command.
        Answers(Hex(block));
        new Commands.Commands().FlipTags();
        // Flipping moves the tag from the block's front to its back.
        Assert.Equal(TagLocation.Back, dd.GetMLeaderData(tag.Handle).TagDirection);

        Answers(Hex(block));
        new Commands.Commands().ClearBlockTags();
        Assert.Empty(dd.GetAllLeaderDataForBlock(block.Handle.Value));
        // Clearing removes the leader entity itself as well as its data record.
        Assert.DoesNotContain(Leaders(), l => l.Handle.Value == tag.Handle);
    }

    [Fact]
    public void ToggleDetails_switches_the_details_layers()
    {
        var layer = doc.LockAndDoTransaction("test", tr =>
        {
            // The layer is created with no extra settings, so the test relies only on the name
            // ToggleDetails looks for.
            var id = CadUtil.CreateLayerTableRecord(doc.Database, tr, ds.LayerSettings.DETAIL_LAYER_NAME, l => { });
            tr.Commit();
            return id;
        });
        bool IsOff() => doc.LockAndDoTransaction("test", tr => ((LayerTableRecord)tr.GetObject(layer, OpenMode.ForRead)).IsOff);
        // The starting state is not assumed: one toggle must change it and a second must restore
        // it.
        var before = IsOff();
        new Commands.Commands().ToggleDetails();
        Assert.NotEqual(before, IsOff());
        new Commands.Commands().ToggleDetails();
        Assert.Equal(before, IsOff());
    }

    [Fact]
    public void NewNum_numbers_the_picked_block_and_queues_NextNum()
    {
        var block = LinkedBlock(0, 0);
        new Commands.Commands().AutoTag();
        // The project link is cleared first, so NewNum runs on a drawing linked to no project.
        doc.LockAndDoTransaction("test", tr => { dd.SetProjectId(doc, null, tr); tr.Commit(); });
        // The answers are the option, the new number and the block to number, in that order.
        Answers("Change", "7", Hex(block));
        new Commands.Commands().NewNum();
        Assert.Equal("7", TagText(Assert.Single(dd.GetAllLeaderDataForBlock(block.Handle.Value)).Handle));
        // The trailing space ends the queued command as Enter would.
        Assert.Equal("AQSL-NextNum ", doc.StandInTakeQueuedString());
    }

    [Fact]
    public void Toggle3dBlocks_hides_the_picked_3d_block_and_ToggleAll3d_shows_it_again()
    {
        // Depth 40 gives the block a 3D outline.
        var block = LinkedBlock(0, 0, 40);
        bool Visible() => doc.LockAndDoTransaction("test", tr => ((Entity)tr.GetObject(block, OpenMode.ForRead)).Visible);
        Answers(Hex(block));
        new Commands.Commands().Toggle3dBlocks();
        Assert.False(Visible());
        new Commands.Commands().ToggleAll3d();
        Assert.True(Visible());
    }

    [Fact]
    public void LinkBlockToLineItem_asks_AQ8_for_its_items_and_UnlinkBlockFromLineItem_drops_the_link()
    {
        var block = LinkedBlock(0, 0);
        Answers(Hex(block));
        new Commands.Commands().LinkBlockToLineItem();
        aq8.WaitFor("GET_FULL_LINEITEMS_FOR_LINKING", AQ8StandIn.ProjectId.ToString());

        Answers(Hex(block));
        new Commands.Commands().UnlinkBlockFromLineItem();
        // Both a missing record and one marked deleted count as unlinked.
        Assert.True(dd.GetProjectData(block.Handle.Value)?.IsDeleted ?? true);
        // Unlinking also sends AQ8 the drawing's details for the project.
        aq8.WaitFor("REPLY_GET_DRAWING_DETAILS", AQ8StandIn.ProjectId.ToString());
    }

    [Fact]
    public void The_missing_drawing_elevation_and_side_view_commands_ask_AQ8()
    {
        var block = LinkedBlock(0, 0);
        new Commands.Commands().AddItemsFromAQ8();
        aq8.WaitFor("ADD_MISSING_ITEMS_TO_DRAWING", AQ8StandIn.ProjectId.ToString());
        Answers(Hex(block));
        new Commands.Commands().GetElevations();
        aq8.WaitFor("GET_ELEVATIONS", AQ8StandIn.ProjectId.ToString(), Item1.ToString());
        Answers(Hex(block));
        new Commands.Commands().GetSideView();
        aq8.WaitFor("GET_SIDE_VIEWS", AQ8StandIn.ProjectId.ToString(), Item1.ToString());
    }

    [Fact]
    public void Get3d_turns_the_visible_3d_layer_off()
    {
        dd.Is3dLayerVisible = true;
        new Commands.Commands().Get3d();
        Assert.False(dd.Is3dLayerVisible);
        // The 3D layer read from the settings must itself end up switched off, not just the data
        // flag.
        Assert.True(doc.LockAndDoTransaction("test", tr => ((LayerTableRecord)tr.GetObject(ds.LayerSettings.Get3dLayer(doc, tr), OpenMode.ForRead)).IsOff));
    }

    [Fact]
    public void AQ_asks_AQ8_to_open_the_project_of_the_drawing()
    {
        // A new random id makes sure the OPEN_PROJECT message can only have come from this
        // drawing's link.
        var other = Guid.NewGuid();
        doc.LockAndDoTransaction("test", tr => { dd.SetProjectId(doc, other, tr); tr.Commit(); });
        // The first AQSL-AQ of a session only validates it with AQ8.
        if (!Validation.Validation.Instance.HasValidated)
            new Commands.Commands().LoadAQ8();
        // This call is the one expected to send OPEN_PROJECT.
        new Commands.Commands().LoadAQ8();
        aq8.WaitFor("OPEN_PROJECT", other.ToString());
    }

    [Fact]
    public void Drawing_details_AQ8_sets_for_the_current_drawing_renumber_its_tags()
    {
        var block = LinkedBlock(0, 0);
        new Commands.Commands().AutoTag();
        // Number "9" replaces the item's "1", so the tag text shows whether the renumbering
        // reached the tag.
        var details = new Shared.Cad.DrawingDetails { ObjectIdHandle = block.Handle.Value, ProjectId = AQ8StandIn.ProjectId, SubLineItemId = Item1, LineItemNumber = "9" };
        new Commands.Commands().SetDrawingDetails(new List<Shared.Cad.DrawingDetails> { details }, true);
        Assert.Equal("9", TagText(Assert.Single(dd.GetAllLeaderDataForBlock(block.Handle.Value)).Handle));
    }

    [Fact]
    public void A_recount_is_posted_to_AQ8_for_validation()
    {
        new Commands.Commands().PostDrawingDetailsForValidation(AQ8StandIn.ProjectId, true);
        aq8.WaitFor("POST_DRAWING_DETAILS_FOR_VALIDATION", AQ8StandIn.ProjectId.ToString());
    }

    [Fact]
    public void CreateBlock_does_nothing_while_the_licence_is_refused()
    {
        var block = LinkedBlock(0, 0);
        Answers("Nested", Hex(block));
        new Commands.Commands().CreateBlock();
        Assert.False(doc.LockAndDoTransaction("test", tr => ((BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead)).Has("Nested")));
        // CreateBlock consumed none of its answers, so "Nested" is still the next line on standard
        // input.
        Assert.Equal("Nested", Console.In.ReadLine());
    }
}
