/*
 * Draws a small electrical schedule in a fresh test drawing through the two DynamicScheduleGen
 * steps a schedule request takes, then reads the table's cells row by row. Draw takes the first
 * subtable in priority order and sets whether the item number column repeats. It then adjusts the
 * data to the settings and generates the table on the schedule layer, in one committed
 * transaction. The last test reads column settings back from a hand-built table that has only a
 * header row.
 */
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Lib;
using FENVALIN.Settings;
using Shared.Cad;

namespace FENVALIN.Tests;

/// <summary>
/// The DRAW_SCHEDULE work (Commands.ScheduleRequest DrawScheduleRequest.Draw, called by ipc_DrawNewSchedule) names AQDMessageBox
/// and runs on the WPF dispatcher, so it can't run here; the tests call the two DynamicScheduleGen
/// steps it takes for each subtable.
/// </summary>
[Collection("drawing")]
public class DynamicScheduleGenTests
{
    /// <summary>
    /// The schedule AQ8 sends, drawn as DrawScheduleRequest.Draw draws each subtable; the table is placed at the
    /// point typed.
    /// </summary>
    static Table Draw(Drawing d, UtilityScheduleRequestData schedule, bool repeatItemNumberColumn)
    {
        // The insertion point is typed through Console.In, so it is queued before the table is
        // generated.
        Console.SetIn(new StringReader("10,10\n"));
        return d.Doc.LockAndDoTransaction("schedule", tr =>
        {
            var typeSettings = d.Settings.NewScheduleSettings.GetSettings(schedule.Type, d.Doc.IsMetric());
            var sub = typeSettings.SubtableSettings.PriorityOrder().First();
            // This is set on the subtable object that both steps below receive, so both see the
            // same choice.
            sub.RepeatItemNumberColumn = repeatItemNumberColumn;
            var e = new DrawScheduleEventArgs { ScheduleData = schedule };
            var usrd = DynamicScheduleGen.GetSettingsAdjustedScheduleData(e, schedule.Values, sub, d.Settings);
            // The layer is the drawing's schedule layer for this type, or the default one created
            // when it is missing.
            var layer = d.Settings.LayerSettings.GetLayerOrCreateDefault(d.Doc, d.Settings.LayerSettings.GetScheduleLayer(schedule.Type), d.Settings.LayerSettings.GetDefaultScheduleLayer(schedule.Type), tr);
            var table = DynamicScheduleGen.GenerateTable(layer, usrd, d.Data, d.Settings, sub, d.Doc, tr);
            tr.Commit();
            return table;
        });
    }

    /// <summary>
    /// Two items with three columns; an itemNumberColumn of 1 points at ITEM, so its values "1" and
    /// "2" are the ones repeated.
    /// </summary>
    static UtilityScheduleRequestData Schedule(int? itemNumberColumn) => new()
    {
        Type = ScheduleType.Electrical,
        Title = "Electrical schedule",
        ItemNumberColumn = itemNumberColumn,
        Columns = new List<ScheduleColumns>
        {
            new() { OriginalHeader = "DESCRIPTION", Header = "Description" },
            new() { OriginalHeader = "ITEM", Header = "Item" },
            new() { OriginalHeader = "VOLTS", Header = "Volts" },
        },
        Values = new[] { new[] { "Reach-in refrigerator", "1", "120" }, new[] { "Hand sink", "2", "" } },
    };

    /// <summary>
    /// Row 0 is the title, row 1 the headers, and each later row one item.
    /// </summary>
    static string[] Row(Table t, int row) => Enumerable.Range(0, t.Columns.Count).Select(c => t.Cells[row, c].TextString).ToArray();

    [Fact]
    public void Table_has_a_title_a_header_and_a_row_per_item_with_the_item_number_column_repeated_though_not_first()
    {
        var d = new Drawing();
        var t = Draw(d, Schedule(1), true);

        Assert.False(t.ObjectId.IsNull);
        // Four rows: a title, a header and one row for each of the two items (1 + 1 + 2).
        Assert.Equal(4, t.Rows.Count);
        Assert.Equal("Electrical schedule", t.Cells[0, 0].TextString);
        Assert.Equal(new[] { "Description", "Item", "Volts", "Item" }, Row(t, 1));
        Assert.Equal(new[] { "Reach-in refrigerator", "1", "120", "1" }, Row(t, 2));
        Assert.Equal(new[] { "Hand sink", "2", "", "2" }, Row(t, 3));
    }

    [Fact]
    public void Without_an_item_number_column_nothing_is_repeated()
    {
        var d = new Drawing();
        var t = Draw(d, Schedule(null), true);

        Assert.Equal(new[] { "Description", "Item", "Volts" }, Row(t, 1));
        Assert.Equal(new[] { "Reach-in refrigerator", "1", "120" }, Row(t, 2));
    }

    [Fact]
    public void A_table_without_a_title_row_still_gives_its_columns_to_the_settings_read_from_it()
    {
        var d = new Drawing();
        var settings = new BRANONOAdvancedScheduleStyleSettings();
        d.Doc.LockAndDoTransaction("read", tr =>
        {
            var t = new Table();
            // Two columns and a single row styled as a header, so there is no title row above it.
            t.InsertColumns(0, 2, 2);
            t.InsertRows(0, 1, 2);
            t.Rows[0].Style = "_HEADER";
            t.Cells[0, 0].TextString = "Item";
            t.Cells[0, 1].TextString = "Volts";
            settings.Initialize(t, ScheduleType.Electrical, tr, d.Doc);
        });
        Assert.Equal(new[] { "Item", "Volts" }, settings.ColumnSettings.Select(c => c.HeaderText));
    }
}
