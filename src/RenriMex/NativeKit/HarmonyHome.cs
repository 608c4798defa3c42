/*
 * Makes sure the Harmony assembly that the mod was built against can be had before anything that
 * names a HarmonyLib type runs: one already loaded in the process, or the 0Harmony.dll beside the
 * mod's own dll, loaded into the mod's AssemblyLoadContext. Names no HarmonyLib type itself, so it
 * runs even when Harmony is missing. Report appends a time-stamped line to the mod's log file in the
 * temp folder and never throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace RenriMex.NativeKit
{
    internal static class HarmonyHome
    {
        private const string HarmonyName = "0Harmony";

        /// <summary>True once the Harmony the mod was built against is loaded; else reports why and returns false.</summary>
        internal static bool Ensure(string mod, string logFile)
        {
            try
            {
                Assembly own = typeof(HarmonyHome).Assembly;
                AssemblyName wanted = own.GetReferencedAssemblies().First(a => a.Name == HarmonyName);
                if (AppDomain.CurrentDomain.GetAssemblies().Any(a => Fits(a.GetName(), wanted))) return true;
                string beside = Path.Combine(Path.GetDirectoryName(own.Location) ?? "", HarmonyName + ".dll");
                if (!File.Exists(beside))
                {
                    Report(mod, logFile, $"Harmony {wanted.Version} is not loaded and {beside} is missing");
                    return false;
                }
                var context = AssemblyLoadContext.GetLoadContext(own) ?? AssemblyLoadContext.Default;
                AssemblyName loaded = context.LoadFromAssemblyPath(beside).GetName();
                if (Fits(loaded, wanted)) return true;
                Report(mod, logFile, $"{beside} holds Harmony {loaded.Version}; the mod was built against {wanted.Version}");
                return false;
            }
            catch (Exception e)
            {
                Report(mod, logFile, "Harmony could not be loaded: " + e.Message);
                return false;
            }
        }

        /// <summary>The same assembly name, at the built-against version or newer.</summary>
        private static bool Fits(AssemblyName have, AssemblyName wanted) =>
            have.Name == wanted.Name && have.Version >= wanted.Version;

        internal static void Report(string mod, string logFile, string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile),
                    DateTime.Now.ToString("HH:mm:ss") + "  " + mod + ": " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
