using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.AQ8;
using FENVALIN.Data;
using FENVALIN.Lib;
using Shared.Cad;

namespace FENVALIN.Tests;

/// <summary>
/// AQSL-NewNum and the AQSL-NextNum it queues, run as AutoCAD runs them, on products tagged by
/// AQSL-AutoTag.
/// </summary>
[Collection("AQ8")]
public class RenumbererTests
{
    /// <summary>
    /// Three products numbered 1 to 3, in a drawing linked to the example project, each with the
    /// structural tag AQSL-AutoTag gives it; returns the tags from left to right. Unless linked,
    /// the drawing is unlinked again afterwards.
    /// </summary>
    internal static List<MLeader> TaggedProducts(Drawing d, Guid? thirdSubLineItem = null, bool linked = false)
    {
        d.Doc.LockAndDoTransaction("t", tr =>
        {
            var def = d.DefineBlock(tr, "Sink", 24, 20);
            for (int i = 1; i <= 3; i++)
                d.InsertProduct(tr, def, new Point3d(100 * i, 0, 0), $"{i}", subLineItemId: i == 3 ? thirdSubLineItem : null);
            d.Data.SetProjectId(d.Doc, AQ8StandIn.ProjectId, tr);
            tr.Commit();
        });
        new Commands.Commands().AutoTag();
        return d.Doc.LockAndDoTransaction("t", tr =>
        {
            if (!linked)
                d.Data.SetProjectId(d.Doc, null, tr);
            var leaders = d.Doc.GetMLeaders(tr).OrderBy(p => p.GetFirstVertex(0).X).ToList();
            tr.Commit();
            return leaders;
        });
    }

    /// <summary>
    /// AQSL-NewNum, then each AQSL-NextNum it queues, the answers typed in turn.
    /// </summary>
    internal static void Renumber(Drawing d, params string[] answers)
    {
        Console.SetIn(new StringReader(string.Join("\n", answers) + "\n"));
        new Commands.Commands().NewNum();
        while (d.Doc.StandInTakeQueuedString() == "AQSL-NextNum ")
            new Commands.Commands().NextNum();
    }

    [Fact]
    public void Picked_leaders_are_numbered_in_turn_and_the_keywords_change_the_number()
    {
        var d = new Drawing();
        var leaders = TaggedProducts(d);
        string h(int i) => leaders[i].ObjectId.Handle.ToString();

        Renumber(d,
            h(2),                 // AQSL-NewNum: next after the highest number, 4
            h(0),                 // each AQSL-NextNum goes on in that series: 5
            "Change", "10", h(1), // 10
            "Repeat", h(0),       // 10 again
            "New", "B1", h(2),    // B1
            h(1),                 // B2
            "");

        d.Doc.LockAndDoTransaction("check", tr =>
        {
            Assert.Equal(new[] { "10", "B2", "B1" }, leaders.Select(p => p.GetTagText(tr)));
            Assert.Equal(new[] { "10", "B2", "B1" }, leaders.Select(p => d.Data.GetProjectDataForLeader(p.ObjectId.ToHandle().Value).LineItemNumber));
        });
    }

    [Fact]
    public void A_leader_whose_block_data_is_gone_is_not_numbered()
    {
        var d = new Drawing();
        var leaders = TaggedProducts(d);
        // The first product's data is cleared, as when its block is relinked; its tag stays.
        d.Data.RemoveKey(d.Data.GetLinkedBlocksOrLeaders(leaders[0].ObjectId.Handle.Value, BlockLeaderLinkType.LeaderHandleToBlocks).Single());

        Renumber(d, leaders[0].ObjectId.Handle.ToString(), leaders[1].ObjectId.Handle.ToString(), "");

        d.Doc.LockAndDoTransaction("check", tr => Assert.Equal(new[] { "1", "4", "3" }, leaders.Select(p => p.GetTagText(tr))));
    }

    [Fact]
    public void Picking_an_untagged_block_tags_and_numbers_it()
    {
        var d = new Drawing();
        var br = d.Doc.LockAndDoTransaction("t", tr =>
        {
            var def = d.DefineBlock(tr, "Sink", 24, 20);
            var br = d.InsertProduct(tr, def, new Point3d(0, 0, 0), "7");
            // A product with no number yet must not stop the numbering.
            d.InsertProduct(tr, def, new Point3d(100, 0, 0), null);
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
public class RenumbererWithProjectTests
{
    static readonly Guid Oven = Guid.Parse("21111111-0000-4000-8000-000000000004");
    readonly ToAQ8IPC ipc = ToAQ8IPC.GetInstance();

    /// <summary>
    /// Renumbers the oven (item 3 of the example project, the third product here) in a drawing
    /// linked to the project, after the keywords typed, with the given spare added to the project
    /// first; returns the project's line items, and restores the project whatever happens.
    /// </summary>
    List<LineItemDetails> RenumberTheOven(string spare, params string[] keywords)
    {
        var oven = ipc.GetLineItemDetails(AQ8StandIn.ProjectId).Single(p => p.SubLineItemId == Oven);
        try
        {
            if (spare != null)
                ipc.AddSpare(AQ8StandIn.ProjectId, spare);
            var d = new Drawing();
            var leaders = RenumbererTests.TaggedProducts(d, oven.SubLineItemId, true);
            RenumbererTests.Renumber(d, [.. keywords, leaders[2].ObjectId.Handle.ToString(), ""]);
            return ipc.GetLineItemDetails(AQ8StandIn.ProjectId);
        }
        finally
        {
            foreach (var item in ipc.GetLineItemDetails(AQ8StandIn.ProjectId).Where(p => p.IsSpare))
                ipc.RemoveLineItem(AQ8StandIn.ProjectId, item.SubLineItemId);
            ipc.UpdateLineItem(oven);
        }
    }

    [Fact]
    public void Spare_goes_to_the_project_and_a_renumbered_item_is_renamed_there()
    {
        var items = RenumberTheOven(null, "Spare", "S7");
        Assert.True(items.Single(p => p.LineItemNumber == "S7").IsSpare);
        Assert.Equal("4", items.Single(p => p.SubLineItemId == Oven).LineItemNumber);
    }

    [Fact]
    public void A_spare_holding_the_typed_number_is_removed_from_the_project()
    {
        var items = RenumberTheOven("S7", "Change", "S7");
        Assert.DoesNotContain(items, p => p.IsSpare);
        Assert.Equal("S7", items.Single(p => p.SubLineItemId == Oven).LineItemNumber);
    }
}
