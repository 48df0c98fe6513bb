// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for the Autodesk.Windows ribbon classes (AdWindows): a
// plain tree of tabs, panels and items, nothing shown.
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>The ribbon; its tabs come from the customization files loaded (see Application.ReloadAllMenus).</summary>
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();

        /// <summary>The ribbon is loaded once it holds a tab.</summary>
        public bool IsLoaded => Tabs.Count > 0;
    }

    public class RibbonTabCollection : ObservableCollection<RibbonTab>
    {
    }

    public class RibbonTab
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
    }

    public class RibbonPanelCollection : ObservableCollection<RibbonPanel>
    {
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonItemCollection : ObservableCollection<RibbonItem>
    {
    }

    public class RibbonItem
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public object ToolTip { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
    }

    public class RibbonCommandItem : RibbonItem
    {
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        public bool IsChecked { get; set; }
    }
}
