using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.AQ8;
using FENVALIN.Lib;

namespace FENVALIN.Tests;

[Collection("drawing")]
public class RenumbererTests
{
    /// <summary>
    /// Three products numbered 1 to 3, each with its structural tag; returns the tags' handles.
    /// </summary>
    internal static List<MLeader> TaggedProducts(Drawing d, Guid? thirdSubLineItem = null)
    {
        return d.Doc.LockAndDoTransaction("t", tr =>
        {
            var def = d.DefineBlock(tr, "Sink", 24, 20);
            for (int i = 1; i <= 3; i++)
                d.InsertProduct(tr, def, new Point3d(100 * i, 0, 0), $"{i}", subLineItemId: i == 3 ? thirdSubLineItem : null);
            AutoTaggerTests.AutoTag(d, LeaderPlanTypes.Structural, tr);
            var leaders = d.Doc.GetMLeaders(tr).OrderBy(p => p.GetFirstVertex(0).X).ToList();
            tr.Commit();
            return leaders;
        });
    }

    /// <summary>
    /// AQSL-NewNum then AQSL-NextNum as the commands run them, the answers typed in turn.
    /// </summary>
    internal static List<bool> Renumber(Drawing d, params string[] answers)
    {
        Console.SetIn(new StringReader(string.Join("\n", answers) + "\n"));
        var results = new List<bool>();
        var next = true;
        for (int i = 0; next; i++)
        {
            next = d.Doc.LockAndDoTransaction("_NextNum", tr =>
            {
                var r = i == 0 ? Renumberer.Start(d.Doc, d.Settings, d.Data, tr) : Renumberer.Next(d.Doc, tr);
                d.Data.Save(d.Doc, tr);
                tr.Commit();
                return r;
            });
            results.Add(next);
        }
        return results;
    }

    [Fact]
    public void Picked_leaders_are_numbered_in_turn_and_the_keywords_change_the_number()
    {
        var d = new Drawing();
        var leaders = TaggedProducts(d);
        string h(int i) => leaders[i].ObjectId.Handle.ToString();

        var results = Renumber(d,
            h(2),                 // next after the highest number: 4
            h(0),                 // then 5
            "Change", "10", h(1), // 10
            "Repeat", h(0),       // 10 again
            "New", "B1", h(2),    // B1
            h(1),                 // B2
            "");

        Assert.Equal(new[] { true, true, true, true, true, true, false }, results);
        d.Doc.LockAndDoTransaction("check", tr =>
        {
            Assert.Equal(new[] { "10", "B2", "B1" }, leaders.Select(p => p.GetTagText(tr)));
            Assert.Equal(new[] { "10", "B2", "B1" }, leaders.Select(p => d.Data.GetProjectDataForLeader(p.ObjectId.ToHandle().Value).LineItemNumber));
        });
    }

    [Fact]
    public void Picking_an_untagged_block_tags_and_numbers_it()
    {
        var d = new Drawing();
        var br = d.Doc.LockAndDoTransaction("t", tr =>
        {
            var br = d.InsertProduct(tr, d.DefineBlock(tr, "Sink", 24, 20), new Point3d(0, 0, 0), "7");
            tr.Commit();
            return br;
        });

        Renumber(d, br.ObjectId.Handle.ToString(), "");

        d.Doc.LockAndDoTransaction("check", tr =>
        {
            var leader = Assert.Single(d.Doc.GetMLeaders(tr));
            Assert.Equal("8", leader.GetTagText(tr));
            Assert.Equal("8", d.Data.GetProjectData(br.ObjectId.ToHandle().Value).LineItemNumber);
        });
    }
}

[Collection("AQ8")]
public class RenumbererWithProjectTests(AQ8StandIn aq8)
{
    [Fact]
    public void Spare_goes_to_the_project_and_a_renumbered_item_is_renamed_there()
    {
        var ipc = ToAQ8IPC.GetInstance();
        var oven = ipc.GetLineItemDetails(AQ8StandIn.ProjectId).Single(p => p.LineItemNumber == "3");
        var d = new Drawing();
        var leaders = RenumbererTests.TaggedProducts(d, oven.SubLineItemId);
        d.Doc.LockAndDoTransaction("link", tr => { d.Doc.SetBRANONOProjectID(AQ8StandIn.ProjectId, tr); tr.Commit(); });

        RenumbererTests.Renumber(d, "Spare", "S7", leaders[2].ObjectId.Handle.ToString(), "");

        var items = ipc.GetLineItemDetails(AQ8StandIn.ProjectId);
        var spare = items.Single(p => p.LineItemNumber == "S7");
        Assert.True(spare.IsSpare);
        var renamed = items.Single(p => p.SubLineItemId == oven.SubLineItemId);
        Assert.Equal("4", renamed.LineItemNumber);

        ipc.RemoveLineItem(AQ8StandIn.ProjectId, spare.SubLineItemId);
        renamed.LineItemNumber = "3";
        ipc.UpdateLineItem(renamed);
    }
}
