/*
 * The game's part: its decs, and a new game with a home map that holds three colonists, two
 * buildings, a storage crate and some loose goods.
 */
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace RaidersExample
{
    public static class Colony
    {
        /// <summary>The game's decs, made once per process.</summary>
        public static void MakeDecs()
        {
            // Finding the Player faction is taken to mean the whole set below is already
            // registered, so later calls, such as each NewGame, return without adding anything
            // twice.
            if (Database<FactionDec>.Get("Player") != null) return;
            Database.Add(new FactionDec { DecName = "Player" });
            Database.Add(new FactionDec { DecName = "Hostiles" });
            Database.Add(new EventSeverityDec { DecName = "MajorThreat" });
            // The stat decs are kept in locals so the BaseStats initializers below can use them as
            // keys.
            StatDec mass = Database.Add(new StatDec { DecName = "Mass" });
            StatDec volume = Database.Add(new StatDec { DecName = "Volume" });
            StatDec capacity = Database.Add(new StatDec { DecName = "MassCapacity" });
            // Colonists start with a base MassCapacity of 35 and raiders with 30.
            Database.Add(new ArchetypeDec { DecName = "Colonist", BaseStats = { [capacity] = 35f } });
            Database.Add(new ArchetypeDec { DecName = "Raider", BaseStats = { [capacity] = 30f } });
            // Both the Rifle and the Minigun use this one RifleRounds dec as their ammo.
            AmmoDec rounds = Database.Add(new AmmoDec { DecName = "RifleRounds", MaxStackCount = 200, BaseStats = { [mass] = 0.02f, [volume] = 0.01f } });
            AmmoDec shells = Database.Add(new AmmoDec { DecName = "Shells", MaxStackCount = 50, BaseStats = { [mass] = 0.05f, [volume] = 0.05f } });
            Database.Add(new WeaponDec { DecName = "Rifle", Ammo = rounds, MagazineSize = 30, BaseStats = { [mass] = 4f, [volume] = 3f } });
            Database.Add(new WeaponDec { DecName = "Shotgun", Ammo = shells, MagazineSize = 6, BaseStats = { [mass] = 3.5f, [volume] = 3f } });
            // The Machete sets no Ammo and no MagazineSize.
            Database.Add(new WeaponDec { DecName = "Machete", BaseStats = { [mass] = 1f, [volume] = 1f } });
            Database.Add(new WeaponDec { DecName = "Minigun", Ammo = rounds, MagazineSize = 200, BaseStats = { [mass] = 45f, [volume] = 20f } });
            Database.Add(new ItemDec { DecName = "Steel", MaxStackCount = 100, BaseStats = { [mass] = 0.5f } });
            Database.Add(new ItemDec { DecName = "Meal", MaxStackCount = 20, BaseStats = { [mass] = 0.3f } });
        }

        /// <summary>A new game, made the active world.</summary>
        public static World NewGame()
        {
            MakeDecs();
            // Hostiles is looked up by name. MakeDecs has just added it, so the lookup finds it.
            FactionDec player = FactionDecOf.Player, hostiles = Database<FactionDec>.Get("Hostiles");
            var map = new Map(new Vector3I(64, 16, 64), 4);
            var world = new World { HomeMap = map, ActiveMap = map };
            // Only the relationship from hostiles toward the player is set here.
            world.FactionManager.SetRelationship(hostiles, player, FactionRelationship.Hostile);
            // Each (x, z) pair is a cell at height 4. It is converted to world space and spawned
            // with zero rotation for the player's faction, giving three colonists.
            foreach (var (x, z) in new[] { (30, 30), (32, 31), (31, 33) })
                AgentSpawnUtils.SpawnArchetypeAtLocation(map, Database<ArchetypeDec>.Get("Colonist"), new Vector3I(x, 4, z).ToWorldSpace(), Vector3.Zero, player);
            foreach (var (x, z) in new[] { (26, 28), (36, 35) })
            {
                // Each building is a bare Entity whose only added component is BuildableComponent.
                var building = new Entity();
                building.Components.Add(new BuildableComponent());
                building.Spawn(map, new Vector3I(x, 4, z).ToWorldSpace(), Vector3.Zero);
            }
            var crate = new StorageContainer();
            crate.Components.Add(new BuildableComponent());
            crate.Spawn(map, new Vector3I(28, 4, 33).ToWorldSpace(), Vector3.Zero);
            // The crate gets two Steel stores, 100 and then 60, which is 160 in all. The first
            // stack is at Steel's MaxStackCount of 100.
            crate.Store(Stack("Steel", 100));
            crate.Store(Stack("Steel", 60));
            // A full Meal stack of 20 is left loose on the map instead of stored.
            Stack("Meal", 20).Spawn(map, new Vector3I(31, 4, 31).ToWorldSpace(), Vector3.Zero);
            // The world becomes World.Active and is also returned to the caller.
            return World.Active = world;
        }

        /// <summary>
        /// Stack throws if the dec name is unknown, because Get returns null. It also throws if
        /// MakeEntity returns something that is not an Item.
        /// </summary>
        private static Item Stack(string dec, int count)
        {
            var item = (Item)Database<ItemDec>.Get(dec).MakeEntity();
            item.StackCount = count;
            return item;
        }
    }
}
