/*
 * STAND-IN for the game's world: the active world with its clock, maps, notifications and
 * factions. The game loop calls Tick; a save keeps the clock in a key=value file, and a load makes
 * a new world from it and makes it active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Ascent.Maps;
using Godot;

namespace Ascent.Worlds
{
    public sealed class World
    {
        public static World Active { get; set; }

        public WorldTime Time { get; } = new WorldTime();
        public NotificationManager Notifications { get; } = new NotificationManager();
        public FactionManager FactionManager { get; } = new FactionManager();
        public Map HomeMap { get; set; }
        public Map ActiveMap { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick() => Time.Ticks++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string path) => File.WriteAllText(path, "ticks=" + Time.Ticks + Environment.NewLine);

        /// <summary>Reads the keys it knows and leaves any other line alone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static World Load(string path)
        {
            var world = new World();
            foreach (string line in File.ReadAllLines(path))
                if (line.StartsWith("ticks=")) world.Time.Ticks = long.Parse(line.Substring(6));
            return Active = world;
        }
    }

    public sealed class WorldTime
    {
        public const int TicksPerDay = 60;
        public long Ticks { get; set; }
        public int CurrentDay => (int)(Ticks / TicksPerDay);
    }

    public class WorldEventDec : Dec.Dec
    {
        public string Label;
        public string Description;
        public EventSeverityDec Severity;
        public Texture2D NotificationIcon;
    }

    public class EventSeverityDec : Dec.Dec { }

    public sealed class Notification
    {
        public WorldEventDec Dec;
    }

    public sealed class NotificationManager
    {
        /// <summary>The game saves this list with the world; the stand-in's save keeps the clock only.</summary>
        private readonly List<Notification> notifications = new List<Notification>();

        /// <summary>The game's screen shows each notice as it is posted.</summary>
        public event Action<WorldEventDec> Posted;

        public void CreateNotification(WorldEventDec dec)
        {
            notifications.Add(new Notification { Dec = dec });
            Posted?.Invoke(dec);
        }
    }

    public class FactionDec : Dec.Dec { }

    public static class FactionDecOf
    {
        public static FactionDec Player => Dec.Database<FactionDec>.Get("Player");
    }

    public enum FactionRelationship { Neutral, Ally, Hostile }

    public sealed class FactionManager
    {
        private readonly Dictionary<(FactionDec, FactionDec), FactionRelationship> relations = new Dictionary<(FactionDec, FactionDec), FactionRelationship>();

        public void SetRelationship(FactionDec a, FactionDec b, FactionRelationship r) { relations[(a, b)] = r; relations[(b, a)] = r; }

        public FactionRelationship GetRelationship(FactionDec a, FactionDec b) =>
            a == b ? FactionRelationship.Ally : relations.TryGetValue((a, b), out var r) ? r : FactionRelationship.Neutral;
    }
}
