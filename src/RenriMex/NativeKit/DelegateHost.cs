/*
 * The hub's delegate contract. The hub cannot know this assembly's types, so it hands over a spec
 * of framework types only, and each member calls the delegate kept under its own name:
 *   "ModId", "Route"      string
 *   "AddToggle"           Func<string key, string label, bool defaultValue, string tooltip, Action onChanged, Func<bool>>
 *   "AddSlider"           Func<string key, string label, double min, double max, double defaultValue, bool integral, string tooltip, Action onChanged, Func<double>>
 *   "AddChoice"           Func<string key, string label, string[] options, int defaultIndex, string tooltip, Action onChanged, Func<int>>
 *                         (each returns a getter of the control's live value)
 *   "OnGameTick"          Action<Action handler>
 *   "ScheduleEvery"       Action<int intervalTicks, Action work>
 *   "AddDevCommand"       Action<string category, string label, Action action>
 *   "AddPlayerCommand"    Action<string category, string label, Action action>
 *   "PublishCapability"   Action<string owner, string name, int version, Func<object> provide, object fallback,
 *                                Func<object, bool> validate, string unit, Func<object, double> scalar,
 *                                double scalarMin, double scalarMax, int refreshEveryTicks>
 *   "TryQuery"            Func<string owner, string name, int version, object> (null when there is no value)
 *   "RegisterSaveData"    Action<string key, int currentVersion, Func<string> save, Action<bool, string> load>
 *                         (load takes existed and data)
 *   "Subscribe"           Action<string eventName, Action<object> handler>
 *   "Emit"                Action<string eventName, object data>
 * A delegate that is missing or of another type is logged, and its member does nothing.
 */
using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit
{
    internal sealed class DelegateHost : IModHost2
    {
        private readonly Dictionary<string, object> _spec;
        private readonly Action<string> _log;

        public DelegateHost(Dictionary<string, object> spec, Action<string> log)
        {
            _spec = spec; _log = log;
        }

        private T Get<T>(string name) where T : class
        {
            if (_spec.TryGetValue(name, out object d) && d is T t) return t;
            _log($"[host] the hub's spec has no {name} of type {typeof(T).Name}");
            return null;
        }

        public string ModId => Get<string>("ModId");
        public string Route => Get<string>("Route");

        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
        {
            Func<bool> read = Get<Func<string, string, bool, string, Action, Func<bool>>>("AddToggle")?.Invoke(key, label, defaultValue, tooltip, onChanged);
            return read == null ? null : new LiveSetting(() => read() ? 1 : 0);
        }

        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null)
        {
            Func<double> read = Get<Func<string, string, double, double, double, bool, string, Action, Func<double>>>("AddSlider")?.Invoke(key, label, min, max, defaultValue, integral, tooltip, onChanged);
            return read == null ? null : new LiveSetting(read);
        }

        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
        {
            Func<int> read = Get<Func<string, string, string[], int, string, Action, Func<int>>>("AddChoice")?.Invoke(key, label, options, defaultIndex, tooltip, onChanged);
            return read == null ? null : new LiveSetting(() => read());
        }

        public void OnGameTick(Action handler) => Get<Action<Action>>("OnGameTick")?.Invoke(handler);

        public void ScheduleEvery(int intervalTicks, Action work) => Get<Action<int, Action>>("ScheduleEvery")?.Invoke(intervalTicks, work);

        public void AddDevCommand(string category, string label, Action action) => Get<Action<string, string, Action>>("AddDevCommand")?.Invoke(category, label, action);

        public void AddPlayerCommand(string category, string label, Action action) => Get<Action<string, string, Action>>("AddPlayerCommand")?.Invoke(category, label, action);

        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback, Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0)
        {
            Get<Action<string, string, int, Func<object>, object, Func<object, bool>, string, Func<object, double>, double, double, int>>("PublishCapability")?.Invoke(
                owner, name, version, () => provide(), fallback,
                validate == null ? null : v => v is T t && validate(t), unit,
                scalar == null ? null : v => scalar((T)v), scalarMin, scalarMax, refreshEveryTicks);
        }

        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            value = default;
            if (!(Get<Func<string, string, int, object>>("TryQuery")?.Invoke(owner, name, version) is T v)) return false;
            value = v;
            return true;
        }

        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load) =>
            Get<Action<string, int, Func<string>, Action<bool, string>>>("RegisterSaveData")?.Invoke(key, currentVersion, save, (existed, data) => load(new SaveLoad(existed, data)));

        public void Subscribe(string eventName, Action<object> handler) => Get<Action<string, Action<object>>>("Subscribe")?.Invoke(eventName, handler);

        public void Emit(string eventName, object data = null) => Get<Action<string, object>>("Emit")?.Invoke(eventName, data);
    }
}
