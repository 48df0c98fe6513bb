// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Customization (customization
// files). It reads the ribbon of a .cuix package (a ZIP holding RibbonRoot.cui and MenuGroup.cui); the files it
// writes itself are JSON documents holding what the plug-in reads: the menu group and its ribbon tabs, panels and
// buttons, the partial files a main file loads, and the workspaces with the ribbon tabs they show.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationSection
    {
        private readonly CustomizationFile _file;

        /// <summary>Reads the customization file; a file that does not exist yet starts empty and is made by Save.</summary>
        public CustomizationSection(string fileName)
        {
            CUIFileName = fileName;
            _file = CustomizationFile.Read(fileName);
            MenuGroup = new MenuGroup(_file);
        }

        public string CUIFileName { get; }

        public MenuGroup MenuGroup { get; }

        public PartialCuiFileCollection PartialCuiFiles => new PartialCuiFileCollection(_file.PartialCuiFiles);

        public WorkspaceCollection Workspaces => new WorkspaceCollection(_file);

        /// <summary>Adds a partial file to load; false when the file does not exist or is listed already.</summary>
        public bool AddPartialMenu(string fileName)
        {
            if (!File.Exists(fileName) || _file.PartialCuiFiles.Any(p => string.Equals(p, fileName, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            _file.PartialCuiFiles.Add(fileName);
            return true;
        }

        /// <summary>Takes a partial file out of the list; false when it was not listed.</summary>
        public bool RemovePartialMenu(string fileName, string menuGroupName) =>
            _file.PartialCuiFiles.RemoveAll(p => string.Equals(p, fileName, StringComparison.OrdinalIgnoreCase)) > 0;

        /// <summary>The workspace with this name, or null.</summary>
        public Workspace getWorkspace(string name)
        {
            int index = Workspaces.IndexOfWorkspaceName(name);
            return index < 0 ? null : Workspaces[index];
        }

        /// <summary>Shows the tab in the workspace (once); a null workspace or tab changes nothing.</summary>
        public void MergeOrAddTabToWorkspace(Workspace workspace, RibbonTabSource tab)
        {
            if (workspace != null && tab != null && !workspace.Data.RibbonTabIds.Contains(tab.ElementID))
            {
                workspace.Data.RibbonTabIds.Add(tab.ElementID);
            }
        }

        public bool Save()
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(CUIFileName));
            Directory.CreateDirectory(folder);
            File.WriteAllText(CUIFileName, JsonSerializer.Serialize(_file, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
    }

    /// <summary>Builds the ribbon from the customization files, as AutoCAD does when it loads its menus.</summary>
    internal static class MenuLoader
    {
        /// <summary>
        /// Shows on the ribbon every tab of every partial file the main customization file (MENUNAME.cuix) loads.
        /// The stand-in does not edit workspaces, so it shows them all.
        /// </summary>
        internal static void Load(string mainFileName, Autodesk.Windows.RibbonControl ribbon)
        {
            ribbon.Tabs.Clear();
            var main = CustomizationFile.Read(mainFileName);
            foreach (string partial in main.PartialCuiFiles.Where(File.Exists))
            {
                foreach (var tab in CustomizationFile.Read(partial).RibbonTabs)
                {
                    var ribbonTab = new Autodesk.Windows.RibbonTab { Id = tab.Id, Title = tab.Name };
                    foreach (var panel in tab.Panels)
                    {
                        var source = new Autodesk.Windows.RibbonPanelSource { Id = panel.Id, Title = panel.Title };
                        foreach (var button in panel.Buttons)
                        {
                            source.Items.Add(new Autodesk.Windows.RibbonButton { Id = button.Id, Text = button.Text, CommandParameter = button.Command });
                        }
                        ribbonTab.Panels.Add(new Autodesk.Windows.RibbonPanel { Source = source });
                    }
                    ribbon.Tabs.Add(ribbonTab);
                }
            }
        }
    }

    public class PartialCuiFileCollection : IEnumerable
    {
        private readonly List<string> _files;

        internal PartialCuiFileCollection(List<string> files)
        {
            _files = files;
        }

        public IEnumerator GetEnumerator() => _files.ToList().GetEnumerator();
    }

    public class MenuGroup
    {
        internal MenuGroup(CustomizationFile file)
        {
            RibbonRoot = new RibbonRoot(file);
        }

        public RibbonRoot RibbonRoot { get; }
    }

    public class RibbonRoot
    {
        private readonly CustomizationFile _file;

        internal RibbonRoot(CustomizationFile file)
        {
            _file = file;
        }

        /// <summary>The ribbon tab with this element id, or null.</summary>
        public RibbonTabSource FindTab(string elementId)
        {
            var tab = _file.RibbonTabs.FirstOrDefault(t => t.Id == elementId);
            return tab == null ? null : new RibbonTabSource(tab);
        }
    }

    public class RibbonTabSource
    {
        internal RibbonTabSource(CustomizationFile.Tab tab)
        {
            Data = tab;
        }

        internal CustomizationFile.Tab Data { get; }

        public string ElementID => Data.Id;
    }

    public class WorkspaceCollection
    {
        private readonly CustomizationFile _file;

        internal WorkspaceCollection(CustomizationFile file)
        {
            _file = file;
        }

        public Workspace this[int index] => new Workspace(_file.Workspaces[index]);

        /// <summary>The index of the workspace with this name, or -1.</summary>
        public int IndexOfWorkspaceName(string name) =>
            _file.Workspaces.FindIndex(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class Workspace
    {
        internal Workspace(CustomizationFile.WorkspaceData data)
        {
            Data = data;
        }

        internal CustomizationFile.WorkspaceData Data { get; }
    }

    /// <summary>The stand-in's customization file, as stored (JSON).</summary>
    internal sealed class CustomizationFile
    {
        public string MenuGroupName { get; set; } = "";
        public List<string> PartialCuiFiles { get; set; } = new List<string>();
        public List<Tab> RibbonTabs { get; set; } = new List<Tab>();
        public List<WorkspaceData> Workspaces { get; set; } = new List<WorkspaceData>();

        internal static CustomizationFile Read(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return new CustomizationFile { MenuGroupName = Path.GetFileNameWithoutExtension(fileName) };
            }
            byte[] bytes = File.ReadAllBytes(fileName);
            return bytes.Length > 1 && bytes[0] == 'P' && bytes[1] == 'K'
                ? ReadPackage(bytes)
                : JsonSerializer.Deserialize<CustomizationFile>(bytes) ?? new CustomizationFile();
        }

        /// <summary>The menu group and ribbon of a .cuix package: tabs refer to panels by id, buttons to macros.</summary>
        private static CustomizationFile ReadPackage(byte[] bytes)
        {
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            XDocument Part(string name)
            {
                var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
                using var stream = entry?.Open();
                return stream == null ? new XDocument(new XElement("Empty")) : XDocument.Load(stream);
            }
            XDocument menu = Part("MenuGroup.cui"), ribbon = Part("RibbonRoot.cui");
            var macros = menu.Descendants("MenuMacro").ToDictionary(
                m => (string)m.Attribute("UID"), m => ((string)m.Descendants("Command").FirstOrDefault() ?? "").Replace("^C", ""));
            var panels = ribbon.Descendants("RibbonPanelSource").ToDictionary(p => (string)p.Attribute("UID"), p => new Panel
            {
                Id = (string)p.Attribute("UID"),
                Title = (string)p.Attribute("Text") ?? "",
                Buttons = p.Descendants("RibbonCommandButton").Select(b => new Button
                {
                    Id = (string)b.Attribute("Id") ?? (string)b.Attribute("UID"),
                    Text = (string)b.Attribute("Text") ?? "",
                    Command = macros.GetValueOrDefault((string)b.Attribute("MenuMacroID") ?? "", ""),
                }).ToList(),
            });
            return new CustomizationFile
            {
                MenuGroupName = (string)menu.Descendants("MenuGroup").FirstOrDefault()?.Attribute("Name") ?? "",
                RibbonTabs = ribbon.Descendants("RibbonTabSource").Select(tab => new Tab
                {
                    Id = (string)tab.Attribute("UID"),
                    Name = (string)tab.Attribute("Text") ?? "",
                    Panels = tab.Elements("RibbonPanelSourceReference")
                        .Select(r => panels.GetValueOrDefault((string)r.Attribute("PanelId") ?? "")).Where(p => p != null).ToList(),
                }).ToList(),
            };
        }

        internal sealed class Tab
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public List<Panel> Panels { get; set; } = new List<Panel>();
        }

        internal sealed class Panel
        {
            public string Id { get; set; } = "";
            public string Title { get; set; } = "";
            public List<Button> Buttons { get; set; } = new List<Button>();
        }

        internal sealed class Button
        {
            public string Id { get; set; } = "";
            public string Text { get; set; } = "";
            public string Command { get; set; } = "";
        }

        internal sealed class WorkspaceData
        {
            public string Name { get; set; } = "";
            public List<string> RibbonTabIds { get; set; } = new List<string>();
        }
    }
}
