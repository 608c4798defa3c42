/*
 * Starts the game stand-in with the mod installed and plays the game's part: the game's dec loader
 * loads the mod from its folder, which starts it; then game days pass, the menus are shown, a
 * player runs each of the mod's dev commands once and changes an option, the game is saved and
 * loaded, and the mod's log of this run is printed. With --hub, a hub starts the mod first and the
 * copy that the dec loader starts stands down.
 *   usage: RaidersExample [--hub] [mod folder]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using RaidersExample;

bool withHub = args.Contains("--hub");
string modFolder = args.FirstOrDefault(a => a != "--hub")
    ?? typeof(Colony).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RaidersModDir").Value;
string logFile = Path.Combine(Path.GetTempPath(), "ashraiders.log");
long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
Console.WriteLine($"mod folder: {Path.GetFullPath(modFolder)}");

World world = Colony.NewGame();
world.Notifications.Posted += dec => Console.WriteLine($"[notice] {dec.Label}: {dec.Description}");
Hub hub = null;
if (withHub)
{
    hub = new Hub();
    hub.Start(modFolder);
}
ModLoader.Load(modFolder, message => Console.WriteLine("[dec loader] " + message));

void PlayDays(int days)
{
    for (int i = 0; i < days * WorldTime.TicksPerDay; i++)
    {
        World.Active.Tick();
        hub?.Tick();
    }
    int raiders = World.Active.ActiveMap?.GetSpawnedEntities<Human>().Count(h => h.Faction != FactionDecOf.Player) ?? 0;
    Console.WriteLine($"day {World.Active.Time.CurrentDay}: {raiders} raider(s) on the map");
}

for (int day = 0; day < 12; day++) PlayDays(1);

foreach (CommandMenu menu in new[] { CommandMenu.Developer, CommandMenu.Player })
{
    Console.WriteLine(menu.Title + ":");
    foreach (MenuCommand c in menu.Commands) Console.WriteLine($"  [{c.Category}] {c.Label}");
}
Console.WriteLine("Options menu:");
foreach (OptionControl c in OptionsMenu.Controls) Console.WriteLine($"  [{c.Section}] {c.Label} = {c.Value}");
hub?.Print();

if (hub != null)
{
    hub.RunDevCommands();
    hub.Set("Raid frequency", "Frequent");
}
else
{
    foreach (MenuCommand c in CommandMenu.Developer.Commands.Where(c => c.Category == "Raiders").ToArray())
    {
        Console.WriteLine("> " + c.Label);
        c.Run();
    }
    OptionsMenu.Find("Raid frequency").Set("Frequent");
    Console.WriteLine("Raid frequency is now " + OptionsMenu.Find("Raid frequency").Value);
}
PlayDays(1);

string save = Path.Combine(Path.GetTempPath(), "raiders-example.save");
World.Active.Save(save);
hub?.Save(save);
Console.WriteLine($"saved on day {World.Active.Time.CurrentDay}: {save}");
World.Load(save);
hub?.Load(save);
Console.WriteLine($"loaded: day {World.Active.Time.CurrentDay}");

Console.WriteLine($"--- {logFile} (this run) ---");
using (var log = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
{
    log.Seek(logStart, SeekOrigin.Begin);
    Console.Write(new StreamReader(log).ReadToEnd());
}
