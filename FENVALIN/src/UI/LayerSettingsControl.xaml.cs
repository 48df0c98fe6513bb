/*
 * Provides a WPF settings panel for an AutoCAD document, which binds each plan type's settings and
 * the miscellaneous and wall layer lists into item panels. Static accessors give bindings and
 * templates the controller's layer, connection, symbol and tag lists for a given plan type. The
 * constructor that takes a controller stores it in a static field shared by every instance, so all
 * lookups use the most recently supplied controller. The symbol buttons let the user pick a DWG
 * through the controller, record it as unsaved, refresh the controller's symbol settings and then
 * rebind so the panels show the change.
 */
using FENVALIN.Lib;
using FENVALIN.Settings;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FENVALIN.UI;
public partial class LayerSettingsControl : UserControl
{
    #region Constructors
    /// <summary>
    /// Static, so every instance and every static accessor reads whichever controller was passed in
    /// most recently.
    /// </summary>
    private static SettingsEditController? __controller;
    /// <summary>
    /// Builds a new list sorted by LayerName on every read, so callers never share the controller's
    /// own collection.
    /// </summary>
    public static List<LayerSelectionWrapper> LayerList => __controller.AllLayers.OrderBy(p => p.LayerName).ToList();

    public LayerSettingsControl()
    {
        InitializeComponent();
    }

    public LayerSettingsControl(SettingsEditController controller)
    : this()
    {
        __controller = controller;
        var converter = Resources["TagSizeTextConverter"] as TagSizeDisplayTextConverter;
        // Falls back to metric when there is no controller or no document.
        converter.IsMetric = __controller?.Doc?.IsMetric() ?? true;
        Databind();
    }

    #endregion

    #region "Public"

    /// <summary>
    /// Any plan type not listed, such as Structural, falls through to PlanLayers.
    /// </summary>
    public static List<LayerSelectionDatasource> GetLayerControls(LeaderPlanTypes plan)
    {
        return plan switch
        {
            LeaderPlanTypes.Conditions => __controller.ConditionsLayers,
            LeaderPlanTypes.Electrical => __controller.ElectricalLayers,
            LeaderPlanTypes.Elevation => __controller.ElevationLayers,
            LeaderPlanTypes.PlumbingMechanical => __controller.PlumbingLayers,
            LeaderPlanTypes.SideView => __controller.SideViewLayers,
            _ => __controller.PlanLayers,
        };
    }

    /// <summary>
    /// Only Conditions, Electrical and PlumbingMechanical have connection lists; every other plan
    /// type returns null.
    /// </summary>
    public static List<BRANONOConnectionSettings> GetConnectionSettings(LeaderPlanTypes plan)
    {
        return plan switch
        {
            LeaderPlanTypes.Conditions => __controller.ConditionsConnections,
            LeaderPlanTypes.Electrical => __controller.ElectricalConnections,
            LeaderPlanTypes.PlumbingMechanical => __controller.PlumbingConnections,
            _ => null,
        };
    }

    public static List<LayerSelectionDatasource> GetSymbolLayerSettings(string name)
    {
        // An unknown symbol name yields a new empty list instead of a missing-key exception.
        if (!__controller.SymbolLayers.ContainsKey(name))
            return Enumerable.Empty<LayerSelectionDatasource>().ToList();

        return __controller.SymbolLayers[name];
    }

    public static List<TagSizeWrapper> GetTagSizes()
    {
        return __controller.TagSizes;
    }

    public static List<TagSymbolWrapper> GetTagSymbols(LeaderPlanTypes plan)
    {
        return __controller.TagSymbols[plan];
    }

    public void Databind()
    {
        // Clearing first matters for the misc and wall panels, which may be given the same list
        // instance again; reassigning an identical ItemsSource would not regenerate their items.
        pnlConditions.ItemsSource = null;
        pnlElectrical.ItemsSource = null;
        pnlElevations.ItemsSource = null;
        pnlPlan.ItemsSource = null;
        pnlPlumbing.ItemsSource = null;
        pnlMisc.ItemsSource = null;
        pnlWallLayers.ItemsSource = null;

        // Each plan panel gets a one-element list, so its item template renders that plan's
        // settings exactly once.
        pnlConditions.ItemsSource = new List<BRANONOPlanSettings> { __controller.DrawingSettings.PlanSettings
            [LeaderPlanTypes.Conditions] };

        pnlElectrical.ItemsSource = new List<BRANONOPlanSettings> {
            __controller.DrawingSettings.PlanSettings[LeaderPlanTypes.Electrical] };

        pnlElevations.ItemsSource = new List<BRANONOPlanSettings> {
            __controller.DrawingSettings.PlanSettings[LeaderPlanTypes.Elevation] };

        // The general plan panel shows the Structural plan's settings.
        pnlPlan.ItemsSource = new List<BRANONOPlanSettings> {
            __controller.DrawingSettings.PlanSettings[LeaderPlanTypes.Structural] };

        pnlPlumbing.ItemsSource = new List<BRANONOPlanSettings> {
            __controller.DrawingSettings.PlanSettings[LeaderPlanTypes.PlumbingMechanical] };

        pnlSideView.ItemsSource = new List<BRANONOPlanSettings> {
            __controller.DrawingSettings.PlanSettings[LeaderPlanTypes.SideView] };

        pnlMisc.ItemsSource = __controller?.MiscellaneousLayers;

        pnlWallLayers.ItemsSource = __controller?.WallLayers;

    }

    #endregion

    private void btnChangeSymbol_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the row item; rows bound to anything other than
        // symbol settings are ignored.
        var symSetting = (sender as Button).DataContext as BRANONOSymbolSettings;
        if (symSetting != null)
        {
            var dwgFile = __controller.GetDWGFile(false);
            // A blank or non-existent path, such as a cancelled pick, leaves everything unchanged.
            if (!string.IsNullOrWhiteSpace(dwgFile) && File.Exists(dwgFile))
            {
                // Keyed by the settings object, so picking again for the same symbol replaces the
                // earlier pending file.
                __controller.UnsavedSymbols[symSetting] = dwgFile;
                symSetting.SetSymbol(__controller.Doc, __controller.Tr,
                    dwgFile);
                __controller.RefreshSymbolSettings();
                Databind();
            }
        }
    }

    private void btnDeleteSymbol_Click(object sender, RoutedEventArgs e)
    {
        var symSetting = (sender as Button).DataContext as BRANONOSymbolSettings;
        if (symSetting != null)
        {
            // Only flags the symbol; it stays in its collection and the refresh and rebind decide
            // how it is shown.
            symSetting.IsDeleted = true;
            __controller.RefreshSymbolSettings();
            Databind();
        }
    }

    private void imgThumbnail_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        
    }

    private void addNewSymbolBtn_Click(object sender, RoutedEventArgs e)
    {
        var connectionSettings = (sender as Button).DataContext as BRANONOConnectionSettings;
        if (connectionSettings != null)
        {
            var dwgPath = __controller.GetDWGFile(false);
            if (!string.IsNullOrWhiteSpace(dwgPath) && File.Exists(dwgPath))
            {
                var name = Path.GetFileNameWithoutExtension(dwgPath);
                // The new symbol is placed on the leader layer of the plan that owns the
                // connection.
                var leaderLayerName = __controller.DrawingSettings.PlanSettings[connectionSettings.PlanType].LeaderLayerName;

                var newSym = new BRANONOSymbolSettings(name)
                {
                    ConnectionType = name,
                    IsNameEditable = true,
                    BRANONODrawingId = __controller.BRANONODrawingId,
                    DoNotRotateSymbol = false,
                    FileName = dwgPath,
                    LayerName = leaderLayerName,
                    EditableName = name,
                    IsDeleted = false

                };
                newSym.SetThumbnail(dwgPath);
                connectionSettings.Symbols.Add(newSym);
                // Recorded as unsaved in the same way as a changed symbol, keyed by the new
                // settings object.
                __controller.UnsavedSymbols[newSym] = dwgPath;

                // Refresh the symbol settings
                __controller.RefreshSymbolSettings();
                Databind();
            }
        }
    }

    private void btnMergeLayers_Click(object sender, RoutedEventArgs e)
    {
        __controller.MergeLayers();
    }

    private void btnCheckForWallLayers_Click(object sender, RoutedEventArgs e)
    {
        __controller.CheckForWallLayers();
    }

    private void TagDescriptionCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        __controller.OnTagDescriptionCheckChanged();
    }

}
