/*
 * Reads another mod's weather report from a dictionary stored in an AppDomain data slot, where
 * each capability key maps to a parameterless getter. Now caches the result, including a null, for
 * 500 ms. Severe and Sight pull single fields from a report, falling back to a value instead of
 * throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace AshRaiders {
    /// <summary>The reader for AshWeather's published report: every cross-mod fact is read against the writer's
    /// published shape and ignored unless it checks out. Absent report == no decision inputs — never an error,
    /// never a guess.</summary>
    internal static class WeatherReport {
        public const string RegistryKey = "renrimex.native.capabilities";
        public const string CapabilityKey = "renrimex.world/weather@1";

        private static IDictionary<string, object> _last;
        private static long _readAt;
        private static bool _read;

        /// <summary>The current report, or null when AshWeather is absent or has published nothing. Reads are
        /// AppDomain-registry lookups cached for 500 ms.</summary>
        public static IDictionary<string, object> Now() {
            long now = Environment.TickCount64;
            if(_read && now - _readAt < 500) return _last;
            _read = true; _readAt = now;
            // Any exception from the registry or the getter is treated as no report.
            try { _last = ReadRegistry(); } catch { _last = null; }
            return _last;
        }

        /// <summary>The writer's own severe-storm label string, or "" when there is none.</summary>
        public static string Severe(IDictionary<string, object> r) =>
            r != null && r.TryGetValue("Severe", out var v) && v is string s ? s : "";

        /// <summary>Visibility 0..1 (1 = clear); 1 when the report does not publish it.</summary>
        public static double Sight(IDictionary<string, object> r) {
            // Example: 0.4 stays 0.4 and 1.7 becomes 1. NaN, or a value that does not convert,
            // gives 1 (clear), so bad data never grants storm cover.
            if(r == null || !r.TryGetValue("Sight", out var v) || v == null) return 1d;
            try {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                return double.IsNaN(d) ? 1d : Math.Max(0d, Math.Min(1d, d));
            } catch { return 1d; }
        }

        /// <summary>An unset getter yields null — never a default that could satisfy a capability test.</summary>
        public static IDictionary<string, object> ReadRegistry() {
            if(!(AppDomain.CurrentDomain.GetData(RegistryKey) is IDictionary r)) return null;
            Func<object> getter;
            // The registry dictionary is locked only while the getter is fetched, and the getter
            // runs outside the lock. An entry that is not a Func<object>, or a report that is not
            // a string-keyed dictionary, yields null.
            lock(r) getter = r.Contains(CapabilityKey) ? r[CapabilityKey] as Func<object> : null;
            return (getter?.Invoke()) as IDictionary<string, object>;
        }
    }
}
