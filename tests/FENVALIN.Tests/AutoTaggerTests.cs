using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using Shared.Cad;

namespace FENVALIN.Tests;

[Collection("drawing")]
public class AutoTaggerTests
{
    static List<MLeader> Leaders(Drawing d, Transaction tr) => d.Doc.GetMLeaders(tr).ToList();

    /// <summary>
    /// What ApplyAdvancedTags does for one plan type; the callback writes the tag text from the
    /// plan settings, as its UpdateMtagText does.
    /// </summary>
    internal static void AutoTag(Drawing d, LeaderPlanTypes plan, Transaction tr, List<LineItemUtils> utils = null)
    {
        var planSettings = d.Settings.PlanSettings[plan];
        var structuralLayer = d.Doc.GetLayerId(d.Settings.PlanSettings[LeaderPlanTypes.Structural].LeaderLayerName, tr, () => CadUtil.GetDefaultStructureLeaderLayer(d.Doc.Database, tr));
        var tagger = new AutoTagger(d.Doc, planSettings, d.Data, structuralLayer, d.Settings.LayerSettings.GetWallLayerIds(d.Doc, tr), tr);
        if (utils != null)
            tagger.LineItemUtils = utils;
        tagger.AdvancedTagAQBlocks(plan.IsIn(LeaderPlanTypes.Structural, LeaderPlanTypes.Elevation, LeaderPlanTypes.SideView), planSettings.AdvancedTagSettings,
            d.Data.AdvancedTagDataDictionary.ReadOnlyDictionary.Values.ToList(),
            (s, tag) => d.Settings.ConnectionSettings.ReadOnlyDictionary.Values.Where(p => !p.IsDeleted && p.DoesAttributeMatch(tag)),
            (ml, t) => ml.SetTagText(planSettings.GenerateTagText(d.Data.GetProjectDataForLeader(ml.ObjectId.ToHandle().Value)), t), tr);
    }

    /// <summary>
    /// The front is the block's own low-Y edge, turned with the block: the tag starts at its
    /// middle and leads away from the block.
    /// </summary>
    [Theory]
    [InlineData(0, 112, 50, 0, -1)]
    [InlineData(90, 100, 62, 1, 0)]
    public void Structural_plan_tags_each_block_once_from_its_front(double degrees, double x, double y, double outX, double outY)
    {
        var d = new Drawing();
        d.Doc.LockAndDoTransaction("t", tr =>
        {
            var def = d.DefineBlock(tr, "Sink", 24, 20);
            var br = d.InsertProduct(tr, def, new Point3d(100, 50, 0), "A1", GeometryUtils.ToRadian(degrees));

            AutoTag(d, LeaderPlanTypes.Structural, tr);

            var leader = Assert.Single(Leaders(d, tr));
            Assert.Equal("AQSL-PlanViewTag", leader.Layer);
            Assert.Equal("A1", leader.GetTagText(tr));
            var start = leader.GetFirstVertex(0);
            Assert.Equal(x, start.X, 6);
            Assert.Equal(y, start.Y, 6);
            var away = start.GetVectorTo(leader.GetLastVertex(0)).GetNormal();
            Assert.Equal(outX, away.X, 6);
            Assert.Equal(outY, away.Y, 6);
            var mld = d.Data.GetMLeaderData(leader.ObjectId.ToHandle().Value);
            Assert.Equal(LeaderPlanTypes.Structural, mld.LeaderPlanType);
            Assert.Equal(br.ObjectId.ToHandle(), d.Data.GetProjectDataForLeader(mld.Handle).Handle);

            AutoTag(d, LeaderPlanTypes.Structural, tr);
            Assert.Single(Leaders(d, tr));
            tr.Commit();
        });
    }

    [Fact]
    public void Elevation_plan_tags_only_elevation_blocks_from_their_top()
    {
        var d = new Drawing();
        d.Doc.LockAndDoTransaction("t", tr =>
        {
            var def = d.DefineBlock(tr, "SinkFront", 24, 36);
            d.InsertProduct(tr, def, new Point3d(0, 0, 0), "A1");
            d.InsertProduct(tr, def, new Point3d(100, 0, 0), "A2", type: DrawingType.CadElevation);

            AutoTag(d, LeaderPlanTypes.Elevation, tr);

            var leader = Assert.Single(Leaders(d, tr));
            Assert.Equal("AQSL-ElevationTag", leader.Layer);
            Assert.Equal(d.Settings.PlanSettings[LeaderPlanTypes.Elevation].GenerateTagText(d.Data.GetProjectData(d.Data.GetProjectDataForLeader(leader.ObjectId.ToHandle().Value).Handle)), leader.GetTagText(tr));
            Assert.Equal(new Point3d(112, 36, 0), leader.GetFirstVertex(0));
            Assert.True(leader.GetLastVertex(0).Y > 36);
            tr.Commit();
        });
    }

    [Fact]
    public void Electrical_symbols_of_one_block_do_not_overlap()
    {
        var d = new Drawing();
        d.Doc.LockAndDoTransaction("t", tr =>
        {
            // The symbol the electrical connection places, a unit square about its insertion point.
            var symbol = d.DefineBlock(tr, "AQSL-EDR", 1, 1);
            var def = d.DefineBlock(tr, "Range", 30, 30);
            var br = d.InsertProduct(tr, def, new Point3d(0, 0, 0), "A1");
            var pd = d.Data.GetProjectData(br.ObjectId.ToHandle().Value);
            var utils = new List<LineItemUtils> { new() { SubLineItemId = pd.SubLineItemId, Electricals = { new ElectricalUtil { ElectricalType = "Cord & Plug", ElectricalCount = 2 } } } };

            AutoTag(d, LeaderPlanTypes.Electrical, tr, utils);

            var symbols = d.Doc.GetBlockReferences(tr).Where(p => p.BlockTableRecord == symbol).ToList();
            Assert.Equal(2, symbols.Count);
            Assert.False(symbols[0].GeometricExtents.Overlaps(symbols[1].GeometricExtents));
            tr.Commit();
        });
    }

    [Fact]
    public void Flipping_a_block_moves_its_tag_to_the_back()
    {
        var d = new Drawing();
        d.Doc.LockAndDoTransaction("t", tr =>
        {
            var def = d.DefineBlock(tr, "Sink", 24, 20);
            var br = d.InsertProduct(tr, def, new Point3d(100, 50, 0), "A1");
            AutoTag(d, LeaderPlanTypes.Structural, tr);

            CadUtil.FlipTags(d.Doc, d.Settings, d.Data, new List<ObjectId> { br.ObjectId }, tr);

            var leader = Assert.Single(Leaders(d, tr));
            Assert.Equal(new Point3d(112, 70, 0), leader.GetFirstVertex(0));
            Assert.True(leader.GetLastVertex(0).Y > 70);
            Assert.Equal(TagLocation.Back, d.Data.GetMLeaderData(leader.ObjectId.ToHandle().Value).TagDirection);
            tr.Commit();
        });
    }
}
