/*
 * STAND-IN for the game's engine side: the menus the player uses and the loader that installs a
 * mod. A command menu lists labelled commands in categories, and a click runs one; the options
 * menu lists controls that show their value and take a new one. The loader loads each dll in a
 * mod's Assemblies folder, puts every dec class they declare into the dec database and then calls
 * each one's PostLoad, as the game's dec loading does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Ascent.Engine
{
    public sealed class MenuCommand
    {
        public string Category { get; set; }
        public string Label { get; set; }
        public Action Run { get; set; }
    }

    public sealed class CommandMenu
    {
        public static readonly CommandMenu Developer = new CommandMenu("Developer menu");
        public static readonly CommandMenu Player = new CommandMenu("Player menu");

        private readonly List<MenuCommand> commands = new List<MenuCommand>();

        private CommandMenu(string title) { Title = title; }

        public string Title { get; }
        public IReadOnlyList<MenuCommand> Commands => commands;

        public void Add(string category, string label, Action run) =>
            commands.Add(new MenuCommand { Category = category, Label = label, Run = run });

        public void Click(string label) => commands.First(c => c.Label == label).Run();
    }

    public sealed class OptionControl
    {
        private readonly Func<string> value;
        private readonly Action<string> set;

        public OptionControl(string section, string label, string tooltip, Func<string> value, Action<string> set)
        {
            Section = section; Label = label; Tooltip = tooltip; this.value = value; this.set = set;
        }

        public string Section { get; }
        public string Label { get; }
        public string Tooltip { get; }
        public string Value => value();

        public void Set(string newValue) => set(newValue);
    }

    public static class OptionsMenu
    {
        private static readonly List<OptionControl> controls = new List<OptionControl>();

        public static IReadOnlyList<OptionControl> Controls => controls;

        public static void Add(OptionControl control) => controls.Add(control);

        public static OptionControl Find(string label) => controls.First(c => c.Label == label);
    }

    public static class ModLoader
    {
        public static void Load(string modFolder, Action<string> reporter)
        {
            var made = new List<Dec.Dec>();
            foreach (string dll in Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll").OrderBy(f => f))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types.Where(t => typeof(Dec.Dec).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var dec = (Dec.Dec)Activator.CreateInstance(t);
                    dec.DecName = t.Name;
                    made.Add(Dec.Database.Add(dec));
                }
            }
            foreach (Dec.Dec dec in made) dec.PostLoad(reporter);
        }
    }
}
