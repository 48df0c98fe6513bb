using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.Data;
using FENVALIN.Lib;
using Shared.Cad;

namespace FENVALIN.Tests;

/// <summary>
/// The auto-tag commands (ApplyAdvancedTags as __AutoTag calls it) on a drawing linked to the AQ8
/// stand-in's example project, which gives the line items' status and utilities.
/// </summary>
[Collection("AQ8")]
public class AutoTaggerTests
{
    static List<MLeader> Leaders(Drawing d) => d.Doc.LockAndDoTransaction("t", tr => d.Doc.GetMLeaders(tr).ToList());

    /// <summary>
    /// The front is the block's own low-Y edge: the tag starts at its middle and leads away from
    /// the block.
    /// </summary>
    [Fact]
    public void Structural_plan_tags_each_block_once_from_its_front()
    {
        var d = new Drawing(AQ8StandIn.ProjectId);
        var br = d.Doc.LockAndDoTransaction("t", tr =>
        {
            var br = d.InsertProduct(tr, d.DefineBlock(tr, "Sink", 24, 20), new Point3d(100, 50, 0), "A1");
            tr.Commit();
            return br;
        });

        new Commands.Commands().AutoTag();

        var leader = Assert.Single(Leaders(d));
        Assert.Equal("AQSL-PlanViewTag", leader.Layer);
        var start = leader.GetFirstVertex(0);
        Assert.Equal(new Point3d(112, 50, 0), start);
        Assert.Equal(new Vector3d(0, -1, 0), start.GetVectorTo(leader.GetLastVertex(0)).GetNormal());
        var mld = d.Data.GetMLeaderData(leader.ObjectId.ToHandle().Value);
        Assert.Equal(LeaderPlanTypes.Structural, mld.LeaderPlanType);
        Assert.Equal(br.ObjectId.ToHandle(), d.Data.GetProjectDataForLeader(mld.Handle).Handle);

        // AQSL-InsertTags tags the visible plan again: the block keeps its one tag.
        new Commands.Commands().InsertTags();
        Assert.Single(Leaders(d));
    }

    [Fact]
    public void Elevation_plan_tags_only_elevation_blocks_from_their_top()
    {
        var d = new Drawing(AQ8StandIn.ProjectId);
        d.Doc.LockAndDoTransaction("t", tr =>
        {
            var def = d.DefineBlock(tr, "SinkFront", 24, 36);
            d.InsertProduct(tr, def, new Point3d(0, 0, 0), "A1");
            d.InsertProduct(tr, def, new Point3d(100, 0, 0), "A2", type: DrawingType.CadElevation);
            tr.Commit();
        });

        new Commands.Commands().AutoTagElevation();

        var leader = Assert.Single(Leaders(d));
        Assert.Equal("AQSL-ElevationTag", leader.Layer);
        Assert.Equal(new Point3d(112, 36, 0), leader.GetFirstVertex(0));
        Assert.True(leader.GetLastVertex(0).Y > 36);
    }

    [Fact]
    public void A_block_without_a_top_or_project_data_leaves_the_side_view_pass_to_tag_the_others()
    {
        var d = new Drawing(AQ8StandIn.ProjectId);
        var tagged = d.Doc.LockAndDoTransaction("t", tr =>
        {
            var tagged = d.InsertProduct(tr, d.DefineBlock(tr, "SinkSide", 24, 36), new Point3d(0, 0, 0), "A1", type: DrawingType.CadSide);
            // Drawn on a layer the tagger does not take for an outline, so it has no top edge;
            // its project data is gone, as after the block was relinked.
            var outline = d.DefineBlock(tr, "Shelf", 30, 10);
            foreach (var entity in ((BlockTableRecord)tr.GetObject(outline, OpenMode.ForRead)).GetEntities(tr))
                entity.LayerId = d.Doc.Database.GetDefaultSideViewLayer(tr);
            var other = d.InsertProduct(tr, outline, new Point3d(100, 0, 0), "A2", type: DrawingType.CadSide);
            d.Data.ProjectDataDictionary.HardRemoveKey(other.ObjectId.Handle.Value);
            tr.Commit();
            return tagged;
        });

        new Commands.Commands().AutoTagSideView();

        Assert.Single(d.Data.GetAllLeaderDataForBlock(tagged.ObjectId.Handle.Value), p => p.LeaderPlanType == LeaderPlanTypes.SideView);
    }

    [Fact]
    public void Electrical_symbols_of_one_block_do_not_overlap()
    {
        var d = new Drawing(AQ8StandIn.ProjectId);
        var symbol = d.Doc.LockAndDoTransaction("t", tr =>
        {
            // The symbol the electrical connection places, a unit square about its insertion point.
            var symbol = d.DefineBlock(tr, "AQSL-EDR", 1, 1);
            // The oven, whose utilities in the project are two electrical connections.
            d.InsertProduct(tr, d.DefineBlock(tr, "Oven", 30, 30), new Point3d(0, 0, 0), "3", subLineItemId: Guid.Parse("21111111-0000-4000-8000-000000000004"));
            tr.Commit();
            return symbol;
        });

        new Commands.Commands().AutoTagElectrical();

        var symbols = d.Doc.LockAndDoTransaction("t", tr => d.Doc.GetBlockReferences(tr).Where(p => p.BlockTableRecord == symbol).ToList());
        Assert.Equal(2, symbols.Count);
        Assert.False(symbols[0].GeometricExtents.Overlaps(symbols[1].GeometricExtents));
    }

    [Fact]
    public void A_single_water_and_waste_connection_each_gets_its_symbol_and_tag()
    {
        var d = new Drawing(AQ8StandIn.ProjectId);
        var symbols = d.Doc.LockAndDoTransaction("t", tr =>
        {
            // The hand sink's utilities in the project are one cold water, one hot water and one
            // direct waste connection; its block has no attributes for them.
            var symbols = new[] { "AQSL-CW", "AQSL-HW", "AQSL-DW" }.Select(name => d.DefineBlock(tr, name, 1, 1)).ToList();
            d.InsertProduct(tr, d.DefineBlock(tr, "HandSink", 20, 16), new Point3d(0, 0, 0), "2", subLineItemId: Guid.Parse("21111111-0000-4000-8000-000000000002"));
            tr.Commit();
            return symbols;
        });

        new Commands.Commands().AutoTagPlumbingMechanical();

        // Each connection is placed and tagged, and the block's tag record lists all three.
        var placed = d.Doc.LockAndDoTransaction("t", tr => d.Doc.GetBlockReferences(tr).Select(p => p.BlockTableRecord).Where(symbols.Contains).ToList());
        Assert.Equal(symbols.Count, placed.Distinct().Count());
        Assert.NotEmpty(Leaders(d));
        var block = d.Data.BlockDataDictionary.ReadOnlyDictionary.Keys.Single();
        Assert.Equal(new[] { "Cold Water", "Direct Waste", "Hot Water" }, d.Data.AdvancedTagDataDictionary[block].ConnectionSettings.Select(p => p.ConnectionType).OrderBy(p => p));
    }

    [Fact]
    public void Flipped_tags_follow_the_structural_leader_and_keep_no_stray_vertices()
    {
        var d = new Drawing(AQ8StandIn.ProjectId);
        var block = d.Doc.LockAndDoTransaction("t", tr =>
        {
            d.DefineBlock(tr, "AQSL-EDR", 1, 1);
            var block = d.InsertProduct(tr, d.DefineBlock(tr, "ReachIn", 48, 30), new Point3d(0, 0, 0), "1", subLineItemId: Guid.Parse("21111111-0000-4000-8000-000000000001"));
            tr.Commit();
            return block.ObjectId.Handle;
        });
        new Commands.Commands().AutoTag();
        new Commands.Commands().AutoTagElectrical();
        var tags = d.Data.GetAllLeaderDataForBlock(block.Value).ToDictionary(p => p.LeaderPlanType, p => p.Handle);
        MLeader leader(Transaction tr, LeaderPlanTypes plan) => (MLeader)tr.GetObject(tags[plan].ToObjectId(d.Doc), OpenMode.ForWrite);
        d.Doc.LockAndDoTransaction("bend", tr =>
        {
            // The user bends the structural leader: a vertex half way along it.
            var structural = leader(tr, LeaderPlanTypes.Structural);
            var end = structural.GetLastVertex(0);
            structural.SetVertex(0, 1, structural.GetFirstVertex(0) + (end - structural.GetFirstVertex(0)) / 2 + new Vector3d(5, 0, 0));
            structural.AddLastVertex(0, end);
            tr.Commit();
        });

        Console.SetIn(new StringReader(block + "\n"));
        new Commands.Commands().FlipTags();

        d.Doc.LockAndDoTransaction("check", tr =>
        {
            var structural = leader(tr, LeaderPlanTypes.Structural);
            var electrical = leader(tr, LeaderPlanTypes.Electrical);
            Assert.Equal(2, structural.VerticesCount(0));
            // The electrical tag ends one unit along the block's back from the structural tag's end.
            Assert.Equal(1.0, electrical.GetLastVertex(0).DistanceTo(structural.GetLastVertex(0)), 6);
        });
    }

    [Fact]
    public void Without_TagSublineItems_an_accessory_gets_no_tag_of_its_own()
    {
        var d = new Drawing(AQ8StandIn.ProjectId);
        var accessory = d.Doc.LockAndDoTransaction("t", tr =>
        {
            var def = d.DefineBlock(tr, "Sink", 24, 20);
            d.InsertProduct(tr, def, new Point3d(0, 0, 0), "2");
            var pd = d.Data.GetProjectData(d.InsertProduct(tr, def, new Point3d(100, 0, 0), "2").ObjectId.Handle.Value);
            pd.IsAccessory = true;
            d.Data.ProjectDataDictionary.SetValue(d.Doc, pd.Handle, pd, tr);
            tr.Commit();
            return pd.Handle;
        });
        Assert.False(d.Settings.PlanSettings[LeaderPlanTypes.Structural].TagSublineItems);

        new Commands.Commands().AutoTag();

        Assert.Single(Leaders(d));
        Assert.Empty(d.Data.GetAllLeaderDataForBlock(accessory));
    }

    [Fact]
    public void The_tagger_s_geometry_reads_directions_angles_and_crossing_boxes_right()
    {
        Assert.True(new Vector3d(-1, 0, 0).IsLeft());
        Assert.False(new Vector3d(1, 0, 0).IsLeft());
        Assert.Equal(3 * Math.PI / 4, new Line3d(Point3d.Origin, new Vector3d(-1, 1, 0)).Angle().Value, 9);
        Assert.True(new Extents3d(new Point3d(0, 4, 0), new Point3d(10, 6, 0)).Overlaps(new Extents3d(new Point3d(4, 0, 0), new Point3d(6, 10, 0))));
    }
}
