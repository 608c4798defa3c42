using System;
using System.IO;
using System.Reflection;

namespace AshRaiders
{
    /// <summary>
    /// TUNABLE RAID DIFFICULTY — saved next to the mod as settings.txt. Edit, save,
    /// reload the game.
    /// </summary>
    internal static class Settings
    {
        // defaults
        public static bool Enabled = true;
        public static int DaysBeforeFirstRaid = 4;
        public static int MinDaysBetween = 3;
        public static int MaxDaysBetween = 6;
        public static int BaseRaiders = 1;
        public static int MaxRaiders = 20;
        public static float WealthPerRaider = 400f;   // extra wealth needed per raider above the first
        public static float Difficulty = 1.0f;        // global multiplier on raid size
        public static float PawnWealth = 50f;         // wealth credit per colonist
        public static float ItemWealth = 1f;          // wealth credit per unit of loose items
        public static float FreeWealth = 600f;        // wealth never counted (a starting crew)
        /// <summary>Extra raiders per point of the valued net-worth tier. Only consulted
        /// when Wealth &amp; Trade is enabled; otherwise the direct wealth reading above drives
        /// the raid size.</summary>
        public static float RaidersPerTier = 4f;

        private static string FilePath()
        {
            // The settings file lives one folder above the folder holding the mod's assembly. When
            // there is no parent folder, it falls back to the assembly's own folder.
            var modDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            var root = Directory.GetParent(modDir)?.FullName ?? modDir;
            return System.IO.Path.Combine(root, "settings.txt");
        }

        /// <summary>Read settings.txt, or write the defaults if it doesn't exist yet.</summary>
        public static void Load()
        {
            try
            {
                var path = FilePath();
                // A missing file is created from the current defaults. Those defaults then stay in
                // effect for this load.
                if (!File.Exists(path)) { Save(); RaidersMod.Log("settings: wrote defaults"); return; }
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var eq = raw.IndexOf('=');
                    // This skips lines with no '=', lines that start with '=', and '#' comment
                    // lines. Unknown keys fall through the switch and are ignored. When a key
                    // appears twice, the later line wins.
                    if (eq <= 0 || raw.TrimStart().StartsWith("#")) continue;
                    var k = raw.Substring(0, eq).Trim();
                    var v = raw.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        // This check is case-sensitive. Any value other than "true" or "1" turns
                        // raids off.
                        case "Enabled": Enabled = v == "true" || v == "1"; break;
                        case "DaysBeforeFirstRaid": int.TryParse(v, out DaysBeforeFirstRaid); break;
                        case "MinDaysBetween": int.TryParse(v, out MinDaysBetween); break;
                        case "MaxDaysBetween": int.TryParse(v, out MaxDaysBetween); break;
                        case "BaseRaiders": int.TryParse(v, out BaseRaiders); break;
                        case "MaxRaiders": int.TryParse(v, out MaxRaiders); break;
                        // The floats are parsed with the invariant culture so that "0.5" reads the
                        // same in every locale. Save writes them back the same way.
                        case "WealthPerRaider": float.TryParse(v, System.Globalization.NumberStyles.Float, inv, out WealthPerRaider); break;
                        case "Difficulty": float.TryParse(v, System.Globalization.NumberStyles.Float, inv, out Difficulty); break;
                        case "PawnWealth": float.TryParse(v, System.Globalization.NumberStyles.Float, inv, out PawnWealth); break;
                        case "ItemWealth": float.TryParse(v, System.Globalization.NumberStyles.Float, inv, out ItemWealth); break;
                        case "FreeWealth": float.TryParse(v, System.Globalization.NumberStyles.Float, inv, out FreeWealth); break;
                        case "RaidersPerTier": float.TryParse(v, System.Globalization.NumberStyles.Float, inv, out RaidersPerTier); break;
                    }
                }
                RaidersMod.Log($"settings loaded (enabled={Enabled}, base={BaseRaiders}, diff={Difficulty})");
            }
            catch (Exception e) { RaidersMod.Log("settings load error: " + e); }
        }

        /// <summary>Rewrite settings.txt with the current values (for format upgrades).</summary>
        public static void Save()
        {
            try
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var sb = new System.Text.StringBuilder();
                // Save writes only the known keys with their current values. Any hand-written
                // comments or unknown lines in the file are lost.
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
                File.WriteAllText(FilePath(), sb.ToString());
            }
            catch (Exception e) { RaidersMod.Log("settings save error: " + e); }
        }
    }
}
