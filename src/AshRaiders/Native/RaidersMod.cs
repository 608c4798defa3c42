using System;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Dec;
using Godot;
using HarmonyLib;

namespace AshRaiders.Native
{
    /// <summary>
    /// THE DLL ENTRY POINT. The game mod loader calls PostLoad() once at the end of the
    /// engine's startup.
    /// </summary>
    public class Bootstrap : Dec.Dec
    {
        public override void PostLoad(Action<string> reporter)
        {
            try
            {
                // Only start once the mod's log home is in place.
                if (!HarmonyHome.Ensure("Raiders", "ashraiders.log")) return;
                // Types referenced by Start are only resolved when Start is compiled. A missing
                // Harmony assembly therefore throws here, inside the try, and gets reported.
                Start(); // extracted so the Harmony-needing path is a separate method (else MissingMethodException)
            }
            catch (Exception e) { HarmonyHome.Report("Raiders", "ashraiders.log", "could not start: " + e); }
        }

        /// <summary>
        /// NoInlining keeps Start a separate method. Without it, inlining would pull its type
        /// references into PostLoad and the exception would escape the try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start()
        {
            RaidersMod.ApplyAll("game mod loader");
        }
    }
}

namespace RenriMex.NativeKit
{
    internal enum GamePatchKind { Method, Getter, Setter, Constructor }

    /// <summary>Live settings value — read properties, don't cache.</summary>
    public interface ISetting
    {
        bool Bool { get; }
        double Number { get; }
        int Int { get; }
        int Index { get; }
    }

    /// <summary>The full mod API (v1).</summary>
    public interface IModHost
    {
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
        void PublishCapability<T>(
            string owner, string name, int version, Func<T> provide, T fallback, Func<T, bool> validate = null,
            string unit = null, Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0);

        /// <summary>Read another mod's fact. Returns false when the publisher isn't loaded,
        /// the contract mismatches, or the value fails validation — callers MUST degrade.</summary>
        bool TryQuery<T>(string owner, string name, int version, out T value);
    }

    /// <summary>IModHost plus the save participant AND the shared event bus — the
    /// full v2 contract.</summary>
    public interface IModHost2 : IModHost
    {
        /// <summary>
        /// The save hook and the event bus exist only on this extended contract.
        /// </summary>
        void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load);
        void Subscribe(string eventName, Action<object> handler);
        void Emit(string eventName, object data = null);
    }
}
