/*
 * Holds the raid tuning values as mutable static fields that the scheduling, sizing and pressure
 * code read directly, starting from in-code defaults. Load reads settings.txt from the folder
 * above the assembly's folder, and writes the current values there first when the file does not
 * exist. Save writes every field back as key=value lines. Numbers are read and written with the
 * invariant culture, so the file reads the same on every locale. Both methods log errors instead
 * of throwing, so a bad file leaves the game running.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace AshRaiders {
    /// <summary>Difficulty knobs from settings.txt (key=value, # comments). Edit and restart the game.</summary>
    internal static class Settings {
        public static bool Enabled = true;
        public static int DaysBeforeFirstRaid = 4;   // grace period after a fresh colony
        public static int MinDaysBetween = 3;
        public static int MaxDaysBetween = 6;
        public static int BaseRaiders = 1;           // floor — every raid has at least this many
        public static int MaxRaiders = 20;
        /// <summary>
        /// Used only when no net-worth tier is available; Raid.RaidSize treats it as at least 1
        /// before dividing.
        /// </summary>
        public static float WealthPerRaider = 400f;  // 1 raider per this much wealth beyond the grace amount below (fallback when no value score)
        public static float Difficulty = 1f;         // multiplier
        public static float PawnWealth = 50f;        // score value of one colonist
        public static float ItemWealth = 1f;         // score value of one unit of stored/loose goods
        public static float FreeWealth = 600f;       // wealth that does not attract raiders
        /// <summary>
        /// Example: tier 2 with the default 4 and Difficulty 1 adds round(8) = 8 raiders on top of
        /// BaseRaiders.
        /// </summary>
        public static float RaidersPerTier = 4f;     // Wealth & Trade: base + round(net-worth tier x this x difficulty), clamped

        private static string FilePath() {
            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The file sits one folder above the assembly's folder; when that folder has no
            // parent, the assembly's own folder is used.
            string modDir = Directory.GetParent(dllDir)?.FullName ?? dllDir;
            return Path.Combine(modDir, "settings.txt");
        }

        public static void Load() {
            try {
                string path = FilePath();
                // A missing file is created from the current field values and nothing is parsed.
                // If Load is the first thing to touch the fields, those values are still the
                // defaults.
                if(!File.Exists(path)) { Save(); RaidersMod.Log("settings: wrote defaults"); return; }
                CultureInfo inv = CultureInfo.InvariantCulture;
                foreach(string line in File.ReadAllLines(path)) {
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=', lines with '=' in first position (empty key), and
                    // lines that start with '#' after leading spaces. Unknown keys fall through
                    // the switch and are ignored.
                    if(eq <= 0 || line.TrimStart().StartsWith("#")) continue;
                    string k = line.Substring(0, eq).Trim();
                    string v = line.Substring(eq + 1).Trim();
                    switch(k) {
                        // Only the exact text true or 1 enables; anything else, including True,
                        // disables.
                        case "Enabled": Enabled = v == "true" || v == "1"; break;
                        // TryParse writes its out field even when it fails. So a value that does
                        // not parse sets the field to 0 rather than keeping its default, and the
                        // same holds for every numeric key below.
                        case "DaysBeforeFirstRaid": int.TryParse(v, out DaysBeforeFirstRaid); break;
                        case "MinDaysBetween": int.TryParse(v, out MinDaysBetween); break;
                        case "MaxDaysBetween": int.TryParse(v, out MaxDaysBetween); break;
                        case "BaseRaiders": int.TryParse(v, out BaseRaiders); break;
                        case "MaxRaiders": int.TryParse(v, out MaxRaiders); break;
                        // Floats need a period as the decimal separator, e.g. 400.5, whatever the
                        // system locale.
                        case "WealthPerRaider": float.TryParse(v, NumberStyles.Float, inv, out WealthPerRaider); break;
                        case "Difficulty": float.TryParse(v, NumberStyles.Float, inv, out Difficulty); break;
                        case "PawnWealth": float.TryParse(v, NumberStyles.Float, inv, out PawnWealth); break;
                        case "ItemWealth": float.TryParse(v, NumberStyles.Float, inv, out ItemWealth); break;
                        case "FreeWealth": float.TryParse(v, NumberStyles.Float, inv, out FreeWealth); break;
                        case "RaidersPerTier": float.TryParse(v, NumberStyles.Float, inv, out RaidersPerTier); break;
                    }
                }
                RaidersMod.Log($"settings loaded (enabled={Enabled}, base={BaseRaiders}, diff={Difficulty})");
            } catch(Exception ex) { RaidersMod.Log("settings load error: " + ex); }
        }

        public static void Save() {
            try {
                CultureInfo inv = CultureInfo.InvariantCulture;
                var sb = new System.Text.StringBuilder();
                // The header starts with '#', so Load skips it.
                sb.AppendLine("# RenriMex Raiders — difficulty settings (edit values, save, reload the game)");
                sb.AppendLine("Enabled=" + (Enabled ? "true" : "false"));
                sb.AppendLine("DaysBeforeFirstRaid=" + DaysBeforeFirstRaid);
                sb.AppendLine("MinDaysBetween=" + MinDaysBetween);
                sb.AppendLine("MaxDaysBetween=" + MaxDaysBetween);
                sb.AppendLine("BaseRaiders=" + BaseRaiders);
                sb.AppendLine("MaxRaiders=" + MaxRaiders);
                sb.AppendLine("WealthPerRaider=" + WealthPerRaider.ToString(inv));
                sb.AppendLine("Difficulty=" + Difficulty.ToString(inv));
                sb.AppendLine("PawnWealth=" + PawnWealth.ToString(inv));
                sb.AppendLine("ItemWealth=" + ItemWealth.ToString(inv));
                sb.AppendLine("FreeWealth=" + FreeWealth.ToString(inv));
                sb.AppendLine("RaidersPerTier=" + RaidersPerTier.ToString(inv));
                // Overwrites the whole file, so lines written by hand other than known keys are
                // not kept.
                File.WriteAllText(FilePath(), sb.ToString());
            } catch(Exception ex) { RaidersMod.Log("settings save error: " + ex); }
        }
    }
}
