/*
 * The game around the mod for the tests. Game installs the built mod into a temp folder, sends the
 * mod's log there and lets the game's dec loader start the mod once for this process; a companion
 * mod on the same kit listens on the bus and publishes capabilities. Child runs this dll's Main as
 * a fresh game process, for the starts that need a process of their own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using RaidersExample;
using RenriMex.NativeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriMex.Raiders.Tests
{
    public static class Game
    {
        public static readonly string Temp = Directory.CreateTempSubdirectory("raiders-tests-").FullName;
        public static readonly string ModFolder = Install(Path.Combine(Temp, "Raiders"));
        public static readonly List<(string Name, Dictionary<string, object> Data)> Events = new List<(string, Dictionary<string, object>)>();

        static Game()
        {
            Environment.SetEnvironmentVariable("TMPDIR", Temp);
            Colony.NewGame();
            ModLoader.Load(ModFolder, _ => { });
            Companion.Listen();
        }

        public static void Start() { }

        public static World NewGame()
        {
            Events.Clear();
            return Colony.NewGame();
        }

        /// <summary>Copies the built mod folder's Assemblies and Textures into a new folder.</summary>
        public static string Install(string dir = null)
        {
            dir ??= Directory.CreateTempSubdirectory("raiders-mod-").FullName;
            string from = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RaidersModDir").Value;
            foreach (string sub in new[] { "Assemblies", "Textures" })
            {
                Directory.CreateDirectory(Path.Combine(dir, sub));
                foreach (string f in Directory.GetFiles(Path.Combine(from, sub)))
                    File.Copy(f, Path.Combine(dir, sub, Path.GetFileName(f)));
            }
            return dir;
        }

        public static long Mark() => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        public static string LogSince(long mark) => Encoding.UTF8.GetString(File.ReadAllBytes(LogFile).Skip((int)mark).ToArray());

        private static string LogFile => Path.Combine(Temp, "ashraiders.log");

        public static int[] RaidDays(long mark) =>
            Regex.Matches(LogSince(mark), @"AUTO-RAID day (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();

        public static void Ticks(int n)
        {
            for (int i = 0; i < n; i++) World.Active.Tick();
        }

        public static void Days(int n) => Ticks(n * WorldTime.TicksPerDay);

        public static List<Human> Raiders() =>
            World.Active.ActiveMap.GetSpawnedEntities<Human>().Where(h => h.Faction != FactionDecOf.Player).ToList();

        public static void Dev(string label) => CommandMenu.Developer.Click(label);

        public static void Option(string label, string value) => OptionsMenu.Find(label).Set(value);

        /// <summary>Loose steel on the home map: each unit adds 1 to the colony's wealth.</summary>
        public static void AddSteel(int units)
        {
            for (; units > 0; units -= 100)
            {
                var steel = (Item)Dec.Database<ItemDec>.Get("Steel").MakeEntity();
                steel.StackCount = Math.Min(100, units);
                steel.Spawn(World.Active.HomeMap, new Vector3I(40, 4, 40).ToWorldSpace(), Vector3.Zero);
            }
        }

        /// <summary>A loaded game on that day, whose save holds that raid timer (none where null), with a new colony map.</summary>
        public static World Loaded(int day, string timer)
        {
            Map map = NewGame().HomeMap;
            string save = Path.Combine(Temp, "crafted.save");
            File.WriteAllLines(save, new[] { "ticks=" + day * WorldTime.TicksPerDay }
                .Concat(timer == null ? new string[0] : new[] { "native.renrimex.raiders=" + Uri.EscapeDataString(timer) }));
            World world = World.Load(save);
            world.HomeMap = world.ActiveMap = map;
            return world;
        }

        public static void Unpublish(string key)
        {
            var registry = (IDictionary)AppDomain.CurrentDomain.GetData("renrimex.native.capabilities");
            lock (registry) registry.Remove(key);
        }

        /// <summary>Publishes the weather mod's report (or takes it away) and waits out WeatherReport's 500 ms cache.</summary>
        public static void Weather(Dictionary<string, object> report)
        {
            if (report == null) Unpublish("renrimex.world/weather@1");
            else Companion.Host.PublishCapability<IDictionary<string, object>>("renrimex.world", "weather", 1, () => report, null);
            Thread.Sleep(600);
        }

        /// <summary>Runs Child.Main on the mod folder in a new process with its own temp folder; its output and its log.</summary>
        public static (string Output, string Log) Child(string modFolder, params string[] options)
        {
            string temp = Directory.CreateTempSubdirectory("raiders-child-").FullName;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string arg in new[] { "exec", typeof(Game).Assembly.Location, modFolder }.Concat(options)) start.ArgumentList.Add(arg);
            start.Environment["TMPDIR"] = temp;
            using Process child = Process.Start(start);
            string output = child.StandardOutput.ReadToEnd();
            child.WaitForExit();
            string log = Path.Combine(temp, "ashraiders.log");
            return (output, File.Exists(log) ? File.ReadAllText(log) : "");
        }
    }

    internal static class ModResolver
    {
        /// <summary>
        /// The mod's dll is not beside the tests: a test that names the mod's types gets the copy that
        /// the game's dec loader loaded from the installed folder.
        /// </summary>
        [ModuleInitializer]
        internal static void FindTheModWhereTheGameLoadedIt() => AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            if (name.Name != "RenriMex.Raiders") return null;
            Game.Start();
            return AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == name.Name);
        };
    }

    /// <summary>A companion mod on the same kit: it listens for the raid events and publishes capabilities.</summary>
    internal static class Companion
    {
        internal static readonly NativeHost Host = new NativeHost("companion", "tests", _ => { }, "Companion");

        internal static void Listen()
        {
            foreach (string name in new[] { "RaidIncoming", "RaidSpawned" })
                Host.Subscribe(name, data => Game.Events.Add((name, (Dictionary<string, object>)data)));
        }
    }

    public static class Child
    {
        /// <summary>
        /// A fresh game process: a new game, with --hub a hub that starts the mod first, with --older
        /// an older copy of the mod already loaded; then the game's dec loader and five game days.
        /// Prints the options menu and the raiders on the map.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Contains("--older")) AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AshRaiders"), AssemblyBuilderAccess.Run);
            Colony.NewGame();
            Hub hub = args.Contains("--hub") ? new Hub() : null;
            hub?.Start(args[0]);
            ModLoader.Load(args[0], Console.WriteLine);
            for (int i = 0; i < 5 * WorldTime.TicksPerDay; i++)
            {
                World.Active.Tick();
                hub?.Tick();
            }
            foreach (OptionControl c in OptionsMenu.Controls) Console.WriteLine($"{c.Label}={c.Value}");
            Console.WriteLine("raiders=" + World.Active.HomeMap.GetSpawnedEntities<Human>().Count(h => h.Faction != FactionDecOf.Player));
            return 0;
        }
    }
}
