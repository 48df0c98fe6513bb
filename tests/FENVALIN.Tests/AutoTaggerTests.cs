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
        // The block is 24 wide, inserted at x 100, so the middle of its front edge is x = 100 + 24
        // / 2 = 112, at the insertion's Y of 50.
        Assert.Equal(new Point3d(112, 50, 0), start);
        // The leader runs straight toward -Y, away from the block that lies above its front edge.
        Assert.Equal(new Vector3d(0, -1, 0), start.GetVectorTo(leader.GetLastVertex(0)).GetNormal());
        var mld = d.Data.GetMLeaderData(leader.ObjectId.ToHandle().Value);
        Assert.Equal(LeaderPlanTypes.Structural, mld.LeaderPlanType);
        Assert.Equal(br.ObjectId.ToHandle(), d.Data.GetProjectDataForLeader(mld.Handle).Handle);

        // AQSL-InsertTags tags the visible plan again: the block keeps its one tag.
        new Commands.Commands().InsertTags();
        // A second tagging pass over the same plan adds no leader for a block that already has
        // one.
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
            // Only this insert is marked as an elevation drawing; the one at the origin must stay
            // untagged.
            d.InsertProduct(tr, def, new Point3d(100, 0, 0), "A2", type: DrawingType.CadElevation);
            tr.Commit();
        });

        new Commands.Commands().AutoTagElevation();

        var leader = Assert.Single(Leaders(d));
        Assert.Equal("AQSL-ElevationTag", leader.Layer);
        // 100 + 24 / 2 = 112 across, and 36 is the top of the 36-high block.
        Assert.Equal(new Point3d(112, 36, 0), leader.GetFirstVertex(0));
        // The leader points upward, away from the top edge.
        Assert.True(leader.GetLastVertex(0).Y > 36);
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
        // The two connection symbols, each a unit square, must be placed apart from each other.
        Assert.False(symbols[0].GeometricExtents.Overlaps(symbols[1].GeometricExtents));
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
        // Precondition of this test: the default structural settings do not tag sub-line items.
        Assert.False(d.Settings.PlanSettings[LeaderPlanTypes.Structural].TagSublineItems);

        new Commands.Commands().AutoTag();

        Assert.Single(Leaders(d));
        // The accessory has no tag of its own; the only leader belongs to the other sink.
        Assert.Empty(d.Data.GetAllLeaderDataForBlock(accessory));
    }

    [Fact]
    public void The_tagger_s_geometry_reads_directions_angles_and_crossing_boxes_right()
    {
        Assert.True(new Vector3d(-1, 0, 0).IsLeft());
        Assert.False(new Vector3d(1, 0, 0).IsLeft());
        // A direction of (-1, 1) lies at 135 degrees, which is 3π/4; the comparison uses 9 decimal
        // places.
        Assert.Equal(3 * Math.PI / 4, new Line3d(Point3d.Origin, new Vector3d(-1, 1, 0)).Angle().Value, 9);
        // A flat strip and a tall strip that cross overlap even though neither holds a corner of
        // the other.
        Assert.True(new Extents3d(new Point3d(0, 4, 0), new Point3d(10, 6, 0)).Overlaps(new Extents3d(new Point3d(4, 0, 0), new Point3d(6, 10, 0))));
    }
}
