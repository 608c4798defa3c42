/*
 * STAND-IN for the game's entities: things on a map with components and stats, the humans with
 * their faction, group, health and inventory, and the items, weapons and ammo that decs make. An
 * inventory takes a weapon or goods only while their mass fits the carrier's mass capacity. No
 * combat, pathfinding or AI.
 */
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    public class Entity
    {
        public Entity(Dictionary<StatDec, float> baseStats = null) { Stats = new StatBlock(baseStats); }

        public List<Component> Components { get; } = new List<Component>();
        public StatBlock Stats { get; }
        public Vector3 PositionWorld { get; private set; }
        public bool IsSpawned { get; private set; }

        public bool HasComponent<T>() where T : Component => Components.OfType<T>().Any();

        public void Spawn(Map map, Vector3 position, Vector3 cellRotation, bool addToMap = true)
        {
            PositionWorld = position;
            IsSpawned = true;
            if (addToMap) map.Add(this);
        }
    }

    public abstract class Component { }

    public sealed class BuildableComponent : Component { }

    public sealed class StatBlock
    {
        private readonly Dictionary<StatDec, float> values;
        public StatBlock(Dictionary<StatDec, float> baseStats) { values = new Dictionary<StatDec, float>(baseStats ?? new Dictionary<StatDec, float>()); }
        public float GetValue(StatDec stat) => stat != null && values.TryGetValue(stat, out float v) ? v : 0f;
    }

    public class StatDec : Dec.Dec { }

    public static class StatDecOf
    {
        public static StatDec Mass => Dec.Database<StatDec>.Get("Mass");
        public static StatDec Volume => Dec.Database<StatDec>.Get("Volume");
        public static StatDec MassCapacity => Dec.Database<StatDec>.Get("MassCapacity");
    }

    public class ArchetypeDec : Dec.Dec
    {
        public Dictionary<StatDec, float> BaseStats = new Dictionary<StatDec, float>();
    }

    public class Agent : Entity
    {
        public Agent(Dictionary<StatDec, float> baseStats, FactionDec faction) : base(baseStats) { Faction = faction; }
        public FactionDec Faction { get; set; }
        public AgentGroup Group { get; internal set; }
    }

    public sealed class Human : Agent
    {
        public Human(ArchetypeDec archetype, FactionDec faction) : base(archetype.BaseStats, faction) { Inventory = new Inventory(this); }
        public Health Health { get; } = new Health();
        public Inventory Inventory { get; }
    }

    public sealed class Health
    {
        public bool IsDowned { get; set; }
    }

    public enum WeaponSlot { Primary, Secondary }

    public sealed class Inventory
    {
        private readonly Entity owner;
        private readonly List<Item> items = new List<Item>();

        public Inventory(Entity owner) { this.owner = owner; }

        public Weapon[] EquippedWeapons { get; } = new Weapon[2];
        public IEnumerable<Item> Items => items;
        public float MassCapacity => owner.Stats.GetValue(StatDecOf.MassCapacity);
        public float VolumeCapacity { get; set; } = 40f;
        public float CurrentMass => EquippedWeapons.Where(w => w != null).Sum(MassOf) + items.Sum(MassOf);

        private static float MassOf(Item item) => item.Stats.GetValue(StatDecOf.Mass) * item.StackCount;

        public bool CanEquipWeapon(Weapon weapon, WeaponSlot slot)
        {
            Weapon held = EquippedWeapons[(int)slot];
            return CurrentMass - (held == null ? 0f : MassOf(held)) + MassOf(weapon) <= MassCapacity;
        }

        public bool TryEquipWeapon(Weapon weapon, WeaponSlot slot, bool addIfInventory = true)
        {
            if (!CanEquipWeapon(weapon, slot)) return false;
            EquippedWeapons[(int)slot] = weapon;
            return true;
        }

        public bool TryAddToInventory(Item item, int quantity, bool simulateMerge = false)
        {
            item.StackCount = quantity;
            if (CurrentMass + MassOf(item) > MassCapacity) return false;
            items.Add(item);
            return true;
        }
    }

    public class Item : Entity
    {
        public Item(ItemDec dec) : base(dec.BaseStats) { Dec = dec; }
        public ItemDec Dec { get; }
        public int StackCount { get; set; } = 1;
        public bool InContainer { get; internal set; }
    }

    public sealed class Weapon : Item
    {
        public Weapon(WeaponDec dec) : base(dec) { }
        public bool UsesAmmo => ((WeaponDec)Dec).Ammo != null;
        public int LoadedAmmo { get; private set; }
        public void FillAmmo() => LoadedAmmo = ((WeaponDec)Dec).MagazineSize;
    }

    public sealed class StorageContainer : Entity
    {
        private readonly List<Item> contents = new List<Item>();

        public void Store(Item item)
        {
            item.InContainer = true;
            contents.Add(item);
        }

        public IEnumerable<Item> GetContents() => contents.ToArray();
    }

    public class ItemDec : Dec.Dec
    {
        public Dictionary<StatDec, float> BaseStats = new Dictionary<StatDec, float>();
        public int MaxStackCount = 1;
        public virtual Entity MakeEntity() => new Item(this);
    }

    public class WeaponDec : ItemDec
    {
        public AmmoDec Ammo;
        public int MagazineSize;
        public override Entity MakeEntity() => new Weapon(this);
    }

    public class AmmoDec : ItemDec { }
}
