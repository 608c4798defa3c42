/*
 * Publishes a raid-pressure value between 0 and 1 on the host's capability bus, computed on demand
 * from Raid.RaidSize. Install registers the Pressure callback with range validation, a fallback of
 * 0 and a host refresh interval. Pressure caches its result for two seconds of wall-clock time
 * under a lock.
 */
using System;
using RenriMex.NativeKit;

namespace AshRaiders {
    /// <summary>Publishes AshRaiders' raid pressure on the shared NativeKit capability bus — partnership transport
    /// ONLY, never a hard dependency. Raid size still comes from the net-worth capability when present (read by
    /// Raid.cs); this lets other mods see how hard the next raid would be.</summary>
    internal static class RaidersBroker {
        internal const string Owner = "renrimex.raiders";
        internal const string RaidPressure = "raid.pressure";
        internal const int Version = 1;
        private const int RefreshTicks = 120;    // host refresh interval for the published value

        // The snapshot is the only state here; it is guarded so concurrent readers see a whole value.
        private static readonly object Gate = new object();
        private static double _pressure;         // 0 (minimum raid) → 1 (MaxRaiders)
        /// <summary>
        /// long.MinValue marks no snapshot yet, so the first call always computes.
        /// </summary>
        private static long _at = long.MinValue;

        public static void Install(IModHost host) {
            host.PublishCapability(Owner, RaidPressure, Version, Pressure, 0d,
                validate: v => v >= 0d && v <= 1d, refreshEveryTicks: RefreshTicks,
                unit: "raid pressure (0 = minimum raid, 1 = MaxRaiders)",
                scalar: v => v, scalarMin: 0d, scalarMax: 1d);
            RaidersMod.Log("[broker] published renrimex.raiders/raid.pressure@1; raid director reads Wealth & Trade's net worth tier when present.");
        }

        /// <summary>0 = minimum raid, 1 = MaxRaiders. Derived from the mod's own raid size (Raid.RaidSize)
        /// normalised across [BaseRaiders, MaxRaiders], so it always agrees with the raids actually sent.
        /// Recomputed at most once per SnapshotMs.</summary>
        private static double Pressure() {
            long now = Environment.TickCount64;
            // The timestamp is claimed inside the lock before computing. Other callers in the same
            // window therefore get the previous value rather than starting a second computation.
            lock(Gate) { if(_at != long.MinValue && now - _at < SnapshotMs) return _pressure; _at = now; }
            int span = Math.Max(1, Settings.MaxRaiders - Settings.BaseRaiders);
            // Example: BaseRaiders 1, MaxRaiders 20 and raid size 7 give (7 - 1) / 19 = 0.32. span
            // is at least 1, so equal base and max give 0 instead of dividing by zero.
            double p = Math.Max(0d, Math.Min(1d, (Raid.RaidSize() - Settings.BaseRaiders) / (double)span));
            lock(Gate) _pressure = p;
            return p;
        }
        private const long SnapshotMs = 2000L;
    }
}
