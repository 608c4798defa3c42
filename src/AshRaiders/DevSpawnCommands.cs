using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshRaiders
{
    /// <summary>
    /// Debug spawn commands in Raiders' own dev command section. They spawn
    /// the <b>game's</b> ItemDecs through <see cref="Ascent.Entities.Entity.Spawn"/>.
    /// </summary>
    internal static class DevSpawnCommands
    {
        /// <summary>
        /// Shared by ReportThrow and ReportOnce and reset by ForceRaidArmed. Each armed raid
        /// therefore logs at most one detailed failure, whichever kind comes first.
        /// </summary>
        private static bool _reported;

        /// <summary>Register the section. Best effort: a missing hub leaves nothing registered.</summary>
        internal static void Register(RenriMex.NativeKit.IModHost host)
        {
            if (host == null) return;
            try
            {
                host.AddDevCommand("Raiders", "Spawn 1 of every gun", SpawnEveryWeapon);
                host.AddDevCommand("Raiders", "Spawn every ammo type", SpawnEveryAmmo);
                // A few sizes, both ways: plain, and with random weapons.
                foreach (int count in new[] { 5, 10, 20, 30 })
                {
                    // Sizes 5, 10, 20 and 30 each get a plain and an armed command, eight in all.
                    host.AddDevCommand("Raiders", "Force a raid — " + count + " raiders", () => ForceRaid(count));
                    host.AddDevCommand("Raiders", "Force a raid — " + count + " raiders, random weapons", () => ForceRaidArmed(count));
                }
            }
            catch (Exception e)
            {
                RaidersMod.Log("[dev] command registration failed: " + e.Message);
            }
        }

        /// <summary>
        /// Spawn a raid on demand through <c>Raid.Spawn</c>.
        /// </summary>
        private static void ForceRaid(int count)
        {
            try
            {
                RaidersMod.Log($"[dev] forcing a raid of {count}");
                Raid.Spawn(count, true);
            }
            catch (Exception e)
            {
                RaidersMod.Log("[dev] forced raid failed: " + e.Message);
            }
        }

        /// <summary>
        /// A raid whose crew carry game weapons, chosen uniformly from the same
        /// <c>Dec.Database</c> the spawn commands read.
        /// </summary>
        private static void ForceRaidArmed(int count)
        {
            try
            {
                RaidersMod.Log($"[dev] forcing a raid of {count} with random weapons");
                var group = Raid.Spawn(count, true);
                // Nothing to arm, so stop before reading the weapon database.
                if (group == null || group.Count == 0)
                {
                    RaidersMod.Log("[dev] nothing spawned to arm");
                    return;
                }
                // Null decs are filtered out so a random pick never lands on one. A null database
                // list ends up here as null.
                var weapons = Dec.Database<WeaponDec>.List?.Where(d => d != null).ToList();
                if (weapons == null || weapons.Count == 0)
                {
                    RaidersMod.Log("[dev] no weapon decs to choose from");
                    return;
                }
                _reported = false;
                int armed = 0, refused = 0;
                foreach (var h in group)
                {
                    // Null raiders count as neither armed nor refused, so armed plus refused can
                    // be less than group.Count.
                    if (h == null) continue;
                    if (ArmWithRandomWeapon(h, weapons)) armed++;
                    else refused++;
                }
                RaidersMod.Log($"[dev] armed {armed}/{group.Count} raider(s) with random weapons"
                    + (refused > 0 ? $" ({refused} refused)" : ""));
            }
            catch (Exception e)
            {
                RaidersMod.Log("[dev] armed raid failed: " + e.Message);
            }
        }

        /// <summary>
        /// Equip one game weapon and, if it burns ammo, hand over spare rounds
        /// capped by what the backpack can actually carry.
        /// </summary>
        private static bool ArmWithRandomWeapon(Human h, List<WeaponDec> weapons)
        {
            try
            {
                // Up to eight picks per raider, drawn with replacement, so a dec can repeat. After
                // eight failures the raider counts as refused.
                for (int attempt = 0; attempt < 8 && weapons.Count > 0; attempt++)
                {
                    // GD.RandRange with ints includes both ends, so Count - 1 is the highest
                    // index.
                    var dec = weapons[GD.RandRange(0, weapons.Count - 1)];

                    if (dec.MakeEntity() is not Weapon weapon)
                    {
                        RaidersMod.Log($"[dev] {dec?.DecName}: MakeEntity did not produce a Weapon");
                        continue;
                    }
                    bool equipped;
                    try
                    {
                        equipped = h.Inventory.TryEquipWeapon(weapon, WeaponSlot.Primary, addIfInventory: false);
                    }
                    catch (Exception e) { ReportThrow(h, dec, "Primary", e); continue; }
                    if (!equipped)
                    {
                        // Only the first refusal is dumped in full.
                        ReportOnce(h, dec, weapon, "TryEquipWeapon refused");
                        continue;
                    }
                    // The magazine is filled first. Weapons without ammo get neither a fill nor
                    // spares.
                    if (weapon.UsesAmmo)
                    {
                        weapon.FillAmmo();
                        GiveSpareAmmo(h, dec);
                    }
                    // Success is counted once equipped, whatever happens with spare ammo.
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                RaidersMod.Log("[dev] arming threw: " + e.Message);
                return false;
            }
        }

        /// <summary>An equip attempt that threw, logged once per command invocation.</summary>
        private static void ReportThrow(Human h, WeaponDec dec, string slot, Exception ex)
        {
            if (_reported) return;
            _reported = true;
            RaidersMod.Log($"[dev] arming THREW on {slot} — weapon={dec?.DecName} — {ex}");
        }

        /// <summary>
        /// What refused equipping, in full. The dump is one-shot per command
        /// invocation and logs mass from BOTH the dec base and the live instance.
        /// </summary>
        private static void ReportOnce(Human h, WeaponDec dec, Weapon weapon, string why)
        {
            if (_reported) return;
            _reported = true;
            try
            {
                bool canEquip = h.Inventory.CanEquipWeapon(weapon, WeaponSlot.Primary);
                // Slot 0 is read as the current primary. A null or empty array logs as "none".
                var currentPrimary = h.Inventory.EquippedWeapons != null && h.Inventory.EquippedWeapons.Length > 0
                    ? h.Inventory.EquippedWeapons[0] : null;
                RaidersMod.Log($"[dev] arming failed ({why}) — weapon={dec?.DecName}"
                    + $" CanEquipWeapon={canEquip}"
                    + $" | mass: instance={weapon.Stats.GetValue(StatDecOf.Mass)} base={Stat(dec, StatDecOf.Mass)}"
                    + $" | capacity={h.Stats.GetValue(StatDecOf.MassCapacity)} currentMass={h.Inventory.CurrentMass}"
                    + $" | primary={currentPrimary?.Dec?.DecName ?? "none"} primaryMass={currentPrimary?.Stats.GetValue(StatDecOf.Mass) ?? 0f}"
                    + $" | spawned={h.IsSpawned}");
            }
            catch (Exception e)
            {
                RaidersMod.Log($"[dev] arming failed ({why}), diagnostics threw: " + e);
            }
        }

        /// <summary>
        /// Hand over spare rounds of the weapon's own ammo, sized to what the
        /// backpack can take rather than a flat double magazine. The game's own
        /// check when adding still decides what actually lands.
        /// </summary>
        private static void GiveSpareAmmo(Human h, WeaponDec weapon)
        {
            try
            {
                var ammo = weapon.Ammo;
                if (ammo == null) return;
                // Asks for two magazines, at least 1. Example: magazine 30 gives 60. Mass capacity
                // 12 at 0.1 per round allows 120, and volume capacity 10 at 0.5 allows 20, so 20
                // are given.
                int quantity = Math.Max(1, weapon.MagazineSize * 2);
                float perMass = Stat(ammo, StatDecOf.Mass);
                float perVol = Stat(ammo, StatDecOf.Volume);
                // A zero or missing per-round stat places no limit from that side.
                int byMass = perMass > 0f
                    ? (int)Math.Floor(h.Inventory.MassCapacity / perMass) : quantity;
                int byVol = perVol > 0f
                    ? (int)Math.Floor(h.Inventory.VolumeCapacity / perVol) : quantity;
                // Measured against total capacity, not what is already carried. The clamp keeps
                // the result between 0 and the requested amount.
                quantity = Math.Clamp(Math.Min(byMass, byVol), 0, quantity);
                if (quantity <= 0) return;

                if (ammo.MakeEntity() is not Item item) return;
                item.StackCount = quantity;
                h.Inventory.TryAddToInventory(item, quantity, simulateMerge: false);
            }
            catch
            {
                // Spare ammo is a convenience; never fail the weapon on it.
            }
        }

        /// <summary>A BaseStats value by stat, tolerant of a dec without the entry.</summary>
        private static float Stat(ItemDec dec, StatDec stat)
        {
            try
            {
                // A null dec, missing BaseStats or missing entry all give 0, which GiveSpareAmmo
                // reads as no limit.
                return dec != null && dec.BaseStats != null && dec.BaseStats.TryGetValue(stat, out var v) ? v : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>Spawn one of every <see cref="WeaponDec"/> in the database at a colonist's feet.</summary>
        private static void SpawnEveryWeapon()
        {
            try
            {
                if (!TryGetDropPoint(out var map, out var pos)) return;
                int made = 0, failed = 0;
                foreach (var dec in Dec.Database<WeaponDec>.List)
                {
                    if (dec == null) continue;
                    if (SpawnStack(map, pos, dec, 1)) made++; else failed++;
                }
                RaidersMod.Log($"[dev] spawned 1x each of {made} weapon(s)" + (failed > 0 ? $" ({failed} could not be made)" : ""));
            }
            catch (Exception e) { RaidersMod.Log("[dev] weapon spawn failed: " + e.Message); }
        }

        /// <summary>Spawn one full stack of every <see cref="AmmoDec"/> in the database at a colonist's feet.</summary>
        private static void SpawnEveryAmmo()
        {
            try
            {
                if (!TryGetDropPoint(out var map, out var pos)) return;
                int made = 0, failed = 0;
                foreach (var dec in Dec.Database<AmmoDec>.List)
                {
                    if (dec == null) continue;
                    // A MaxStackCount of zero or less still spawns one.
                    int qty = Math.Max(1, dec.MaxStackCount);
                    if (SpawnStack(map, pos, dec, qty)) made++; else failed++;
                }
                RaidersMod.Log($"[dev] spawned a full stack of {made} ammo type(s)" + (failed > 0 ? $" ({failed} could not be made)" : ""));
            }
            catch (Exception e) { RaidersMod.Log("[dev] ammo spawn failed: " + e.Message); }
        }

        /// <summary>The active map and a spot next to a colonist, for dropping items.</summary>
        private static bool TryGetDropPoint(out Map map, out Vector3 pos)
        {
            // pos is set up front so every failing return leaves it defined.
            pos = Vector3.Zero;
            map = World.Active?.ActiveMap;
            if (map == null) { RaidersMod.Log("[dev] no active map"); return false; }
            // Prefer a standing player-faction human, else any player-faction human.
            var ally = map.GetSpawnedEntities<Human>().FirstOrDefault(h => h != null
                && h.Faction == FactionDecOf.Player && !(h.Health?.IsDowned ?? true));
            ally ??= map.GetSpawnedEntities<Human>().FirstOrDefault(h => h != null && h.Faction == FactionDecOf.Player);
            if (ally == null) { RaidersMod.Log("[dev] no colonist to drop items next to"); return false; }
            // Every item lands on this one point.
            pos = ally.PositionWorld;
            return true;
        }

        /// <summary>
        /// <c>MakeEntity()</c>, the stack count set <b>before</b> the spawn, then
        /// <c>Entity.Spawn(map, pos, cellRotation, addToMap: true)</c>.
        /// </summary>
        private static bool SpawnStack(Map map, Vector3 pos, ItemDec dec, int qty)
        {
            try
            {
                if (dec.MakeEntity() is not Item item) return false;
                // Clamped to between 1 and MaxStackCount, which is floored at 1. Example: qty 500
                // with a max of 100 gives 100, and qty 0 gives 1.
                item.StackCount = Math.Max(1, Math.Min(qty, Math.Max(1, dec.MaxStackCount)));
                // Vector3.Zero is the cellRotation argument.
                item.Spawn(map, pos, Vector3.Zero, addToMap: true);
                return true;
            }
            catch { return false; }
        }
    }
}
