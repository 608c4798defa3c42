using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshRaiders
{
    // Ash Raiders — organised human raids against the player base. Combat,
    // pathfinding and fleeing are the game's own group AI.
    //
    // Start contracts how this is reached:
    //   Start(IModHost2)              — the declared host route, through the running hub
    //   StartFromLoader(spec)         — the hub's own supported delegate contract
    //   ApplyAll(route)               — fallback through a NativeHost
    public static class RaidersMod
    {
        /// <summary>
        /// Used as the Harmony id and the save-chunk key.
        /// </summary>
        internal const string ModId = "renrimex.raiders";

        /// <summary>
        /// Assemblies this mod replaces. Matched by ASSEMBLY NAME rather than
        /// namespace. Two copies of this mod would each schedule raids, patch
        /// Harmony and register the same save chunk, so refuse before touching
        /// anything.
        /// </summary>
        private static readonly string[] OlderAssemblies = { "AshRaiders" };
        /// <summary>
        /// Serialises Start within this assembly. The AppDomain key below is what a second copy of
        /// the assembly, with its own statics, also sees.
        /// </summary>
        private static readonly object Gate = new();
        internal static RenriMex.NativeKit.IModHost2 Host { get; private set; }
        private const string AppliedKey = "renrimex.raiders.applied";

        // How often the raid scheduler runs.
        private const int ScheduleTicks = 30;

        /// <summary>Fallback: start through a <c>NativeHost</c> on the given route.</summary>
        public static void ApplyAll(string route)
        {
            Start(new NativeHost(ModId, route, Log, "Raiders"));
        }

        /// <summary>The supported delegate contract.</summary>
        public static void StartFromLoader(Dictionary<string, object> spec)
        {
            Start(new RenriMex.NativeKit.DelegateHost(spec, Log));
        }

        /// <summary>The host route: the hub's entry, or <c>NativeHost</c> called directly.</summary>
        public static void Start(RenriMex.NativeKit.IModHost2 host)
        {
            // Check-and-claim under ONE lock, so a second caller cannot get through.
            lock (Gate)
            {
                // Any stored string means some copy already claimed the mod. The same route stands
                // down silently.
                if (AppDomain.CurrentDomain.GetData(AppliedKey) is string held)
                {
                    if (held != host.Route)
                        Log($"already started through the {held}; the copy loaded through the {host.Route} stands down.");
                    return;
                }
                // Also stand down when an older copy of this mod is loaded.
                foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (Array.IndexOf(OlderAssemblies, loaded.GetName().Name) < 0) continue;
                    Log($"an older copy of Raiders ({loaded.GetName().Name}, {loaded.GetName().Version}) "
                        + "is already running, most likely installed through the RenriMex Hub; this copy stands down. "
                        + "Update Raiders in the Hub, or remove one copy.");
                    // Recorded so later Start calls return at the first check.
                    AppDomain.CurrentDomain.SetData(AppliedKey, "older copy");
                    return;
                }
                // The claim is kept even if initialisation below throws, so later Start calls
                // return early.
                AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
            }
            try
            {
                Log($"Raiders initialising through the {host.Route}…");
                Host = host;
                // If patching throws, everything after it is skipped and only "Init failed" is
                // logged.
                GamePatches.Apply(new Harmony(ModId), Assembly.GetExecutingAssembly());
                Settings.Load();
                // Failing to declare settings does not stop the rest of startup.
                try { RaidersSettings.Declare(host); }
                catch (Exception e) { Log("[settings] skipped: " + e.GetType().Name + " — " + e.Message); }

                // Raid state persists per save.
                host.RegisterSaveData(ModId, Raid.BlobVersion, Raid.SaveState, Raid.LoadState);
                host.AddDevCommand("Raiders", "Force a raid now", () => Raid.Spawn(Raid.RaidSize(), true));
                DevSpawnCommands.Register(host);

                // One recurring schedule drives the whole mod.
                host.ScheduleEvery(ScheduleTicks, () =>
                {
                    // Caught per run, so a scheduler error is logged instead of escaping into the
                    // host's schedule.
                    try { Raid.Schedule(); }
                    catch (Exception e) { Log("raid scheduler error: " + e); }
                });

                // Last, because a broker failure must never cost us the mod.
                try { RaidersBroker.Install(host); }
                catch (Exception e) { Log($"[broker] raid.pressure not published: {e.GetType().Name} — {e.Message}"); }
                Log("Raiders initialised. Raiders are driven by the game's own group AI.");
            }
            catch (Exception e)
            {
                Log("Init failed: " + e);
            }
        }

        // Log goes to %TEMP%\ashraiders.log via File.AppendAllText.
        internal static void Log(string m)
        {
            try
            {
                // Only the time of day is stamped, and the file is only ever appended to. Any
                // write failure is swallowed, so Log never throws.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashraiders.log"),
                    System.DateTime.Now.ToString("HH:mm:ss") + "  " + m + System.Environment.NewLine);
            }
            catch { }
        }

    }
}
