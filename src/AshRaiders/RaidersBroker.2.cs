using System;
using RenriMex.NativeKit;

namespace AshRaiders
{
    /// <summary>
    /// Publishes the raid director's current pressure for companion mods:
    /// 0 = a minimum raid, 1 = a raid at MaxRaiders.
    /// </summary>
    internal static class RaidersBroker
    {
        internal const string Owner = "renrimex.raiders";
        internal const string RaidPressure = "raid.pressure";
        internal const int Version = 1;
        private const int RefreshTicks = 120;
        private const long SnapshotMs = 2000;   // recompute at most this often

        private static readonly object Gate = new object();
        private static long _at = long.MinValue;
        private static double _pressure;

        public static void Install(IModHost host)
        {
            host.PublishCapability<double>(Owner, RaidPressure, Version, Pressure, 0d,
                v => v >= 0d && v <= 1d,
                "raid pressure (0 = minimum raid, 1 = MaxRaiders)",
                v => v, 0d, 1d, RefreshTicks);
            RaidersMod.Log("[broker] published renrimex.raiders/raid.pressure@1; raid director reads Wealth & Trade's net worth tier when present.");
        }

        private static double Pressure()
        {
            long now = Environment.TickCount64;
            lock (Gate)
            {
                // The value is cached for 2 s. _at is stamped before the recompute, so callers
                // during that recompute get the previous value.
                if (_at != long.MinValue && now - _at < SnapshotMs) return _pressure;
                _at = now;
            }
            // Max(1, ...) avoids a division by zero when MaxRaiders is less than or equal to
            // BaseRaiders.
            int span = Math.Max(1, Settings.MaxRaiders - Settings.BaseRaiders);
            // Example: base 1, max 20, size 7 gives 6 / 19 ≈ 0.32. The result is clamped to the
            // range 0..1 that the validator accepts.
            double pressure = Math.Max(0d, Math.Min(1d, (double)(Raid.RaidSize() - Settings.BaseRaiders) / span));
            lock (Gate)
            {
                _pressure = pressure;
            }
            return pressure;
        }
    }
}
