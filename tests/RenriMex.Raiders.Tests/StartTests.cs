/*
 * Checks how the mod starts and stops. It covers starting through the game's dec loader and
 * through the RenriMex Hub, standing down for a second start or an older copy, and reading
 * settings.txt and options.txt at startup. Tests that need a fresh start use Game.Install to make
 * a separate install and Game.Child to run it, then inspect that child's output and log. Tests
 * that change menu options call Defaults in a finally block, because Settings and the options file
 * outlive a single test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AshRaiders;
using Ascent.Engine;
using Xunit;

namespace RenriMex.Raiders.Tests
{
    public class Starting
    {
        [Fact]
        public void TheGamesDecLoaderStartsTheMod()
        {
            Game.Start();
            string log = Game.LogSince(0);
            // Both the "initialising" and "initialised" lines must appear, and the dev menu must
            // gain "Force a raid now".
            Assert.Contains("Raiders initialising through the game mod loader", log);
            Assert.Contains("Raiders initialised.", log);
            Assert.Contains(CommandMenu.Developer.Commands, c => c.Label == "Force a raid now");
        }

        [Fact]
        public void AHubStartsTheModAndTheDecLoadersCopyStandsDown()
        {
            // The child is run with "--hub" so the hub starts the mod first. The copy loaded
            // through the game's loader then has to stand down.
            var (output, log) = Game.Child(Game.Install(), "--hub");
            Assert.Contains("Raiders initialising through the RenriMex Hub", log);
            Assert.Contains("already started through the RenriMex Hub; the copy loaded through the game mod loader stands down.", log);
            // The hub's tick drove the day-4 raid; the controls went to the hub, not to the game's menu.
            Assert.Contains("raiders=1", output);
            Assert.DoesNotContain("Raids enabled=", output);
        }

        [Fact]
        public void ASecondStartStandsDownSilentlyOnTheSameRouteAndWithALogLineOnAnother()
        {
            Game.Start();
            long mark = Game.Mark();
            // A second start on the route already in use logs nothing. A start on the other route
            // logs exactly one stand-down line. In both cases the dev command is not added a
            // second time.
            RaidersMod.ApplyAll("game mod loader");
            RaidersMod.StartFromLoader(new Dictionary<string, object> { ["Route"] = "RenriMex Hub" });
            string log = Game.LogSince(mark);
            Assert.Single(log.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.Contains("already started through the game mod loader; the copy loaded through the RenriMex Hub stands down.", log);
            Assert.Single(CommandMenu.Developer.Commands, c => c.Label == "Force a raid now");
        }

        [Fact]
        public void AnOlderCopyStandsTheModDown()
        {
            // With "--older" the mod stands down before initialising, so the child sees no
            // raiders.
            var (output, log) = Game.Child(Game.Install(), "--older");
            Assert.Contains("an older copy of Raiders (AshRaiders", log);
            Assert.DoesNotContain("initialising", log);
            Assert.Contains("raiders=0", output);
        }

        [Fact]
        public void SettingsTxtIsWrittenWithTheDefaultsAndEditedValuesAreReadAtTheNextStart()
        {
            Game.Start();
            Assert.Contains("settings: wrote defaults", Game.LogSince(0));
            string written = File.ReadAllText(Path.Combine(Game.ModFolder, "settings.txt"));
            Assert.Contains("DaysBeforeFirstRaid=4", written);
            string folder = Game.Install();
            // Changes two defaults and appends a commented-out line and an unknown key. The child
            // must load base=3 and diff=1.5, ignore the comment's 9, and spawn a raid of 3.
            File.WriteAllText(Path.Combine(folder, "settings.txt"),
                written.Replace("BaseRaiders=1", "BaseRaiders=3").Replace("Difficulty=1", "Difficulty=1.5") + "# BaseRaiders=9\nUnknown=2\n");
            var (output, log) = Game.Child(folder);
            Assert.Contains("settings loaded (enabled=True, base=3, diff=1.5)", log);
            Assert.Contains("raiders=3", output);
        }

        [Fact]
        public void TheOptionsControlsSetSettingsAndKeepTheirValueAcrossARestart()
        {
            Game.Start();
            try
            {
                Game.Option("Raids enabled", "false");
                Game.Option("Raid difficulty", "1.5");
                Game.Option("Raid frequency", "Rare");
                // Setting "Rare" frequency changes the days between raids to 6 to 12.
                Assert.Equal((false, 1.5f, 6, 12), (Settings.Enabled, Settings.Difficulty, Settings.MinDaysBetween, Settings.MaxDaysBetween));
                string folder = Game.Install();
                // Only options.txt is copied into the fresh install. The child shows the saved
                // values, and with raids off it spawns no raiders.
                File.Copy(Path.Combine(Game.ModFolder, "options.txt"), Path.Combine(folder, "options.txt"));
                var (output, _) = Game.Child(folder);
                Assert.Contains("Raids enabled=false", output);
                Assert.Contains("Raid difficulty=1.5", output);
                Assert.Contains("Raid frequency=Rare", output);
                Assert.Contains("raiders=0", output);
            }
            finally { Defaults(); }
        }

        [Fact]
        public void AMenuValueIsKeptWithinTheControlsRangeOrChoices()
        {
            Game.Start();
            try
            {
                // Difficulty 5 is capped at 2, and NaN leaves the 2 in place. An unknown choice
                // falls back to Normal, "7" sets Frequent with 2 to 4 days, and an unreadable
                // enabled value leaves raids on.
                Game.Option("Raid difficulty", "5");
                Assert.Equal(("2", 2f), (OptionsMenu.Find("Raid difficulty").Value, Settings.Difficulty));
                Game.Option("Raid difficulty", "NaN");
                Assert.Equal("2", OptionsMenu.Find("Raid difficulty").Value);
                Game.Option("Raid frequency", "Sometimes");
                Assert.Equal("Normal", OptionsMenu.Find("Raid frequency").Value);
                Game.Option("Raid frequency", "7");
                Assert.Equal(("Frequent", 2, 4), (OptionsMenu.Find("Raid frequency").Value, Settings.MinDaysBetween, Settings.MaxDaysBetween));
                Game.Option("Raids enabled", "maybe");
                Assert.True(Settings.Enabled);
            }
            finally { Defaults(); }
        }

        /// <summary>
        /// Puts the three shared controls back to the values the other tests expect.
        /// </summary>
        private static void Defaults()
        {
            Game.Option("Raids enabled", "true");
            Game.Option("Raid difficulty", "1");
            Game.Option("Raid frequency", "Normal");
        }
    }
}
