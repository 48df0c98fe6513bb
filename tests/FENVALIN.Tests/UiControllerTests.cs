using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using FENVALIN.UI;
using FENVALIN.UI.ScheduleTables;
using Shared.Cad;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FENVALIN.Tests;

/// <summary>
/// The parts of the UI jobs that run without WPF: the Z axis and options windows' controllers and the ribbon.
/// The windows and controls themselves (ZAxisEditWindow, OptionsWindow with its LayerSettingsControl,
/// ProjectDataEdit) are WPF types and can't run here, nor can the ribbon timer's stages, which run on the
/// WPF dispatcher: the tests call the controllers as the windows do and do the timer's stages themselves.
/// </summary>
public class UiControllerTests
{
    static Tuple<long, BRANONOProjectData, BRANONOBlockData, BlockReference> Block(long handle, Guid product, string item, double z) =>
        Tuple.Create(handle, new BRANONOProjectData { LineItemNumber = item }, new BRANONOBlockData { ProductId = product },
            new BlockReference(new Point3d(1, 2, z), ObjectId.Null));

    [Fact]
    public void Z_axis_group_row_expands_into_its_members_and_gives_its_height_to_all()
    {
        var product = Guid.NewGuid();
        var view = new ZAxisDatasource();
        view.CreateDataView(new() { Block(10, product, "1", 36), Block(11, product, "2", 36), Block(12, Guid.NewGuid(), "3", 0) });
        var group = view.Dataset.Single(p => p.IsGroupedLineitem);
        long[] Shown() { view.RefreshView(); return view.Dataset.Select(p => p.BlockHandle).ToArray(); }

        Assert.Equal(new[] { group.BlockHandle, 12 }, Shown());
        view.ExpandRow(group, true);
        Assert.Equal(new long[] { 10, 11, 12 }, Shown());
        view.ExpandRow(view.Dataset.First(), false);
        Assert.Equal(new[] { group.BlockHandle, 12 }, Shown());

        group.ZValueString = "3'6\"";
        Assert.Equal(new Dictionary<long, double> { [10] = 3.5, [11] = 3.5 }, view.GetResults());
    }

    [Fact]
    public void Line_items_give_one_tag_description_per_product_and_edits_are_saved()
    {
        var doc = AcApp.DocumentManager.MdiActiveDocument;
        using var tr = doc.TransactionManager.StartTransaction();
        var data = new BRANONODrawingData { BRANONODrawingId = Guid.NewGuid() };
        Guid sink = Guid.NewGuid(), table = Guid.NewGuid();
        var items = new List<LineItemFullDetails>
        {
            new() { ProdPkey = sink, LineItemNumber = "1", IsAccessory = false, Category = "Sink" },
            new() { ProdPkey = sink, LineItemNumber = "2", IsAccessory = true, Category = "Sink" },
            new() { SubLineItemId = table, LineItemNumber = "3", IsAccessory = false, Category = "Table" },
            new() { LineItemNumber = "4", IsAccessory = true, Category = "Faucet" },
        };
        var controller = new ProjectDataEditController();
        controller.Init(data, new BRANONODrawingSettings(), items, doc, tr);

        var descriptions = data.ProductDescriptionDictionary;
        Assert.Equal(new[] { sink, table }, controller.TagDataSource.Select(p => p.Key).OrderBy(p => p == table));
        Assert.Equal(("1,2(*)", "Sink"), (descriptions[sink].ItemNumbers, descriptions[sink].DisplayDescription));
        Assert.Equal("3", descriptions[table].ItemNumbers);

        controller.TagDataSource.Single(p => p.Key == sink).Description = "Hand sink";
        controller.Save();
        Assert.Equal("Hand sink", descriptions[sink].DisplayDescription);
    }

    [Fact]
    public void A_row_pinned_to_a_subtable_leaves_the_main_table_until_unpinned()
    {
        var data = new BRANONODrawingData();
        var schedule = new BRANONOAdvancedScheduleTypeSettings(ScheduleType.Electrical, false, false);
        var main = new BRANONOAdvancedScheduleSubtableSettings(false);
        var second = main.CreateCloneTable(1);
        schedule.SubtableSettings.AddRange(new[] { main, second });
        string[] headers = { "Item", "Model" };
        string[][] values = { new[] { "1", "A" }, new[] { "2", "B" } };
        var rows = () => new BRANONOAdvancedScheduleSettings().GetSubTableDataRows(data, schedule, headers, values);

        data.AddPinnedRow(second.SubtableId, new ScheduleDataRowWrapper(false, values[1]).ToPinnedRow(headers));
        Assert.Equal(new[] { "1" }, rows()[main.SubtableId].Select(p => p.Item2[0]));
        Assert.True(rows()[second.SubtableId].Single().Item1);

        data.RemovePinnedRow(second.SubtableId, new ScheduleDataRowWrapper(true, values[1]).ToPinnedRow(headers));
        Assert.Equal(new[] { "1", "2" }, rows()[main.SubtableId].Select(p => p.Item2[0]));
    }

    [Fact]
    public void A_metric_subtable_s_clone_is_metric_and_keeps_its_group_header_style()
    {
        var main = new BRANONOAdvancedScheduleSubtableSettings(true);
        main.StyleSettings.GroupHeaderSettings.RowHeight = 12;
        var clone = main.CreateCloneTable(1);
        Assert.True(clone.IsMetric);
        Assert.Equal(12, clone.StyleSettings.GroupHeaderSettings.RowHeight);
    }

    [Fact]
    public void A_layer_changed_on_the_options_layer_tab_reaches_the_drawings_settings()
    {
        var d = new Drawing();
        d.Doc.LockAndDoTransaction("options", tr =>
        {
            var controller = new SettingsEditController();
            // Init's last step, the schedule tab's controller, names WPF types further in and throws
            // here; the layer tab's lists are made before it.
            try { controller.Init(d.Doc, d.Data.BRANONODrawingId, d.Settings, d.Data, tr, false); }
            catch (FileNotFoundException) { }
            // The plan tab's second row, the tag layer, as its combo box sets it; then OK.
            controller.PlanLayers[1].LayerName = "MY-TAGS";
            controller.Commit();
            tr.Commit();
        });

        var reopened = new BRANONODrawingSettings();
        d.Doc.LockAndDoTransaction("reopen", tr => reopened.Init(d.Doc, d.Data.BRANONODrawingId, true, tr));
        Assert.Equal("MY-TAGS", reopened.PlanSettings[LeaderPlanTypes.Structural].LeaderLayerName);
    }

    [Fact]
    public void LoadGui_without_a_licence_shows_only_the_AQ_panel_and_enables_by_the_drawings_link()
    {
        // CUIRibbon copies its cuix and registers it on the WPF dispatcher, absent here: do those two
        // stages, then the plug-in merges the tab and sets the buttons when a drawing is activated.
        var cuix = Path.Combine(Path.GetTempPath(), "FENVALIN.Tests", "AQD.cuix");
        Directory.CreateDirectory(Path.GetDirectoryName(cuix));
        using (var resource = typeof(CUIRibbon).Assembly.GetManifestResourceStream("GARVEDOR.Media.AQD.cuix"))
        using (var file = File.Create(cuix))
            resource.CopyTo(file);
        var main = new CustomizationSection($"{AcApp.GetSystemVariable("MENUNAME")}.cuix");
        main.AddPartialMenu(cuix);
        main.Save();

        CUIRibbon.Instance.LoadRibbons();
        var d = new Drawing();
        d.Doc.LockAndDoTransaction("link", tr => { d.Data.SetProjectId(d.Doc, Guid.NewGuid(), tr); tr.Commit(); });
        new Commands.Commands().LoadGui();

        var tab = Autodesk.Windows.ComponentManager.Ribbon.Tabs.Single(p => p.Id == "RBNU_210_C1CD5");
        Assert.Equal(new[] { "RBNU_210_C4ABE" }, tab.Panels.Where(p => p.IsVisible).Select(p => p.Source.Id));
        var open = tab.Panels[0].Source.Items.Single(p => p.Id == "btnAQ");
        Assert.Equal(("Open FenviVia", "Open FenviVia to activate features"), (open.Text, open.ToolTip));
        Assert.Equal("AQSL-AQ", ((Autodesk.Windows.RibbonButton)open).CommandParameter.ToString().Trim());
        // The update button is set last: hidden means every button the plug-in looks up was found.
        Assert.False(tab.Panels.Single(p => p.Source.Id == "RBNU_210_6A7ED").Source.Items.Single(p => p.Id == "btnUpdate").IsVisible);
        // The link check: the drawing, linked after it was activated, enables syncing with its project.
        Assert.True(tab.Panels.Single(p => p.Source.Id == "RBNU_210_9493C").Source.Items.Single(p => p.Id == "btnSyncProject").IsEnabled);
    }

    /// <summary>Load Defaults of the text-size dialog (TextSizeControl, WPF) in a metric drawing.</summary>
    [Fact]
    public void Text_size_defaults_of_a_metric_drawing_are_in_millimetres()
    {
        var sizes = new UI.ScheduleSettings.TextSizeWrapper(true) { Title = 7, Data = 5 };
        sizes.SetDefaults();
        Assert.Equal(new[] { 150, 100, 100, 100.0 }, new[] { sizes.Title, sizes.Group, sizes.Column, sizes.Data });
    }
}
