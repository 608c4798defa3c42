/*
 * Declares the contract between the mod and its host: settings controls returning ISetting
 * handles, tick and scheduled callbacks, dev and player commands, and capability publishing and
 * querying keyed by owner, name and version. IModHost2 adds keyed, versioned save data and a named
 * event bus.
 */
using System;

namespace RenriMex.NativeKit {
    internal enum GamePatchKind {
        Method = 0,
        Getter = 1,
        Setter = 2,
        Constructor = 3,
    }

    /// <summary>The full mod API (v1).</summary>
    public interface IModHost {
        string ModId { get; }
        string Route { get; }
        ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null);
        ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null);
        ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null);
        void OnGameTick(Action handler);
        void ScheduleEvery(int intervalTicks, Action work);
        void AddDevCommand(string category, string label, Action action);
        void AddPlayerCommand(string category, string label, Action action);
        /// <summary>Publish one validated, versioned fact under THIS mod's identity (read-only).
        /// provide() is called only at (re)computation; every other read serves the cached value.
        /// unit = display unit for the settings announcement; scalar + scalarMin/Max opt it into
        /// the declared toast feed; refreshEveryTicks &lt;= 0 = lazy/on-demand.</summary>
        void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback, Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0);
        /// <summary>
        /// Raid queries with owner, capability name and version 1, and reads value only when this
        /// returns true.
        /// </summary>
        bool TryQuery<T>(string owner, string name, int version, out T value);
    }

    public interface IModHost2 : IModHost {
        /// <summary>
        /// Raid.SaveState and Raid.LoadState have the save and load shapes taken here, and
        /// Raid.BlobVersion is an int that fits currentVersion.
        /// </summary>
        void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load);
        void Subscribe(string eventName, Action<object> handler);
        void Emit(string eventName, object data = null);
    }

    /// <summary>Live settings value — read properties, don't cache.</summary>
    public interface ISetting {
        bool Bool { get; }
        double Number { get; }
        int Int { get; }
        int Index { get; }
    }

    /// <summary>
    /// What a game load hands to a save participant's load callback: whether the save held data
    /// under the participant's key, and that data.
    /// </summary>
    public sealed class SaveLoad {
        public SaveLoad(bool existed, string data) { Existed = existed; Data = data; }
        public bool Existed { get; }
        public string Data { get; }
    }
}
