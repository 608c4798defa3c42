/*
 * STAND-IN for the game's maps: a box of tiles on flat ground that holds the spawned entities and
 * the agent groups, the tile/world conversions, and the spawner that puts an archetype on a map.
 * One tile is one world unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace Ascent.Maps
{
    public sealed class Map
    {
        private readonly List<Entity> entities = new List<Entity>();

        public Map(Vector3I bounds, int groundLevel)
        {
            Data = new MapData { Bounds = bounds };
            GroundLevel = groundLevel;
        }

        public MapData Data { get; }
        public int GroundLevel { get; }
        public AgentGroupManager AgentGroupManager { get; } = new AgentGroupManager();
        public IEnumerable<Entity> SpawnedEntities => entities.ToArray();

        public IEnumerable<T> GetSpawnedEntities<T>() where T : Entity => entities.OfType<T>().ToArray();

        public int GetTerrainHeightAtPosition(int x, int z) => GroundLevel;

        internal void Add(Entity e) => entities.Add(e);
    }

    public sealed class MapData
    {
        /// <summary>The map's size in tiles.</summary>
        public Vector3I Bounds;
        public AabbI BoundsAabbI => new AabbI(new Vector3I(0, 0, 0), Bounds);
    }

    public readonly struct AabbI
    {
        public readonly Vector3I Position, Size;
        public AabbI(Vector3I position, Vector3I size) { Position = position; Size = size; }
        public Vector3I Center => new Vector3I(Position.X + Size.X / 2, Position.Y + Size.Y / 2, Position.Z + Size.Z / 2);
        public override string ToString() => $"{Position} size {Size}";
    }

    public static class MapSpace
    {
        public static Vector3 ToWorldSpace(this Vector3I tile) => new Vector3(tile.X, tile.Y, tile.Z);

        public static Vector3I ToMapSpace(this Vector3 world) =>
            new Vector3I((int)Math.Floor(world.X), (int)Math.Floor(world.Y), (int)Math.Floor(world.Z));
    }

    public static class AgentSpawnUtils
    {
        public static Agent SpawnArchetypeAtLocation(Map map, ArchetypeDec archetype, Vector3 position, Vector3 rotation, FactionDec faction)
        {
            var human = new Human(archetype, faction);
            human.Spawn(map, position, rotation);
            return human;
        }
    }
}
