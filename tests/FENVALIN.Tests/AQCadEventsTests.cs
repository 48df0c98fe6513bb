using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.Lib;

namespace FENVALIN.Tests;

[Collection("AQ8")]
public class AQCadEventsTests
{
    [Fact]
    public void A_users_erase_is_reported_when_the_command_ends_but_renumbering_is_not()
    {
        var d = new Drawing();
        var leaders = RenumbererTests.TaggedProducts(d);
        var events = AQCadEvents.GetAQCadEvents(d.Doc, d.Data.BRANONODrawingId);
        var reports = new List<AQCadDrawingItemChangeEventArgs>();
        events.DrawingItemsChanged += (s, e) => reports.Add(e);
        // The erase targets the product block that the first leader tags, which is found through
        // that leader's project data, not the leader itself.
        var block = d.Data.GetProjectDataForLeader(leaders[0].ObjectId.ToHandle().Value).Handle;

        d.Doc.StandInRunCommand("ERASE", () => d.Doc.LockAndDoTransaction("erase", tr =>
        {
            tr.GetObject(block.ToObjectId(d.Doc), OpenMode.ForWrite).Erase();
            tr.Commit();
        }));
        d.Doc.StandInRunCommand("AQSL-NewNum", () => RenumbererTests.Renumber(d, leaders[1].ObjectId.Handle.ToString(), ""));

        var report = Assert.Single(reports);
        Assert.Equal(new[] { block }, report.RemovedHandles);
        Assert.Empty(report.RenumberedHandles);
    }

    [Fact]
    public void A_substitute_asked_for_while_the_last_one_completes_replaces_the_queued_one_and_runs_once()
    {
        var doc = new Drawing().Doc;
        int queued = 0, newest = 0;
        // When the first substitute runs, it queues a second one. Asking for newest before the
        // next AQSL-CS-STARTED replaces that queued one, so queued stays 0 and newest reaches 1.
        doc.ExecuteCommandSubstitute(() => doc.ExecuteCommandSubstitute(() => queued++));
        doc.StandInRunCommand("AQSL-CS-STARTED", () => { });
        doc.ExecuteCommandSubstitute(() => newest++);
        doc.StandInRunCommand("AQSL-CS-COMPLETED", () => { });
        doc.StandInRunCommand("AQSL-CS-STARTED", () => { });

        Assert.Equal(0, queued);
        Assert.Equal(1, newest);
    }
}
