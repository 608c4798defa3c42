using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace AshRaiders
{
    /// <summary>
    /// Detects an imminent raid and spawns it. A raid is HOSTILE FACTION GROUP members
    /// dropped near the colony — that's the game's grouped-hostile-AI path, which is the safe
    /// way to spawn grouped NPCs (only group-registered members run the faction logic; a lone
    /// spawned human does nothing).
    /// </summary>
    internal static class Raid
    {
        // Internal save format v1: next raid day, last trigger day (pipe-separated)
        internal const int BlobVersion = 1;
        private const string RaidSpawned = "RaidSpawned";
        /// <summary>
        /// A value of -1 means no raid is scheduled. The next Schedule tick on the home map then
        /// starts the first-raid grace period.
        /// </summary>
        static int _nextRaidDay = -1;   // day the next raid arrives on (world-local!)
        static int _lastTriggerDay = -1;
        // Schedules never cross save boundaries — the next Active world gets a
        // fresh grace period unless a load restored one.
        static readonly System.WeakReference<object> _world = new System.WeakReference<object>(null);
        static bool _loadPending;

        internal static string SaveState()
        {
            var w = Ascent.Worlds.World.Active;
            // The world is tracked before serialising, so a world switch resets the timer instead
            // of saving the previous world's days.
            if (w != null) TrackWorld(w);
            return _nextRaidDay.ToString(CultureInfo.InvariantCulture) + "|"
                + _lastTriggerDay.ToString(CultureInfo.InvariantCulture);
        }

        internal static void LoadState(RenriMex.NativeKit.SaveLoad s)
        {
            int next = -1, last = -1;
            // A missing, empty or malformed blob leaves both values at -1. The result is a fresh
            // grace period, not an instant raid.
            if (s != null && s.Existed && !string.IsNullOrEmpty(s.Data))
            {
                var parts = s.Data.Split('|');
                if (parts.Length >= 2)
                {
                    int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out next);
                    int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out last);
                }
            }
            _nextRaidDay = next;
            _lastTriggerDay = last;

            // Attach to the already-built world when possible — a LoadState that
            // lands after SaveInit would otherwise sit pending and let the next
            // tick restart the timer.
            var world = Ascent.Worlds.World.Active;
            if (world != null)
            {
                _world.SetTarget(world);
                _loadPending = false;
            }
            else
            {
                _loadPending = true;
            }
            RaidersMod.Log(s != null && s.Existed
                ? $"[save] raid timer restored (next raid day {_nextRaidDay}, last raid day {_lastTriggerDay})"
                : "[save] no saved raid timer — a fresh grace period starts");
        }

        // runs at the top of Schedule — i.e. effectively every tick
        private static void TrackWorld(Ascent.Worlds.World w)
        {
            object last;
            // On the same world nothing changes. On a new world the timer resets, unless a
            // LoadState is waiting to claim that world.
            if (_world.TryGetTarget(out last) && ReferenceEquals(w, last)) return;
            _world.SetTarget(w);
            if (_loadPending) { _loadPending = false; return; }   // restored from the save
            _nextRaidDay = -1;
            _lastTriggerDay = -1;
        }

        /// <summary>Heuristic colony wealth — the fallback basis when WEALTH &amp; TRADE
        /// isn't running and no valued net worth is available.</summary>
        public static int Wealth()
        {
            try
            {
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                if (map == null) return 0;
                // Only colonists of the player faction count; raiders and visitors do not.
                int pawns = map.GetSpawnedEntities<Human>().Count(h => ((Agent)h).Faction == FactionDecOf.Player);
                int looseItems = map.GetSpawnedEntities<Item>().Where(it => !it.InContainer).Sum(it => it.StackCount);
                int stored = map.GetSpawnedEntities<StorageContainer>()
                                .Sum(s => s.GetContents().Sum(it => it.StackCount));
                // Example with the defaults: 10 colonists and 1000 items give 10*50 + 1000*1 =
                // 1500.
                return (int)(pawns * Settings.PawnWealth + (looseItems + stored) * Settings.ItemWealth);
            }
            catch (Exception e) { RaidersMod.Log("wealth calc error: " + e); return 0; }
        }

        /// <summary>Wealth &amp; Trade's valued net worth of the colony (category-weighted, never
        /// raw item counts). False when the mod isn't running, so this is safely optional.</summary>
        public static bool TryValuedNetWorth(out double tier, out long total)
        {
            tier = 0; total = 0;
            try
            {
                var host = RaidersMod.Host;
                if (host == null) return false;
                // The tier must be a finite number or the fallback is used. The total is optional
                // and stays 0 if its own query fails.
                double t; if (!host.TryQuery<double>("renrimex.wealth", "colony.net_worth.tier", 1, out t)
                              || double.IsNaN(t) || double.IsInfinity(t)) return false;
                tier = Math.Max(0, t);
                double tot; if (host.TryQuery<double>("renrimex.wealth", "colony.net_worth.total", 1, out tot)
                              && !double.IsNaN(tot) && !double.IsInfinity(tot))
                    total = (long)Math.Max(0, Math.Min(tot, (double)long.MaxValue));
                return true;
            }
            catch (Exception e) { RaidersMod.Log("net_worth query error: " + e); }
            return false;
        }

        /// <summary>How many raiders a raid should be, off the current wealth and difficulty.</summary>
        public static int RaidSize()
        {
            // Wealth-driven difficulty: size the raid off WEALTH & TRADE's valued net
            // worth tier — category-weighted, so it can't be gamed with item
            // spam. Difficulty still scales the final size. Falls back to the old heuristic.
            if (TryValuedNetWorth(out double tier, out _))
            {
                // Example: tier 1.5 * 4 per tier * difficulty 1.0 gives 6 extra, so 1 + 6 = 7
                // raiders.
                int extra = (int)Math.Round(tier * Settings.RaidersPerTier * Settings.Difficulty);
                // The result is capped at MaxRaiders but never falls below BaseRaiders, even if
                // MaxRaiders is set lower.
                return Math.Max(Settings.BaseRaiders, Math.Min(Settings.MaxRaiders, Settings.BaseRaiders + extra));
            }
            // Example: wealth 1500 minus 600 free is 900; 900 / 400 = 2.25, floored to 2, so 3
            // raiders. Max(1, ...) prevents a division by zero.
            int legacy = (int)Math.Floor(Math.Max(0f, Wealth() - Settings.FreeWealth)
                           / Math.Max(1f, Settings.WealthPerRaider) * Settings.Difficulty);
            return Math.Max(Settings.BaseRaiders, Math.Min(Settings.MaxRaiders, Settings.BaseRaiders + legacy));
        }

        /// <summary>Called every tick.</summary>
        public static void Schedule()
        {
            var world = World.Active;
            if (world == null) return;
            TrackWorld(world);
            if (!Settings.Enabled) return;
            // Raids only fire while the home map is the active one. A due raid waits until the
            // player is back there.
            if (world.ActiveMap == null || !ReferenceEquals(world.ActiveMap, world.HomeMap)) return;
            int day = world.Time.CurrentDay;
            if (_nextRaidDay < 0)
            {
                // The first sighting of a world only sets the grace period. No raid can fire on
                // the same tick.
                _nextRaidDay = day + Settings.DaysBeforeFirstRaid;
                return;
            }
            // This guard ensures that at most one raid fires per in-game day, even though Schedule
            // runs every tick.
            if (day >= _nextRaidDay && day != _lastTriggerDay)
            {
                _lastTriggerDay = day;
                int size = RaidSize();
                RaidersMod.Log($"AUTO-RAID day {day}: {size} raider(s) (wealth {Wealth()})");
                Spawn(size);
                // Godot's integer RandRange includes both ends, so the default gap is 3 to 6 days.
                // The schedule advances even if no raider spawned.
                _nextRaidDay = day + Godot.GD.RandRange(Settings.MinDaysBetween, Settings.MaxDaysBetween);
            }
        }

        /// <summary>
        /// Spawn <paramref name="count"/> raiders as a Hostiles faction group, dropped at the edges
        /// of the map.
        /// </summary>
        public static List<Human> Spawn(int count, bool forced = false)
        {
            var spawned = new List<Human>();
            var map = World.Active?.ActiveMap;
            if (map == null) { RaidersMod.Log("spawn: no active map"); return spawned; }

            var hostile = Dec.Database<FactionDec>.Get("Hostiles");
            var archetype = Dec.Database<ArchetypeDec>.Get("Raider");
            if (hostile == null || archetype == null)
            {
                RaidersMod.Log($"spawn: missing dec (Hostiles={hostile != null}, Raider={archetype != null})");
                return spawned;
            }

            if (map.AgentGroupManager == null)
            {
                // NEVER spawn ungrouped: plain humans with no group do not run
                // hostile-faction AI.
                RaidersMod.Log("spawn: map has no AgentGroupManager — no raid");
                return spawned;
            }
            var faction = World.Active.FactionManager;
            RaidersMod.Log($"relationship Hostiles->Player = {faction.GetRelationship(hostile, FactionDecOf.Player)}");

            // WealthBasis rides along for companion mods: the valued net worth when
            // Wealth & Trade is on, otherwise the heuristic wealth.
            long notifyBasis = TryValuedNetWorth(out _, out long notifyTotal) ? notifyTotal : Wealth();
            // RaidIncoming is emitted before any raider exists, with EtaDays 0, because the raid
            // lands immediately.
            Emit("RaidIncoming", new System.Collections.Generic.Dictionary<string, object>
            {
                ["Size"] = count, ["Faction"] = "Hostiles",
                ["WealthBasis"] = notifyBasis, ["EtaDays"] = 0
            });
            RaidNotice.Post();

            // GUARD the colony: give the group a GuardArea objective over the colony's spawned
            // buildings, so the raiders hold and defend the base instead of chasing/wandering.
            var colony = ColonyBounds(map);
            // Only members assigned to this group run the hostile-faction AI. This is why spawning
            // aborts when there is no group manager.
            var group = map.AgentGroupManager.CreateGroup(hostile);
            group.Objective = new Ascent.AI.Objective_GuardArea { Bounds = colony };
            RaidersMod.Log($"raid group created: guard-area objective over the colony at {colony}");

            // Bounds X is the map's width and Z is its depth, both counted in tiles.
            int mw = map.Data.Bounds.X, md = map.Data.Bounds.Z;
            int ok = 0;
            for (int i = 0; i < count; i++)
            {
                // Pick a random map edge and a point along it, kept off the corners.
                int x, z;
                switch (Godot.GD.RandRange(0, 3))
                {
                    // Spawn points stay at least 2 tiles from the corners. Max(3, ...) keeps the
                    // range valid on very small maps.
                    case 0: x = Godot.GD.RandRange(2, Math.Max(3, mw - 3)); z = 0; break;
                    case 1: x = Godot.GD.RandRange(2, Math.Max(3, mw - 3)); z = md - 1; break;
                    case 2: x = 0; z = Godot.GD.RandRange(2, Math.Max(3, md - 3)); break;
                    default: x = mw - 1; z = Godot.GD.RandRange(2, Math.Max(3, md - 3)); break;
                }
                // The raider is placed at the terrain surface of the chosen edge tile.
                int y = map.GetTerrainHeightAtPosition(x, z);

                var position = new Vector3I(x, y, z).ToWorldSpace();
                var agent = Ascent.Maps.AgentSpawnUtils.SpawnArchetypeAtLocation(
                    map, archetype, position, Vector3.Zero, hostile) as Human;
                if (agent != null)
                {
                    group.AssignAgent(agent);   // <- this is what makes the faction logic "run"
                    spawned.Add(agent);
                    ok++;
                    RaidersMod.Log($"  raider spawned at tile ({x},{y},{z}), group member: {agent.Group == group}");
                }
            }
            RaidersMod.Log($"RAID: spawned {ok}/{count} raider(s)");
            // RaidSpawned is only sent when at least one raider actually landed.
            if (ok > 0)
                Emit(RaidSpawned, new System.Collections.Generic.Dictionary<string, object>
                {
                    ["Count"] = ok, ["Wealth"] = Wealth(), ["Forced"] = forced
                });
            return spawned;
        }

        /// <summary>Raid events for companion mods — "RaidIncoming" once per
        /// imminent raid, "RaidSpawned {Count,Wealth,Forced}" after a raid lands. No-op when
        /// there is no host; a throw is contained (a companion's failure must never crash
        /// the raid).</summary>
        private static void Emit(string eventName, System.Collections.Generic.Dictionary<string, object> payload)
        {
            // With no host this does nothing. An exception from a subscriber is logged and never
            // propagates into the raid.
            try { RaidersMod.Host?.Emit(eventName, payload); }
            catch (Exception e) { RaidersMod.Log("[events] " + eventName + " not delivered: " + e.Message); }
        }

        /// <summary>Bounds over the colony's spawned structures and colonists (plus a 5-tile margin),
        /// clamped to the map — the area the raiders are told to hold/defend. AabbI takes a
        /// position + size (integer tile counts).</summary>
        internal static AabbI ColonyBounds(Map map)
        {
            var pts = new List<Vector3>();
            try
            {
                foreach (var e in map.SpawnedEntities)
                    if (e != null && e.HasComponent<BuildableComponent>()) pts.Add(e.PositionWorld);
                foreach (var h in map.GetSpawnedEntities<Human>())
                    if (h != null && ((Agent)h).Faction == FactionDecOf.Player) pts.Add(h.PositionWorld);
            }
            catch (Exception e) { RaidersMod.Log("colony bounds scan failed: " + e.Message); }

            int mw = map.Data.Bounds.X, mh = map.Data.Bounds.Y, md = map.Data.Bounds.Z;
            if (pts.Count == 0)
            {
                // no structures yet: guard a 10x10 area around the map's centre.
                var size = new Vector3I(10, mh, 10);
                var c = map.Data.BoundsAabbI.Center;
                // This is a 10x10 box centred on the map, covering the full map height.
                return new AabbI(new Vector3I(c.X - 5, 0, c.Z - 5), size);
            }
            // Both corners are seeded with the first point, so the min and max start from a real
            // position.
            var min = pts[0].ToMapSpace(); var max = pts[0].ToMapSpace();
            foreach (var p in pts)
            {
                var m = p.ToMapSpace();
                min = new Vector3I(Math.Min(min.X, m.X), Math.Min(min.Y, m.Y), Math.Min(min.Z, m.Z));
                max = new Vector3I(Math.Max(max.X, m.X), Math.Max(max.Y, m.Y), Math.Max(max.Z, m.Z));
            }
            const int margin = 5;
            // The box gets 5 tiles of margin sideways, 2 below and 4 above, clamped to the map.
            var lo = new Vector3I(Math.Max(0, min.X - margin), Math.Max(0, min.Y - 2), Math.Max(0, min.Z - margin));
            // The +1 turns the inclusive max tile into an exclusive end, since AabbI takes a size.
            // Example: tiles x 10..20 give lo 5, hi 26, size 21.
            var hi = new Vector3I(Math.Min(mw, max.X + margin + 1), Math.Min(mh, max.Y + 4), Math.Min(md, max.Z + margin + 1));
            return new AabbI(lo, hi - lo);
        }
    }

    /// <summary>
    /// The on-screen raid warning. Ascent's NotificationManager.notifications list is
    /// SERIALIZED into the save — so we just notify and then remove our entry, leaving no
    /// trace in the save. CreateNotification is a public API on NotificationManager
    /// (World.Active.Notifications); removing our entry is reflection on its private list —
    /// if that shifts, we log and skip rather than break (a leftover persisted notification
    /// would be a save-safety hazard).
    /// </summary>
    internal static class RaidNotice
    {
        /// <summary>
        /// A single cached Dec is reused on every call. Removal matches on this exact reference.
        /// </summary>
        static Ascent.Worlds.WorldEventDec _dec;

        internal static void Post()
        {
            try
            {
                var nm = World.Active?.Notifications;
                if (nm == null) return;
                var field = typeof(Ascent.Worlds.NotificationManager)
                    .GetField("notifications", BindingFlags.NonPublic | BindingFlags.Instance);
                var list = field?.GetValue(nm) as System.Collections.IList;
                // The list is checked before notifying, so a notice is never created when it could
                // not then be removed.
                if (list == null) { RaidersMod.Log("[notify] NotificationManager.notifications not reachable — no player notice (save safety)"); return; }

                if (_dec == null)
                {
                    var severity = Dec.Database<Ascent.Worlds.EventSeverityDec>.Get("MajorThreat");
                    if (severity == null) { RaidersMod.Log("[notify] MajorThreat severity missing — no player notice"); return; }
                    _dec = new Ascent.Worlds.WorldEventDec
                    {
                        Label = "Raiders incoming",
                        Description = "A raiding party has been sighted approaching the colony. They are armed and they are not here to trade.",
                        Severity = severity,
                        // falls back to a stock engine icon if our PNG can't be loaded
                        NotificationIcon = ModPaths.LoadTexture("raid_incoming.png")
                            ?? Godot.ResourceLoader.Load<Godot.Texture2D>("res://UI/Notifications/Visitors.png",
                                   cacheMode: Godot.ResourceLoader.CacheMode.Reuse)
                    };
                }

                nm.CreateNotification(_dec);
                // Notify-then-remove: CreateNotification adds an entry to the privately
                // serialized list, so we strip our own entry to leave no trace in the save.
                // Match by the Dec REFERENCE, not its Label — the Label is player-visible
                // text, so a label-based sweep could delete an unrelated notice.
                int removed = 0;
                // The loop runs backwards so that RemoveAt does not shift entries that have not
                // been checked yet.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    // Entries with no public Dec field yield null and are never removed.
                    var f = list[i]?.GetType().GetField("Dec", BindingFlags.Public | BindingFlags.Instance);
                    if (ReferenceEquals(f?.GetValue(list[i]), _dec)) { list.RemoveAt(i); removed++; }
                }
                if (removed == 0) { RaidersMod.Log("[notify] ⚠ could not un-persist the notice — a save made now may not load"); }
            }
            catch (Exception e) { RaidersMod.Log("[notify] notification failed: " + e.Message); }
        }
    }
}
