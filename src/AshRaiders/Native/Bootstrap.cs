/*
 * Starts the mod during the game's dec loading. PostLoad calls Start only when HarmonyHome.Ensure
 * returns true, and any startup exception is written to the mod's log file instead of escaping
 * into the loader.
 */
using System;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;

namespace AshRaiders.Native {
    /// <summary>Entry point: the game's dec loader creates this dec and calls PostLoad, which starts the mod.</summary>
    public class Bootstrap : Dec.Dec {
        public override void PostLoad(Action<string> reporter) {
            try {
                if(HarmonyHome.Ensure("Raiders", "ashraiders.log")) Start();
            } catch(Exception ex) { HarmonyHome.Report("Raiders", "ashraiders.log", "could not start: " + ex); }
        }

        /// <summary>
        /// NoInlining keeps Start a separate method, so the types it references are resolved only
        /// when it runs, inside the try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start() {
            RaidersMod.ApplyAll("game mod loader");
        }
    }
}
