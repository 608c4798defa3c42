using System;
using RenriMex.NativeKit;

namespace AshRaiders
{
    /// <summary>
    /// The menu view of AshRaiders.Settings — the three levers that are also tunable in
    /// settings.txt. Menu values are applied to the live settings whenever they change.
    /// </summary>
    internal static class RaidersSettings
    {
        private static ISetting _enabled, _difficulty, _frequency;

        public static void Declare(IModHost host)
        {
            _enabled    = host.AddToggle("enabled", "Raids enabled", true,
                "Turn off to stop raids being scheduled entirely.", Apply);
            _difficulty = host.AddSlider("difficulty", "Raid difficulty", 0.5, 2.0, 1.0,
                tooltip: "Scales how many raiders your colony's wealth attracts. 1.0 is the intended difficulty.",
                onChanged: Apply);
            _frequency  = host.AddChoice("frequency", "Raid frequency",
                new[] { "Rare", "Normal", "Frequent" }, 1,
                "How much breathing room you get between raids.", Apply);
            // Apply runs once at declaration. After that, the menu's values for these three levers
            // override whatever settings.txt loaded.
            Apply();
        }

        private static void Apply()
        {
            if (_enabled != null) Settings.Enabled = _enabled.Bool;
            // The slider keeps Difficulty between 0.5 and 2.0. Values outside that range can only
            // come from settings.txt.
            if (_difficulty != null) Settings.Difficulty = (float)_difficulty.Number;
            // With no frequency setting, or the Normal choice, the defaults of 3 to 6 days apply.
            switch (_frequency?.Index)
            {
                case 0: Settings.MinDaysBetween = 6; Settings.MaxDaysBetween = 12; break;
                case 2: Settings.MinDaysBetween = 2; Settings.MaxDaysBetween = 4;  break;
                default: Settings.MinDaysBetween = 3; Settings.MaxDaysBetween = 6; break;
            }
        }
    }
}
