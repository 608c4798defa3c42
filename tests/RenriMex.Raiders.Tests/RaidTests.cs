/*
 * Runs the raid scheduler through game days and ticks and checks the results: when raids arrive,
 * how big they are, where raiders spawn, how the raid timer is saved and restored, what the dev
 * commands do and what raid pressure is published. Game.Mark records a point in time, and LogSince
 * and RaidDays then report only what happened after it. Tests that change options, weather or
 * published capabilities put them back in finally blocks, because this state outlives the test and
 * later tests expect the defaults.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AshRaiders;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using Xunit;

namespace RenriMex.Raiders.Tests
{
    public class Raids
    {
        [Fact]
        public void RaidsComeAfterTheGraceWindowThenMinToMaxDaysApart()
        {
            Game.NewGame();
            long mark = Game.Mark();
            // One tick short of four days, no raider has appeared. After eight more days the first
            // raid is on day 4, and the second follows 3 to 6 days after it.
            Game.Ticks(4 * WorldTime.TicksPerDay - 1);
            Assert.Empty(Game.Raiders());
            Game.Days(8);
            int[] days = Game.RaidDays(mark);
            Assert.Equal(4, days[0]);
            Assert.InRange(days[1] - days[0], 3, 6);
        }

        [Fact]
        public void ADueRaidWaitsForTheHomeMapAndNoneComeWhileRaidsAreOff()
        {
            World world = Game.NewGame();
            long mark = Game.Mark();
            Game.Days(1);
            // While a 16x8x16 map is active, a raid that comes due cannot start. It waits until
            // the home map returns after day 6, and then arrives.
            world.ActiveMap = new Map(new Vector3I(16, 8, 16), 0);
            Game.Days(5);
            world.ActiveMap = world.HomeMap;
            Game.Days(1);
            try
            {
                // With raids off, twelve more days bring no raid. The finally block turns raids
                // back on even if the test fails, so the only raid recorded is the one on day 6.
                Game.Option("Raids enabled", "false");
                Game.Days(12);
            }
            finally { Game.Option("Raids enabled", "true"); }
            Assert.Equal(new[] { 6 }, Game.RaidDays(mark));
        }

        [Fact]
        public void AStormBringsARaidThatIsDueSoonForwardUnderCover()
        {
            // The game is loaded on day 7 with raid timer "10|4". The expected log line reports a
            // raid on day 8 that was brought forward 2 days, which means it was due on day 10.
            World world = Game.Loaded(7, "10|4");
            var notices = new List<string>();
            world.Notifications.Posted += dec => notices.Add(dec.Description);
            long mark = Game.Mark();
            try
            {
                // A named severe storm with sight at 0.3 is what counts as cover in this test.
                Game.Weather(new Dictionary<string, object> { ["Severe"] = "dust_storm", ["SevereLabel"] = "Great Dust Storm", ["Sight"] = 0.3 });
                Game.Ticks(119);
            }
            finally { Game.Weather(null); }
            Assert.Contains("AUTO-RAID day 8: 1 raider(s) (wealth 330) — brought forward 2 day(s), under cover of the Great Dust Storm", Game.LogSince(mark));
            Assert.EndsWith("They came under cover of the Great Dust Storm.", Assert.Single(notices));
        }

        [Fact]
        public void NoCoverFromAClearSkyANamelessStormOrTooSoonAfterTheLastRaid()
        {
            // Each case is one way cover is refused: sight 0.7 is too clear, the storm id is
            // empty, sight is not a number, and the last case repeats a thick storm but loads on
            // day 5 with timer "7|4". The test passes only if none of the four brings a raid.
            var cases = new (int Day, string Timer, Dictionary<string, object> Report)[]
            {
                (7, "10|4", new Dictionary<string, object> { ["Severe"] = "dust_storm", ["Sight"] = 0.7 }),
                (7, "10|4", new Dictionary<string, object> { ["Severe"] = "", ["Sight"] = 0.1 }),
                (7, "10|4", new Dictionary<string, object> { ["Severe"] = "dust_storm", ["Sight"] = "thick" }),
                (5, "7|4", new Dictionary<string, object> { ["Severe"] = "dust_storm", ["Sight"] = 0.1 }),
            };
            long mark = Game.Mark();
            try
            {
                foreach (var c in cases)
                {
                    Game.Loaded(c.Day, c.Timer);
                    Game.Weather(c.Report);
                    Game.Ticks(119);
                }
            }
            finally { Game.Weather(null); }
            Assert.Empty(Game.RaidDays(mark));
        }

        [Fact]
        public void RaidSizeFollowsColonyWealthOrTheNetWorthTierACompanionPublishes()
        {
            Game.NewGame();
            Game.AddSteel(2000);
            Game.Dev("Force a raid now");
            // With 2000 steel and no published tier, the colony's wealth gives a raid of 5.
            Assert.Equal(5, Game.Raiders().Count);
            try
            {
                // A published net-worth tier of 1.5 adds 7 raiders to the wealth-based 5. The
                // published total of 12345 becomes the event's WealthBasis.
                Companion.Host.PublishCapability("renrimex.wealth", "colony.net_worth.tier", 1, () => 1.5, 0d);
                Companion.Host.PublishCapability("renrimex.wealth", "colony.net_worth.total", 1, () => 12345d, 0d);
                Game.Dev("Force a raid now");
                Assert.Equal(5 + 7, Game.Raiders().Count);
                Assert.Equal(12345L, Game.Events.Last(e => e.Name == "RaidIncoming").Data["WealthBasis"]);
            }
            finally { Unpublish(); }
        }

        [Fact]
        public void RaidSizeStaysBetweenBaseAndMaxRaidersAndABrokenTierFallsBackToWealth()
        {
            Game.NewGame();
            Game.AddSteel(2000);
            double tier = 10;
            try
            {
                Companion.Host.PublishCapability("renrimex.wealth", "colony.net_worth.tier", 1, () => tier, 0d);
                // A tier of 10 is capped at 20 raiders, and a tier of -3 is raised to the floor of
                // 1. A NaN tier is ignored, and the size falls back to the 5 that wealth gives.
                Assert.Equal(20, Raid.RaidSize());
                tier = -3;
                Assert.Equal(1, Raid.RaidSize());
                tier = double.NaN;
                Assert.Equal(5, Raid.RaidSize());
            }
            finally { Unpublish(); }
        }

        private static void Unpublish()
        {
            // Capabilities are removed by an "owner/name@version" key, one call for each
            // capability these tests publish.
            Game.Unpublish("renrimex.wealth/colony.net_worth.tier@1");
            Game.Unpublish("renrimex.wealth/colony.net_worth.total@1");
        }

        [Fact]
        public void ARaidIsAHostileGroupGuardingTheColonyFromTheMapsEdges()
        {
            World world = Game.NewGame();
            // The colony is collected before the raid: every buildable plus every player-faction
            // human, the set the guard area has to cover.
            var colony = world.HomeMap.SpawnedEntities.Where(e => e.HasComponent<BuildableComponent>() || (e as Human)?.Faction == FactionDecOf.Player).ToList();
            Game.Dev("Force a raid — 5 raiders");
            AgentGroup group = Assert.Single(world.HomeMap.AgentGroupManager.Groups);
            Assert.Equal(("Hostiles", 5), (group.Faction.DecName, group.Members.Count));
            AabbI area = Assert.IsType<Objective_GuardArea>(group.Objective).Bounds;
            Assert.All(colony, e => Assert.True(Inside(e.PositionWorld.ToMapSpace(), area)));
            Assert.All(Game.Raiders(), r =>
            {
                Vector3I tile = r.PositionWorld.ToMapSpace();
                // Each raider has to stand on an edge tile of the home map, at X or Z equal to 0
                // or 63, and belong to the single hostile group.
                Assert.True(tile.X == 0 || tile.X == 63 || tile.Z == 0 || tile.Z == 63);
                Assert.Same(group, r.Group);
            });
            Assert.Equal(new[] { "RaidIncoming", "RaidSpawned" }, Game.Events.Select(e => e.Name));
            // The two events carry Size and Faction, then Count and Forced, which for a forced
            // 5-raider raid read "5 Hostiles 5 True".
            Assert.Equal("5 Hostiles 5 True", $"{Game.Events[0].Data["Size"]} {Game.Events[0].Data["Faction"]} {Game.Events[1].Data["Count"]} {Game.Events[1].Data["Forced"]}");
        }

        /// <summary>
        /// The check is half-open on each axis: Position counts as inside and Position + Size does
        /// not. For example, Position.X 10 with Size.X 5 covers X from 10 to 14.
        /// </summary>
        private static bool Inside(Vector3I t, AabbI a) =>
            t.X >= a.Position.X && t.X < a.Position.X + a.Size.X && t.Y >= a.Position.Y && t.Y < a.Position.Y + a.Size.Y
            && t.Z >= a.Position.Z && t.Z < a.Position.Z + a.Size.Z;

        [Fact]
        public void ThePlayersNoticeIsPostedAndTakenOutOfTheSavedList()
        {
            World world = Game.NewGame();
            var posted = new List<WorldEventDec>();
            world.Notifications.Posted += posted.Add;
            Game.Dev("Force a raid now");
            WorldEventDec notice = Assert.Single(posted);
            Assert.Equal(("Raiders incoming", "MajorThreat"), (notice.Label, notice.Severity.DecName));
            Assert.IsType<ImageTexture>(notice.NotificationIcon);
            // Reads NotificationManager's private "notifications" list by reflection. It must be
            // empty, which shows the raid notice was posted but not kept in the list that gets
            // saved.
            var saved = (IList)typeof(NotificationManager).GetField("notifications", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world.Notifications);
            Assert.Empty(saved);
        }

        [Fact]
        public void TheRaidTimerSurvivesASaveAndALoadAndANewWorldStartsAFreshGraceWindow()
        {
            World world = Game.NewGame();
            Game.Days(5);
            string save = Path.Combine(Game.Temp, "colony.save"), again = Path.Combine(Game.Temp, "again.save");
            world.Save(save);
            // The raid timer is stored under "native.renrimex.raiders=" with its '|'
            // percent-encoded as %7C. After five days the line ends in "|4", while a fresh world
            // saved after one day writes "4|-1".
            string timer = File.ReadAllLines(save).Single(l => l.StartsWith("native.renrimex.raiders="));
            Assert.EndsWith("%7C4", timer);
            Game.NewGame();
            Game.Days(1);
            World.Active.Save(again);
            Assert.Contains("native.renrimex.raiders=4%7C-1", File.ReadAllLines(again));
            long mark = Game.Mark();
            // Loading the first save logs the restore, and saving again writes exactly the same
            // timer line.
            World.Load(save);
            Assert.Contains("[save] raid timer restored", Game.LogSince(mark));
            World.Active.Save(again);
            Assert.Contains(timer, File.ReadAllLines(again));
        }

        [Fact]
        public void ASaveWithoutOrWithBrokenRaidDataStartsAFreshGraceWindow()
        {
            long mark = Game.Mark();
            // A save with no raid data (null) and one with unreadable data ("garbage") both start
            // a fresh grace window. Loaded on day 2, each brings its raid on day 6.
            Game.Loaded(2, null);
            Game.Days(5);
            Assert.Contains("[save] no saved raid timer", Game.LogSince(mark));
            Game.Loaded(2, "garbage");
            Game.Days(5);
            Assert.Equal(new[] { 6, 6 }, Game.RaidDays(mark));
        }

        [Fact]
        public void EachDevCommandDoesWhatItsLabelSays()
        {
            World world = Game.NewGame();
            long mark = Game.Mark();
            Game.Dev("Force a raid now");
            // A forced raid in a new game has one raider.
            Assert.Single(Game.Raiders());
            var armed = new List<Human>();
            foreach (int n in new[] { 5, 10, 20, 30 })
            {
                int before = Game.Raiders().Count;
                // Each size is spawned twice, unarmed and then with random weapons, adding 2n
                // raiders. Skipping before + n keeps only the armed batch.
                Game.Dev($"Force a raid — {n} raiders");
                Game.Dev($"Force a raid — {n} raiders, random weapons");
                Assert.Equal(before + 2 * n, Game.Raiders().Count);
                armed.AddRange(Game.Raiders().Skip(before + n));
            }
            var rifles = armed.Where(r => r.Inventory.EquippedWeapons[0]?.Dec.DecName == "Rifle").ToList();
            Assert.NotEmpty(rifles);
            // Each rifle raider holds 30 loaded rounds and carries exactly one item, a stack of 60
            // RifleRounds.
            Assert.All(rifles, r => Assert.Equal((30, "RifleRounds", 60),
                (r.Inventory.EquippedWeapons[0].LoadedAmmo, r.Inventory.Items.Single().Dec.DecName, r.Inventory.Items.Single().StackCount)));
            // The Minigun is heavier than a raider can carry.
            Assert.DoesNotContain(armed, r => r.Inventory.EquippedWeapons[0]?.Dec.DecName == "Minigun");
            Assert.Contains("[dev] arming failed (TryEquipWeapon refused) — weapon=Minigun", Game.LogSince(mark));

            // Both spawn commands drop their items at the first player colonist's position, in the
            // order given below.
            Game.Dev("Spawn 1 of every gun");
            Game.Dev("Spawn every ammo type");
            Vector3 colonist = world.HomeMap.GetSpawnedEntities<Human>().First(h => h.Faction == FactionDecOf.Player).PositionWorld;
            var dropped = world.HomeMap.GetSpawnedEntities<Item>().Where(i => i.PositionWorld.Equals(colonist)).Select(i => $"{i.Dec.DecName} x{i.StackCount}");
            Assert.Equal(new[] { "Rifle x1", "Shotgun x1", "Machete x1", "Minigun x1", "RifleRounds x200", "Shells x50" }, dropped);
        }

        [Fact]
        public void RaidPressureIsPublishedAndFollowsTheRaidSize()
        {
            Game.NewGame();
            Assert.True(Companion.Host.TryQuery("renrimex.raiders", "raid.pressure", 1, out double pressure));
            Assert.Equal(0d, pressure);
            Game.AddSteel(2000);
            Game.Days(2);
            // After two game days and a 2.1 s real-time sleep, the pressure has moved from 0. The
            // value 4/19 equals (5 − 1) / (20 − 1): the 5-raider size from 2000 steel, placed
            // within the 1 to 20 range seen in the RaidSize test.
            Thread.Sleep(2100);
            Companion.Host.TryQuery("renrimex.raiders", "raid.pressure", 1, out pressure);
            Assert.Equal(4d / 19, pressure, 6);
        }
    }
}
