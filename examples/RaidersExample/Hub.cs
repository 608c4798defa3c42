/*
 * The hub's part: a mod hub that starts the mod before the game's dec loader does, through
 * RaidersMod.StartFromLoader and a spec of delegates (the keys and types that DelegateHost lists).
 * It keeps its own menus, tick, save file and bus; the game loop calls its Tick, Save and Load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RaidersExample
{
    public sealed class Hub
    {
        /// <summary>
        /// Control holds one option entry. Read turns menu text into a new boxed value, or returns
        /// null to reject the text.
        /// </summary>
        private sealed class Control
        {
            public string Label;
            public object Value;
            public Func<string, object> Read;
            public Action OnChanged;
        }

        /// <summary>
        /// ticks counts Tick calls. Scheduled work fires when ticks is a multiple of its interval,
        /// so an interval of 3 fires on ticks 3, 6 and 9.
        /// </summary>
        private long ticks;
        private readonly List<(string Category, string Label, Action Run)> commands = new List<(string, string, Action)>();
        private readonly List<Control> controls = new List<Control>();
        private readonly List<Action> tickHandlers = new List<Action>();
        /// <summary>
        /// ScheduleEvery raises any interval below 1 to 1, so the modulo in Tick never divides by
        /// zero.
        /// </summary>
        private readonly List<(int Every, Action Work)> schedules = new List<(int, Action)>();
        /// <summary>
        /// Registering a key that is already here replaces its save and load pair.
        /// </summary>
        private readonly Dictionary<string, (Func<string> Save, Action<bool, string> Load)> saves = new Dictionary<string, (Func<string>, Action<bool, string>)>();
        /// <summary>
        /// Keys have the form "owner/name@version". Publishing under the same key again replaces
        /// the earlier getter.
        /// </summary>
        private readonly Dictionary<string, Func<object>> capabilities = new Dictionary<string, Func<object>>();
        /// <summary>
        /// Each event name maps to its handlers, kept in the order they subscribed.
        /// </summary>
        private readonly Dictionary<string, List<Action<object>>> bus = new Dictionary<string, List<Action<object>>>();

        /// <summary>Loads the mod's dll from the mod folder and starts it with the hub's spec.</summary>
        public void Start(string modFolder)
        {
            Assembly mod = Assembly.LoadFrom(Path.Combine(modFolder, "Assemblies", "RenriMex.Raiders.dll"));
            // Each delegate's type must exactly match the one DelegateHost asks for, or that
            // member logs and does nothing. The key, the tooltip, integral, unit, the scalar range
            // and refresh are accepted but not used here. Readers return a boxed bool, double or
            // int to suit each getter's cast. For example, choice text not among the options gives
            // -1, which becomes null.
            var spec = new Dictionary<string, object>
            {
                ["ModId"] = "renrimex.raiders",
                ["Route"] = "RenriMex Hub",
                ["AddToggle"] = new Func<string, string, bool, string, Action, Func<bool>>((key, label, def, tip, changed) =>
                    Add<bool>(label, def, s => bool.TryParse(s, out bool b) ? b : null, changed)),
                ["AddSlider"] = new Func<string, string, double, double, double, bool, string, Action, Func<double>>((key, label, min, max, def, integral, tip, changed) =>
                    Add<double>(label, def, s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? Math.Clamp(d, min, max) : null, changed)),
                ["AddChoice"] = new Func<string, string, string[], int, string, Action, Func<int>>((key, label, options, def, tip, changed) =>
                    Add<int>(label, def, s => Array.IndexOf(options, s) is int i && i >= 0 ? i : null, changed)),
                ["OnGameTick"] = new Action<Action>(tickHandlers.Add),
                ["ScheduleEvery"] = new Action<int, Action>((every, work) => schedules.Add((Math.Max(1, every), work))),
                ["AddDevCommand"] = new Action<string, string, Action>((category, label, run) => commands.Add(("dev: " + category, label, run))),
                ["AddPlayerCommand"] = new Action<string, string, Action>((category, label, run) => commands.Add((category, label, run))),
                ["PublishCapability"] = new Action<string, string, int, Func<object>, object, Func<object, bool>, string, Func<object, double>, double, double, int>(
                    (owner, name, version, provide, fallback, validate, unit, scalar, min, max, refresh) =>
                        capabilities[$"{owner}/{name}@{version}"] = () =>
                        {
                            // Every query calls provide again, with no caching. The fallback is
                            // served when provide throws or validate refuses its value.
                            try { object v = provide(); return validate == null || validate(v) ? v : fallback; }
                            catch { return fallback; }
                        }),
                ["TryQuery"] = new Func<string, string, int, object>((owner, name, version) =>
                    capabilities.TryGetValue($"{owner}/{name}@{version}", out var get) ? get() : null),
                ["RegisterSaveData"] = new Action<string, int, Func<string>, Action<bool, string>>((key, version, save, load) => saves[key] = (save, load)),
                ["Subscribe"] = new Action<string, Action<object>>((name, handler) =>
                {
                    // The first subscriber to a name creates that name's list.
                    if (!bus.TryGetValue(name, out var list)) bus[name] = list = new List<Action<object>>();
                    list.Add(handler);
                }),
                ["Emit"] = new Action<string, object>((name, data) =>
                {
                    // Emitting a name with no subscribers does nothing. Handlers run in order, and
                    // one that throws stops the ones after it.
                    foreach (var handler in bus.GetValueOrDefault(name) ?? new List<Action<object>>()) handler(data);
                }),
            };
            // StartFromLoader is called as a static method, with the spec as its only argument.
            mod.GetType("AshRaiders.RaidersMod").GetMethod("StartFromLoader").Invoke(null, new object[] { spec });
        }

        /// <summary>
        /// Add returns a getter that casts the control's current boxed Value to T. Because Set
        /// replaces Value, the mod always reads the live value.
        /// </summary>
        private Func<T> Add<T>(string label, T value, Func<string, object> read, Action changed)
        {
            var control = new Control { Label = label, Value = value, Read = read, OnChanged = changed };
            controls.Add(control);
            return () => (T)control.Value;
        }

        /// <summary>
        /// Tick raises the count first, so the first call is tick 1. Tick handlers run before
        /// scheduled work, each in registration order.
        /// </summary>
        public void Tick()
        {
            ticks++;
            foreach (Action handler in tickHandlers) handler();
            foreach (var (every, work) in schedules)
                if (ticks % every == 0) work();
        }

        /// <summary>
        /// Save writes one key=data line per participant to path plus ".hub". The data is
        /// URI-escaped so that an '=' or a line break inside it stays within its line.
        /// </summary>
        public void Save(string path) =>
            File.WriteAllLines(path + ".hub", saves.Select(s => s.Key + "=" + Uri.EscapeDataString(s.Value.Save())));

        public void Load(string path)
        {
            // With no .hub file, the dictionary is empty.
            var saved = File.Exists(path + ".hub")
                ? File.ReadAllLines(path + ".hub").Select(l => l.Split('=', 2)).ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]))
                : new Dictionary<string, string>();
            // Only registered keys are loaded, and saved lines for other keys are ignored. A key
            // that is absent gets existed=false and null data.
            foreach (var s in saves) s.Value.Load(saved.ContainsKey(s.Key), saved.GetValueOrDefault(s.Key));
        }

        /// <summary>
        /// Printing the capabilities calls each getter, and so runs each provide.
        /// </summary>
        public void Print()
        {
            Console.WriteLine("Hub menu:");
            foreach (var c in commands) Console.WriteLine($"  [{c.Category}] {c.Label}");
            Console.WriteLine("Hub options:");
            foreach (Control c in controls) Console.WriteLine($"  {c.Label} = {c.Value}");
            Console.WriteLine("Hub capabilities:");
            foreach (var c in capabilities) Console.WriteLine($"  {c.Key} = {c.Value()}");
        }

        public void RunDevCommands()
        {
            // The commands are copied first, so a command that adds commands while it runs does
            // not disturb the loop. Dev commands are picked out by the "dev: " prefix that
            // AddDevCommand puts on their category.
            foreach (var c in commands.Where(c => c.Category.StartsWith("dev: ")).ToArray())
            {
                Console.WriteLine("> " + c.Label);
                c.Run();
            }
        }

        public void Set(string label, string value)
        {
            // First throws when no control has this label. If several share the label, the
            // earliest added one is used.
            Control control = controls.First(c => c.Label == label);
            // Text that Read rejects leaves Value as it was and does not fire OnChanged.
            if (control.Read(value) is object v) { control.Value = v; control.OnChanged?.Invoke(); }
        }
    }
}
