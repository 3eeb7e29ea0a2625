// Stand-in for Visual Studio's automation objects (EnvDTE): one plain class for each object that
// InstallToolboxControls calls, with only the members it calls. Automation hands the calls in.
// The toolbox outlives the process, as Visual Studio's does, in a file per version.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VisualStudio
{
    /// <summary>
    /// One started instance of a Visual Studio version.
    /// </summary>
    class Dte
    {
        // Each instance is busy starting up for its first 300 ms, and rejects calls meanwhile.
        private static DateTime ready;

        public Dte(string version)
        {
            ready = DateTime.Now.AddMilliseconds(300);
            Windows = new Windows(new ToolBox(version));
        }

        internal static bool Starting
        {
            get { return DateTime.Now < ready; }
        }

        public Solution Solution { get; } = new Solution();

        public Windows Windows { get; }

        /// <summary>
        /// The stand-in has no windows to show a command's result in.
        /// </summary>
        public void ExecuteCommand(string command, string args)
        {
        }

        /// <summary>
        /// The toolbox is already written; nothing else outlives the instance.
        /// </summary>
        public void Quit()
        {
        }
    }

    class Solution
    {
        /// <summary>
        /// The path of a project template of the given language.
        /// </summary>
        public string GetProjectTemplate(string template, string language)
        {
            return Path.Combine("ProjectTemplates", language, template);
        }

        /// <summary>
        /// The stand-in's solution is never saved.
        /// </summary>
        public void Close(bool save)
        {
        }
    }

    class Windows
    {
        // vsWindowKindToolbox
        private const string ToolboxKind = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}";

        private readonly Window toolbox;

        public Windows(ToolBox toolbox)
        {
            this.toolbox = new Window(toolbox);
        }

        /// <summary>
        /// The window of the given kind; the stand-in has only the toolbox.
        /// </summary>
        public Window Item(string kind)
        {
            if (!string.Equals(kind, ToolboxKind, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("There is no window of kind " + kind + ".");
            }
            return toolbox;
        }
    }

    class Window
    {
        public Window(object content)
        {
            Object = content;
        }

        public object Object { get; }

        public bool Visible { get; set; }
    }

    class ToolBox
    {
        public ToolBox(string version)
        {
            ToolBoxTabs = new ToolBoxTabs(version);
        }

        public ToolBoxTabs ToolBoxTabs { get; }
    }

    /// <summary>
    /// The toolbox's tabs, read from and written to toolbox.txt: a line a tab, its name and then
    /// its items, tab-separated.
    /// </summary>
    class ToolBoxTabs
    {
        private readonly string file;
        private readonly List<ToolBoxTab> tabs = new List<ToolBoxTab>();

        public ToolBoxTabs(string version)
        {
            file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "VisualStudio", version, "toolbox.txt");
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] fields = line.Split('\t');
                    tabs.Add(new ToolBoxTab(this, fields[0], fields.Skip(1)));
                }
            }
        }

        /// <summary>
        /// Adds a tab, which starts with the item Pointer.
        /// </summary>
        public ToolBoxTab Add(string name)
        {
            if (tabs.Any(t => t.Name == name))
            {
                throw new ArgumentException("A tab named " + name + " already exists.");
            }
            var tab = new ToolBoxTab(this, name, new[] { "Pointer" });
            tabs.Add(tab);
            Save();
            return tab;
        }

        public ToolBoxTab Item(string name)
        {
            ToolBoxTab tab = tabs.FirstOrDefault(t => t.Name == name);
            if (tab == null)
            {
                throw new ArgumentException("There is no tab named " + name + ".");
            }
            return tab;
        }

        internal void Remove(ToolBoxTab tab)
        {
            tabs.Remove(tab);
            Save();
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, tabs.Select(t => string.Join("\t", new[] { t.Name }.Concat(t.ToolBoxItems.Names))));
        }
    }

    class ToolBoxTab
    {
        private readonly ToolBoxTabs owner;

        public ToolBoxTab(ToolBoxTabs owner, string name, IEnumerable<string> items)
        {
            this.owner = owner;
            Name = name;
            ToolBoxItems = new ToolBoxItems(owner, items);
        }

        public string Name { get; }

        public ToolBoxItems ToolBoxItems { get; }

        /// <summary>
        /// The stand-in has no toolbox window to bring the tab forward in.
        /// </summary>
        public void Activate()
        {
        }

        public void Delete()
        {
            owner.Remove(this);
        }
    }

    class ToolBoxItems
    {
        private readonly ToolBoxTabs owner;
        internal readonly List<string> Names;

        public ToolBoxItems(ToolBoxTabs owner, IEnumerable<string> names)
        {
            this.owner = owner;
            Names = names.ToList();
        }

        public int Count
        {
            get { return Names.Count; }
        }

        /// <summary>
        /// The item at a 1-based index.
        /// </summary>
        public ToolBoxItem Item(int index)
        {
            if (index < 1 || index > Names.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return new ToolBoxItem();
        }

        /// <summary>
        /// Adds an item for each public, non-abstract component type of the assembly at path; the
        /// program asks only for the .NET component format.
        /// </summary>
        public void Add(string name, object path, object format)
        {
            Assembly assembly = Assembly.LoadFrom((string)path);
            Names.AddRange(assembly.GetExportedTypes()
                .Where(t => !t.IsAbstract && typeof(IComponent).IsAssignableFrom(t))
                .Select(t => t.Name));
            owner.Save();
        }
    }

    class ToolBoxItem
    {
        /// <summary>
        /// The stand-in has no toolbox window to select the item in.
        /// </summary>
        public void Select()
        {
        }
    }
}
