/*
 * Registers three in-game controls with the host and copies their values into the Settings fields
 * once right after declaring them and again whenever one changes. Only Enabled, Difficulty and the
 * day gap between raids are set this way; the other fields keep their settings.txt values.
 */
using System;
using RenriMex.NativeKit;

namespace AshRaiders {
    /// <summary>The in-game face of Settings.cs. The host creates and persists the controls; this maps them onto
    /// the same fields settings.txt feeds.</summary>
    internal static class RaidersSettings {
        private static ISetting _enabled, _difficulty, _frequency;

        public static void Declare(IModHost host) {
            _enabled = host.AddToggle("enabled", "Raids enabled", true,
                "Turn off to stop raids being scheduled entirely.", Apply);
            _difficulty = host.AddSlider("difficulty", "Raid difficulty", 0.5, 2.0, 1.0,
                false, "Scales how many raiders your colony's wealth attracts. 1.0 is the intended difficulty.", Apply);
            _frequency = host.AddChoice("frequency", "Raid frequency", new[] { "Rare", "Normal", "Frequent" }, 1,
                "How much breathing room you get between raids.", Apply);
            Apply();
        }

        /// <summary>
        /// The null checks cover a change callback firing before all three controls are assigned;
        /// with no frequency control, Normal applies. Each choice overwrites both MinDaysBetween
        /// and MaxDaysBetween.
        /// </summary>
        private static void Apply() {
            if(_enabled != null) Settings.Enabled = _enabled.Bool;
            if(_difficulty != null) Settings.Difficulty = (float)_difficulty.Number;
            switch(_frequency?.Index ?? 1) {
                case 0: Settings.MinDaysBetween = 6; Settings.MaxDaysBetween = 12; break;   // Rare
                case 2: Settings.MinDaysBetween = 2; Settings.MaxDaysBetween = 4; break;    // Frequent
                default: Settings.MinDaysBetween = 3; Settings.MaxDaysBetween = 6; break;   // Normal
            }
        }
    }
}
