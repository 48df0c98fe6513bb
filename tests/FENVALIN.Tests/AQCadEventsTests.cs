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
}
