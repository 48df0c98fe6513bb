using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Lib;
using Shared.Cad;

namespace FENVALIN.Tests;

[Collection("drawing")]
public class DynamicScheduleGenTests
{
    /// <summary>
    /// The schedule AQ8 sends, drawn as the DRAW_SCHEDULE work (Commands.13 ph.ccw) draws each
    /// subtable; the table is placed at the point typed.
    /// </summary>
    static Table Draw(Drawing d, UtilityScheduleRequestData schedule, bool repeatItemNumberColumn)
    {
        Console.SetIn(new StringReader("10,10\n"));
        return d.Doc.LockAndDoTransaction("schedule", tr =>
        {
            var typeSettings = d.Settings.NewScheduleSettings.GetSettings(schedule.Type, d.Doc.IsMetric());
            var sub = typeSettings.SubtableSettings.PriorityOrder().First();
            sub.RepeatItemNumberColumn = repeatItemNumberColumn;
            var e = new DrawScheduleEventArgs { ScheduleData = schedule };
            var usrd = DynamicScheduleGen.GetSettingsAdjustedScheduleData(e, schedule.Values, sub, d.Settings);
            var layer = d.Settings.LayerSettings.GetLayerOrCreateDefault(d.Doc, d.Settings.LayerSettings.GetScheduleLayer(schedule.Type), d.Settings.LayerSettings.GetDefaultscheduleLayer(schedule.Type), tr);
            var table = DynamicScheduleGen.GenerateTable(layer, usrd, d.Data, d.Settings, sub, d.Doc, tr);
            tr.Commit();
            return table;
        });
    }

    static UtilityScheduleRequestData Schedule(int? itemNumberColumn) => new()
    {
        Type = ScheduleType.Electrical,
        Title = "Electrical schedule",
        ItemNumberColumn = itemNumberColumn,
        Columns = new List<ScheduleColumns>
        {
            new() { OriginalHeader = "ITEM", Header = "Item" },
            new() { OriginalHeader = "DESCRIPTION", Header = "Description" },
            new() { OriginalHeader = "VOLTS", Header = "Volts" },
        },
        Values = new[] { new[] { "1", "Reach-in refrigerator", "120" }, new[] { "2", "Hand sink", "" } },
    };

    static string[] Row(Table t, int row) => Enumerable.Range(0, t.Columns.Count).Select(c => t.Cells[row, c].TextString).ToArray();

    [Fact]
    public void Table_has_a_title_a_header_and_a_row_per_item_with_the_item_number_repeated()
    {
        var d = new Drawing();
        var t = Draw(d, Schedule(0), true);

        Assert.False(t.ObjectId.IsNull);
        Assert.Equal(4, t.Rows.Count);
        Assert.Equal("Electrical schedule", t.Cells[0, 0].TextString);
        Assert.Equal(new[] { "Item", "Description", "Volts", "Item" }, Row(t, 1));
        Assert.Equal(new[] { "1", "Reach-in refrigerator", "120", "1" }, Row(t, 2));
        Assert.Equal(new[] { "2", "Hand sink", "", "2" }, Row(t, 3));
    }

    [Fact]
    public void Without_an_item_number_column_nothing_is_repeated()
    {
        var d = new Drawing();
        var t = Draw(d, Schedule(null), true);

        Assert.Equal(new[] { "Item", "Description", "Volts" }, Row(t, 1));
        Assert.Equal(new[] { "1", "Reach-in refrigerator", "120" }, Row(t, 2));
    }
}
