/*
 * Drives automatic raids from a per-world day timer. Schedule starts a grace window, and on the
 * due day, or earlier under storm cover, it calls Trigger, which sizes the raid, spawns it and
 * picks the next due day. The timer is two static day numbers: SaveState saves them as a
 * "next|last" string, LoadState restores them, and TrackWorld clears them when a different world
 * object appears unless a load is waiting for it. SpawnUnderCover posts the events and the player
 * notice first, then builds one hostile group guarding the colony's bounding box and spawns
 * raiders on random map edges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dec;
using Godot;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshRaiders {
    /// <summary>
    /// Auto-raids. Raid size comes from the shared `renrimex.wealth` net-worth tier when another mod publishes it,
    /// otherwise from a local wealth heuristic. Each day it checks the raid schedule and when a raid is due it
    /// spawns a Hostile raiding party at the map edge, ordering them to march on the colony (GuardAreaObjective
    /// around the player's buildings). A raid is NEVER brought forward unless a notable storm gives cover and the
    /// raid is due within a couple of days.
    /// </summary>
    internal static class Raid {
        // ============================== save state + per-world reset ==============================
        // The raid timer must survive a reload: it is saved as one "next|last" line, persisted by the
        // NativeKit host.
        internal const int BlobVersion = 1;

        // The world the timer belongs to. If a load lands with no world active (title screen / mid-load), the
        // load is marked pending and the next TrackWorld() keeps the loaded timer for the world that appears.
        private static readonly System.WeakReference<object> _world = new System.WeakReference<object>(null);
        /// <summary>
        /// Set when LoadState runs with no active world; it makes the next TrackWorld adopt the new
        /// world without wiping the timer just loaded.
        /// </summary>
        private static bool _loadPending;

        /// <summary>
        /// Example: next raid day 14 and last raid day 10 give "14|10"; "-1|-1" means no timer yet.
        /// </summary>
        internal static string SaveState()
        {
            // A new world is resolved first so its fresh timer is what gets saved; no Schedule() here.
            if(World.Active != null) TrackWorld(World.Active);
            return _nextRaidDay.ToString(CultureInfo.InvariantCulture) + "|" + _lastTriggerDay.ToString(CultureInfo.InvariantCulture);
        }

        internal static void LoadState(SaveLoad s)
        {
            // Both stay -1 when the blob is missing, empty or has fewer than two parts. A part
            // that is present but does not parse becomes 0, because TryParse writes its out value
            // on failure.
            int n = -1, l = -1;
            if(s != null && s.Existed && !string.IsNullOrEmpty(s.Data)) {
                string[] p = s.Data.Split('|');
                if(p.Length >= 2) {
                    int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                    int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out l);
                }
            }
            // The loaded values replace the timer outright; a -1 next day makes the next Schedule
            // start a fresh grace window.
            _nextRaidDay = n;
            _lastTriggerDay = l;

            // Remember the world the loaded timer belongs to.
            World w = World.Active;
            if(w != null) {
                _world.SetTarget(w);
                _loadPending = false;
            } else {
                _loadPending = true;           // TrackWorld adopts the next world that appears
            }

            RaidersMod.Log(s != null && s.Existed
                ? $"[save] raid timer restored (next raid day {_nextRaidDay}, last raid day {_lastTriggerDay})"
                : "[save] no saved raid timer — a fresh grace period starts");
        }

        /// <summary>
        /// -1 means unset. A _nextRaidDay of -1 starts the grace window on the next Schedule, and a
        /// _lastTriggerDay of -1 blocks any early raid until a first raid has happened.
        /// </summary>
        private static int _nextRaidDay = -1;
        private static int _lastTriggerDay = -1;

        /// <summary>New game in the SAME process without a restart (Escape > Abandon > New Game) would keep the
        /// static timer — a stale _lastTriggerDay / _nextRaidDay from the old colony. The first call in a new
        /// world object resets everything to fresh.</summary>
        private static void TrackWorld(World w) {
            // The same world object as last time keeps its timer. A target that was collected or
            // never set counts as a new world.
            if(_world.TryGetTarget(out object last) && ReferenceEquals(w, last)) return;
            _world.SetTarget(w);
            if(_loadPending) {
                // Save load into a world the WeakReference hadn't seen yet: KEEP the loaded timer. A later
                // New Game in the same process still goes through the reset below.
                _loadPending = false;
                return;
            }
            _nextRaidDay = -1;
            _lastTriggerDay = -1;
        }

        /// <summary>Wealth = player pawns + loose and stored goods, weighted. Counting pawns AND goods is what makes
        /// raids answer "how much do you have?". Tune PawnWealth/ItemWealth in the settings.</summary>
        public static int Wealth() {
            // Any failure while scanning the map gives 0, which the fallback sizing treats as no
            // wealth beyond the free amount.
            try {
                Map map = World.Active?.ActiveMap; if(map == null) return 0;
                int pawns = map.GetSpawnedEntities<Human>().Count(h => h.Faction == FactionDecOf.Player);
                // Loose items exclude those inside containers, so goods in storage are counted
                // once, through each container's contents.
                int loose = map.GetSpawnedEntities<Item>().Where(it => !it.InContainer).Sum(it => it.StackCount);
                int stocked = map.GetSpawnedEntities<StorageContainer>().Sum(s => s.GetContents().Sum(it => it.StackCount));
                // Example with defaults: 3 colonists and 500 goods give 3 x 50 + 500 x 1 = 650;
                // the cast drops any fraction.
                return (int)(pawns * Settings.PawnWealth + (loose + stocked) * Settings.ItemWealth);
            } catch(Exception ex) { RaidersMod.Log("wealth calc error: " + ex); return 0; }
        }

        /// <summary>Wealth & Trade's net-worth tier via the shared `renrimex.wealth` broker. AshRaiders owns the
        /// formula; Wealth & Trade only computes and publishes the score. `tier` drives the difficulty maths;
        /// `total` is the point value reported with the incoming raid.</summary>
        public static bool TryValuedNetWorth(out double tier, out long total) {
            // Outputs are zeroed first, so a false return never leaves stale values.
            tier = 0; total = 0;
            try {
                IModHost2 h = RaidersMod.Host; if(h == null) return false;
                // Returns false, and the caller falls back to local wealth, in three cases: there
                // is no host with the extended interface, the tier query fails, or the tier is NaN
                // or infinite. A negative tier is raised to 0.
                if(!h.TryQuery<double>("renrimex.wealth", "colony.net_worth.tier", 1, out double t) || double.IsNaN(t) || double.IsInfinity(t)) return false;
                tier = Math.Max(0d, t);
                // The total is optional: a failed or non-finite query leaves it 0 while the method
                // still returns true. A value above long.MaxValue is capped before the cast.
                if(h.TryQuery<double>("renrimex.wealth", "colony.net_worth.total", 1, out double tot) && !double.IsNaN(tot) && !double.IsInfinity(tot)) total = (long)Math.Max(0d, Math.Min(tot, long.MaxValue));
                return true;
            } catch(Exception ex) { RaidersMod.Log("net_worth query error: " + ex); }
            return false;
        }

        /// <summary>Raid size. With Wealth & Trade it's tier-based — base + round(tier x raidersPerTier x difficulty), clamped —
        /// because the raw point score bounces around near thresholds. Without it, one raider per WealthPerRaider of
        /// wealth beyond FreeWealth, scaled by difficulty, clamped.</summary>
        public static int RaidSize() {
            // Example: tier 1.5 with RaidersPerTier 4 and Difficulty 1 gives 1 + round(6) = 7
            // raiders. Math.Round rounds halves to even, so a product of 2.5 adds 2, not 3.
            if(TryValuedNetWorth(out double t, out _)) { int n = Settings.BaseRaiders + (int)Math.Round(t * Settings.RaidersPerTier * Settings.Difficulty); return Math.Max(Settings.BaseRaiders, Math.Min(Settings.MaxRaiders, n)); }
            // Example with defaults: wealth 1400 gives floor((1400 - 600) / 400 x 1) = 2 bonus
            // raiders, for 3 in all. Wealth at or below FreeWealth gives no bonus.
            int bonus = (int)Math.Floor(Math.Max(0f, Wealth() - Settings.FreeWealth) / Math.Max(1f, Settings.WealthPerRaider) * Settings.Difficulty);
            // If MaxRaiders is below BaseRaiders, BaseRaiders wins, so the result is never below
            // BaseRaiders.
            return Math.Max(Settings.BaseRaiders, Math.Min(Settings.MaxRaiders, Settings.BaseRaiders + bonus));
        }

        /// <summary>
        /// Calling this several times on one day raids at most once, because Trigger records the
        /// day in _lastTriggerDay.
        /// </summary>
        public static void Schedule() {
            World w = World.Active;
            if(w == null) return;
            // Runs before the Enabled check, so a world change still clears the timer while raids
            // are off.
            TrackWorld(w);                                 // new world object (New Game w/o restart) → fresh timer
            if(!Settings.Enabled) return;
            // Raids happen only on the base map.
            if(w.ActiveMap == null || w.ActiveMap != w.HomeMap) return;

            int day = w.Time.CurrentDay;
            // Example: a first call on day 10 with DaysBeforeFirstRaid 4 sets the due day to 14
            // and returns without a raid.
            if(_nextRaidDay < 0) { _nextRaidDay = day + Settings.DaysBeforeFirstRaid; return; }   // grace window starts now
            // An overdue raid, e.g. one missed while raids were off or the player was away from
            // the home map, fires on the first qualifying call.
            if(day >= _nextRaidDay && day != _lastTriggerDay) { Trigger(day, null); return; }

            // The ONLY time an early raid ever happens: a notable storm gives cover now and the raid is due
            // within the next couple of days.
            if(_lastTriggerDay >= 0 && day != _lastTriggerDay && day - _lastTriggerDay >= Settings.MinDaysBetween &&
               _nextRaidDay - day >= 1 && _nextRaidDay - day <= CoverDaysAhead && TryStormCover(out string storm))
                Trigger(day, storm);
        }

        /// <summary>
        /// Example: last raid on day 20, MinDaysBetween 3, due day 25. On day 23 the gap is 3 and
        /// the raid is 2 days out, so a storm with sight at or below 0.6 triggers it then; on day
        /// 22 the gap is only 2 and it waits.
        /// </summary>
        internal const int CoverDaysAhead = 2;
        internal const double CoverSight = 0.6;        // visibility at or below which a storm gives cover

        /// <summary>A raid may come early ONLY under cover: a severe storm cutting visibility now. That makes an
        /// early raid a consequence of the weather rather than random punishment.</summary>
        private static bool TryStormCover(out string storm) {
            // storm is empty whenever the method returns false.
            storm = "";
            var r = WeatherReport.Now();
            if(r == null || !(r.TryGetValue("Severe", out var sv) && sv is string s && s.Length > 0)) return false;
            // Sight is 1 when the report does not publish it, so a severe storm without a
            // visibility value never gives cover.
            if(WeatherReport.Sight(r) > CoverSight) return false;
            // The readable SevereLabel is preferred for the notice text; otherwise the raw Severe
            // string is used.
            storm = r.TryGetValue("SevereLabel", out var lbl) && lbl is string ls && ls.Length > 0 ? ls : s;
            return true;
        }

        private static void Trigger(int day, string cover) {
            // Computed before _nextRaidDay moves: a raid due on day 25 triggered on day 23 reads
            // "brought forward 2 day(s)".
            string note = cover == null ? "" : $" — brought forward {_nextRaidDay - day} day(s), under cover of the {cover}";
            // Recorded before spawning, so the day counts as raided even if no raider spawns, and
            // later Schedule calls that day do nothing.
            _lastTriggerDay = day;
            int n = RaidSize();
            RaidersMod.Log($"AUTO-RAID day {day}: {n} raider(s) (wealth {Wealth()}){note}");
            SpawnUnderCover(n, false, cover);
            // Godot's integer RandRange includes both ends, so with 3 and 6 the next raid falls 3
            // to 6 days after this one.
            _nextRaidDay = day + GD.RandRange(Settings.MinDaysBetween, Settings.MaxDaysBetween);
        }

        /// <summary>Dev/testing: spawn <paramref name="count"/> raiders immediately (forced, bypasses the schedule).
        /// Returns the spawned humans; logs everything. Safe to call repeatedly.</summary>
        public static List<Human> Spawn(int count, bool forced = false) => SpawnUnderCover(count, forced, null);

        /// <summary>
        /// Returns the raiders that actually spawned. The list is empty when the map, the decs or
        /// the group manager are missing, and shorter than count when the spawner returns something
        /// other than a Human.
        /// </summary>
        internal static List<Human> SpawnUnderCover(int count, bool forced, string cover) {
            var spawned = new List<Human>();
            Map map = World.Active?.ActiveMap;
            if(map == null) { RaidersMod.Log("spawn: no active map"); return spawned; }

            FactionDec hostiles = Dec.Database<FactionDec>.Get("Hostiles");
            ArchetypeDec raider = Dec.Database<ArchetypeDec>.Get("Raider");
            if(hostiles == null || raider == null) {
                RaidersMod.Log($"spawn: missing dec (Hostiles={hostiles != null}, Raider={raider != null})");
                return spawned;
            }

            // The map must own an AgentGroupManager for a hostile group to exist; the faction relationship is
            // logged for diagnosis.
            if(map.AgentGroupManager == null) { RaidersMod.Log("spawn: map has no AgentGroupManager — no raid"); return spawned; }
            FactionManager fm = World.Active.FactionManager;
            RaidersMod.Log($"relationship Hostiles->Player = {fm.GetRelationship(hostiles, FactionDecOf.Player)}");

            // Posted BEFORE the spawn so the player sees the warning.
            long basis = TryValuedNetWorth(out _, out long total) ? total : Wealth();   // shown value, aligned with raid size
            // WealthBasis is the published total when the net-worth query succeeds, otherwise
            // local wealth, matching the source RaidSize used. The event and the notice go out
            // even if no raider spawns afterwards.
            Emit("RaidIncoming", new Dictionary<string, object> { ["Size"] = count, ["Faction"] = "Hostiles", ["WealthBasis"] = basis, ["EtaDays"] = 0 });
            RaidNotice.Post(cover);

            // A group whose objective is GuardAreaObjective over the WHOLE colony, so the hostile group attacks
            // what it finds in the area.
            AabbI area = ColonyBounds(map);
            // One group holds the whole party, so every raider shares the same guard-area
            // objective.
            AgentGroup group = map.AgentGroupManager.CreateGroup(hostiles);
            group.Objective = new Objective_GuardArea { Bounds = area };
            RaidersMod.Log($"raid group created: guard-area objective over the colony at {area}");

            int sx = map.Data.Bounds.X, sz = map.Data.Bounds.Z;
            int okCount = 0;
            for(int i = 0; i < count; i++) {
                // Picks a random edge: 0 and 1 are the low and high Z edges, 2 and 3 the low and
                // high X edges. Along the edge a raider stays at least two tiles from the corners.
                // Math.Max(3, ...) keeps the range valid on maps narrower than six tiles.
                int tx, tz; switch(GD.RandRange(0, 3)) {
                    case 0: tx = GD.RandRange(2, Math.Max(3, sx - 3)); tz = 0; break;
                    case 1: tx = GD.RandRange(2, Math.Max(3, sx - 3)); tz = sz - 1; break;
                    case 2: tx = 0; tz = GD.RandRange(2, Math.Max(3, sz - 3)); break;
                    default: tx = sx - 1; tz = GD.RandRange(2, Math.Max(3, sz - 3)); break;
                }
                // Spawn height is the terrain height at that column, so raiders start on the
                // ground.
                int ty = map.GetTerrainHeightAtPosition(tx, tz);
                Vector3 pos = new Vector3I(tx, ty, tz).ToWorldSpace();
                // Hostile faction + Raider archetype through the public spawner.
                if(AgentSpawnUtils.SpawnArchetypeAtLocation(map, raider, pos, Vector3.Zero, hostiles) is Human human) {
                    group.AssignAgent(human);
                    spawned.Add(human); okCount++;
                    RaidersMod.Log($"  raider spawned at tile ({tx},{ty},{tz}), group member: {human.Group == group}");
                }
            }
            RaidersMod.Log($"RAID: spawned {okCount}/{count} raider(s)");
            // RaidSpawned fires only when at least one raider appeared; Forced is passed through
            // from the caller.
            if(okCount > 0) Emit(RaidSpawned, new Dictionary<string, object> { ["Count"] = okCount, ["Wealth"] = Wealth(), ["Forced"] = forced });
            return spawned;
        }

        /// <summary>Publish a raid event on the shared bus. A missing/faulting subscriber must never unwind a raid.</summary>
        private const string RaidSpawned = "RaidSpawned";
        /// <summary>
        /// With no host the call does nothing; any exception during delivery is logged and
        /// swallowed.
        /// </summary>
        private static void Emit(string eventName, Dictionary<string, object> payload) {
            try { RaidersMod.Host?.Emit(eventName, payload); }
            catch(Exception ex) { RaidersMod.Log("[events] " + eventName + " not delivered: " + ex.Message); }
        }

        /// <summary>Tile-space AABB around everything the player has built + its pawns — the area raiders attack.</summary>
        internal static AabbI ColonyBounds(Map map) {
            var pts = new List<Vector3>();
            try {
                // Any entity with a BuildableComponent counts, whatever its faction, plus
                // player-faction humans. A scan failure keeps the points gathered so far.
                foreach(Entity e in map.SpawnedEntities)
                    if(e != null && e.HasComponent<BuildableComponent>()) pts.Add(e.PositionWorld);
                foreach(Human h in map.GetSpawnedEntities<Human>())
                    if(h != null && h.Faction == FactionDecOf.Player) pts.Add(h.PositionWorld);
            } catch(Exception ex) { RaidersMod.Log("colony bounds scan failed: " + ex.Message); }

            int sx = map.Data.Bounds.X, sy = map.Data.Bounds.Y, sz = map.Data.Bounds.Z;
            // The fallback is a 10 x 10 box centred on the map's middle, spanning the full map
            // height from 0.
            if(pts.Count == 0) {     // no colony yet → small central box
                var c = map.Data.BoundsAabbI.Center; return new AabbI(new Vector3I(c.X - 5, 0, c.Z - 5), new Vector3I(10, sy, 10));
            }
            Vector3I min = pts[0].ToMapSpace(), max = min;
            foreach(Vector3 p in pts) { Vector3I m = p.ToMapSpace(); min = new Vector3I(Math.Min(min.X, m.X), Math.Min(min.Y, m.Y), Math.Min(min.Z, m.Z)); max = new Vector3I(Math.Max(max.X, m.X), Math.Max(max.Y, m.Y), Math.Max(max.Z, m.Z)); }
            const int pad = 5;                                        // 5 tiles of margin around the build area
            // Height gets 2 tiles below the lowest point and 4 above the highest, never below 0.
            var start = new Vector3I(Math.Max(0, min.X - pad), Math.Max(0, min.Y - 2), Math.Max(0, min.Z - pad));
            // Example: buildings spanning tiles X 20..30 give start X 15 and end X min(sx, 36), a
            // width of 21. The +1 turns the inclusive max tile into an exclusive end.
            var end = new Vector3I(Math.Min(sx, max.X + pad + 1), Math.Min(sy, max.Y + 4), Math.Min(sz, max.Z + pad + 1));
            return new AabbI(start, end - start);
        }
    }
}
