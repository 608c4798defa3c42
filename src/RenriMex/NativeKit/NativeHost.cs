/*
 * The mod's own host when no hub runs, joined to the game. Tick handlers and scheduled work run
 * off the game's tick, and save participants write into and read from the game's save file; the
 * [GamePatch] classes at the bottom reach those game methods and hand on to the host in use, the
 * one that registered such work. Commands go into the game's developer and player menus, and
 * controls into its options menu under the mod's title; a control's value is kept within its range
 * or choices and stored in options.txt in the mod's folder, so it holds after a restart.
 * Capabilities and the event bus live in AppDomain data slots that every mod in the process shares,
 * holding framework types only: "renrimex.native.capabilities" maps "owner/name@version" to a
 * Func<object>, and "renrimex.native.events" maps an event name to a List<Action<object>>.
 * currentVersion, the unit and the scalar range are for a hub and are left aside here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ascent.Engine;
using Ascent.Worlds;

namespace RenriMex.NativeKit
{
    internal sealed class NativeHost : IModHost2
    {
        internal const string CapabilitiesKey = "renrimex.native.capabilities";
        internal const string EventsKey = "renrimex.native.events";
        /// <summary>Marks the save file's lines that hold participants' data, as prefix + key=data.</summary>
        private const string SavePrefix = "native.";

        /// <summary>Game ticks seen since the patches were applied; capability refreshes count these.</summary>
        private static long _ticks;
        private static NativeHost _inUse;

        private readonly Action<string> _log;
        private readonly string _title;
        private readonly string _optionsPath;
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>();
        private readonly List<Action> _tickHandlers = new List<Action>();
        private readonly List<Schedule> _schedules = new List<Schedule>();
        private readonly Dictionary<string, (Func<string> Save, Action<SaveLoad> Load)> _saves = new Dictionary<string, (Func<string>, Action<SaveLoad>)>();

        private sealed class Schedule
        {
            public int Interval;
            public long Next;
            public Action Work;
        }

        public NativeHost(string modId, string route, Action<string> log, string title)
        {
            ModId = modId; Route = route; _log = log; _title = title;
            // The dll sits one folder below the mod's folder.
            string dll = typeof(NativeHost).Assembly.Location;
            if (!string.IsNullOrEmpty(dll)) _optionsPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(dll)), "options.txt");
            try
            {
                if (_optionsPath != null && File.Exists(_optionsPath))
                    foreach (string[] kv in File.ReadAllLines(_optionsPath).Select(l => l.Split('=', 2)).Where(kv => kv.Length == 2))
                        _options[kv[0].Trim()] = kv[1].Trim();
            }
            catch (Exception e) { _log("[host] options not read: " + e.Message); }
        }

        public string ModId { get; }
        public string Route { get; }

        // ---------------------------------------------------------------- options menu
        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null) =>
            AddControl(key, label, tooltip, onChanged, defaultValue ? 1 : 0,
                s => bool.TryParse(s, out bool b) ? (b ? 1 : 0) : null, v => v, v => v != 0 ? "true" : "false");

        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null) =>
            AddControl(key, label, tooltip, onChanged, defaultValue,
                s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && !double.IsNaN(d) ? d : null,
                v => Math.Max(min, Math.Min(max, integral ? Math.Round(v) : v)), v => v.ToString(CultureInfo.InvariantCulture));

        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null) =>
            AddControl(key, label, tooltip, onChanged, defaultIndex,
                s => Array.IndexOf(options, s) is int i && i >= 0 ? i : int.TryParse(s, out int n) ? n : null,
                v => Math.Max(0, Math.Min(options.Length - 1, Math.Round(v))), v => options[(int)v]);

        /// <summary>
        /// One control: its value starts from options.txt where that holds a readable one, else from
        /// the default, and every value is fitted to the control. A menu entry that does not read as
        /// a value is ignored.
        /// </summary>
        private ISetting AddControl(string key, string label, string tooltip, Action onChanged, double defaultValue,
            Func<string, double?> read, Func<double, double> fit, Func<double, string> show)
        {
            double value = fit(_options.TryGetValue(key, out string kept) && read(kept) is double k ? k : defaultValue);
            OptionsMenu.Add(new OptionControl(_title, label, tooltip, () => show(value), text =>
            {
                if (!(read(text) is double v)) return;
                value = fit(v);
                _options[key] = show(value);
                try { File.WriteAllLines(_optionsPath, _options.Select(o => o.Key + "=" + o.Value)); }
                catch (Exception e) { _log("[host] options not kept: " + e.Message); }
                onChanged?.Invoke();
            }));
            return new LiveSetting(() => value);
        }

        // ---------------------------------------------------------------- menus
        public void AddDevCommand(string category, string label, Action action) => CommandMenu.Developer.Add(category, label, action);

        public void AddPlayerCommand(string category, string label, Action action) => CommandMenu.Player.Add(category, label, action);

        // ---------------------------------------------------------------- tick and save
        public void OnGameTick(Action handler)
        {
            _tickHandlers.Add(handler);
            _inUse = this;
        }

        public void ScheduleEvery(int intervalTicks, Action work)
        {
            int every = Math.Max(1, intervalTicks);
            _schedules.Add(new Schedule { Interval = every, Next = _ticks + every, Work = work });
            _inUse = this;
        }

        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
        {
            _saves[key] = (save, load);
            _inUse = this;
        }

        internal static void GameTicked()
        {
            _ticks++;
            NativeHost host = _inUse;
            if (host == null) return;
            foreach (Action handler in host._tickHandlers.ToArray()) host.Run(handler, "tick handler");
            foreach (Schedule s in host._schedules.ToArray())
            {
                if (_ticks < s.Next) continue;
                s.Next = _ticks + s.Interval;
                host.Run(s.Work, "scheduled work");
            }
        }

        /// <summary>Appends each participant's data to the save file the game just wrote.</summary>
        internal static void GameSaved(string path)
        {
            NativeHost host = _inUse;
            if (host == null) return;
            var lines = new List<string>();
            foreach (var p in host._saves)
            {
                try { lines.Add(SavePrefix + p.Key + "=" + Uri.EscapeDataString(p.Value.Save() ?? "")); }
                catch (Exception e) { host._log($"[host] save of {p.Key} failed: {e.Message}"); }
            }
            File.AppendAllLines(path, lines);
        }

        /// <summary>Hands each participant what the loaded save holds under its key; Existed is false where it holds nothing.</summary>
        internal static void GameLoaded(string path)
        {
            NativeHost host = _inUse;
            if (host == null) return;
            var saved = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path).Where(l => l.StartsWith(SavePrefix)))
            {
                string[] kv = line.Substring(SavePrefix.Length).Split('=', 2);
                if (kv.Length == 2) saved[kv[0]] = Uri.UnescapeDataString(kv[1]);
            }
            foreach (var p in host._saves)
                host.Run(() => p.Value.Load(saved.TryGetValue(p.Key, out string data) ? new SaveLoad(true, data) : new SaveLoad(false, null)), "load of " + p.Key);
        }

        private void Run(Action action, string what)
        {
            try { action(); }
            catch (Exception e) { _log($"[host] {what} failed: {e}"); }
        }

        // ---------------------------------------------------------------- capabilities and bus
        /// <summary>
        /// The registered getter serves the value cached from provide(): computed at the first read,
        /// again once refreshEveryTicks game ticks have passed, and at every read where that is 0 or
        /// less; the fallback where provide() throws or validate refuses its value.
        /// </summary>
        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback, Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0)
        {
            string key = Key(owner, name, version);
            object gate = new object();
            object cached = null;
            long at = -1;
            Func<object> getter = () =>
            {
                lock (gate)
                {
                    if (at >= 0 && refreshEveryTicks > 0 && _ticks - at < refreshEveryTicks) return cached;
                    at = _ticks;
                    try
                    {
                        T v = provide();
                        if (validate == null || validate(v)) return cached = v;
                        _log($"[host] {key} refused {v}; serving the fallback");
                    }
                    catch (Exception e) { _log($"[host] {key} failed: {e.Message}; serving the fallback"); }
                    return cached = fallback;
                }
            };
            IDictionary registry = Slot(CapabilitiesKey);
            lock (registry) registry[key] = getter;
        }

        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            value = default;
            if (!(AppDomain.CurrentDomain.GetData(CapabilitiesKey) is IDictionary registry)) return false;
            Func<object> getter;
            lock (registry) getter = registry[Key(owner, name, version)] as Func<object>;
            if (!(getter?.Invoke() is T v)) return false;
            value = v;
            return true;
        }

        public void Subscribe(string eventName, Action<object> handler)
        {
            IDictionary bus = Slot(EventsKey);
            lock (bus)
            {
                if (!(bus[eventName] is List<Action<object>> handlers)) bus[eventName] = handlers = new List<Action<object>>();
                handlers.Add(handler);
            }
        }

        /// <summary>Each handler runs in turn; one that throws is logged and the others still run.</summary>
        public void Emit(string eventName, object data = null)
        {
            IDictionary bus = Slot(EventsKey);
            Action<object>[] handlers;
            lock (bus) handlers = (bus[eventName] as List<Action<object>>)?.ToArray() ?? Array.Empty<Action<object>>();
            foreach (Action<object> handler in handlers) Run(() => handler(data), eventName + " handler");
        }

        internal static string Key(string owner, string name, int version) => $"{owner}/{name}@{version}";

        /// <summary>The shared dictionary in that AppDomain data slot, created where missing.</summary>
        private static IDictionary Slot(string key)
        {
            lock (AppDomain.CurrentDomain)
            {
                if (AppDomain.CurrentDomain.GetData(key) is IDictionary d) return d;
                d = new Dictionary<string, object>();
                AppDomain.CurrentDomain.SetData(key, d);
                return d;
            }
        }
    }

    /// <summary>An ISetting that reads its live value through a getter at every read.</summary>
    internal sealed class LiveSetting : ISetting
    {
        private readonly Func<double> _read;

        public LiveSetting(Func<double> read) { _read = read; }

        public bool Bool => _read() != 0;
        public double Number => _read();
        public int Int => (int)Math.Round(_read());
        public int Index => Int;
    }

    [GamePatch(typeof(World), nameof(World.Tick))]
    internal static class WorldTickPatch
    {
        private static void Postfix() => NativeHost.GameTicked();
    }

    [GamePatch(typeof(World), nameof(World.Save))]
    internal static class WorldSavePatch
    {
        private static void Postfix(string path) => NativeHost.GameSaved(path);
    }

    [GamePatch(typeof(World), nameof(World.Load))]
    internal static class WorldLoadPatch
    {
        private static void Postfix(string path) => NativeHost.GameLoaded(path);
    }
}
