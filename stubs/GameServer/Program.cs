// Stand-in for the CS2 dedicated server with CounterStrikeSharp: loads the plugin as
// CounterStrikeSharp does, runs the in-memory game at 64 frames a second and turns typed lines
// from standard input into game events (the README lists them).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Utils;
using DALVIVEL.Sentinel;
using Microsoft.Extensions.Logging;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: GameServer <config.json> <plugin folder>");
    return 2;
}

// As CounterStrikeSharp does with configs/plugins/<name>/<name>.json: parse, hand over, load.
var plugin = new GalvoRoPlugin();
plugin.OnConfigParsed(JsonSerializer.Deserialize<SentinelConfig>(File.ReadAllText(args[0]))!);
using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true));
plugin.Logger = loggerFactory.CreateLogger(plugin.ModuleName);
plugin.ModuleDirectory = Directory.CreateDirectory(args[1]).FullName;
Game.Load(plugin, false);

// Standard input is read on its own thread; the game thread takes its lines between frames.
// null marks the end of input.
var lines = new BlockingCollection<string?>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line)
    {
        lines.Add(line);
    }

    lines.Add(null);
}) { IsBackground = true }.Start();

var resumeAt = 0.0;
while (true)
{
    // After a wait, no line is read until that much game time has passed.
    while (Game.Time >= resumeAt && lines.TryTake(out var line))
    {
        if (line is null)
        {
            Game.Unload(plugin, false);
            return 0;
        }

        try
        {
            Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or IndexOutOfRangeException or ArgumentException)
        {
            Console.Error.WriteLine($"Skipped '{line}': {ex.Message}");
        }
    }

    Game.Frame();
    Thread.Sleep(TimeSpan.FromSeconds(Game.FrameSeconds));
}

void Run(string[] words)
{
    switch (words[0])
    {
        case "join":
            Game.Join(Id(), string.Join(' ', words[2..]));
            break;
        case "spawn":
            Game.Spawn(Id());
            break;
        case "fire":
            Game.Fire(Id(), words[2]);
            break;
        case "aim":
            Game.Aim(Id(), Number(2), Number(3));
            break;
        case "move":
            Game.Move(Id(), new Vector(Number(2), Number(3), Number(4)), Number(5), words[6] == "ground", words[6] switch
            {
                "ground" or "air" => MoveType_t.MOVETYPE_WALK,
                "ladder" => MoveType_t.MOVETYPE_LADDER,
                "noclip" => MoveType_t.MOVETYPE_NOCLIP,
                _ => throw new FormatException("the last word must be ground, air, ladder or noclip"),
            });
            break;
        case "leave":
            Game.Leave(Id());
            break;
        case "map":
            Game.MapName = words[1];
            break;
        case "wait":
            resumeAt = Game.Time + Number(1);
            break;
        case "reload":
            Game.Unload(plugin, true);
            Game.Load(plugin, true);
            break;
        default:
            throw new FormatException("unknown line");
    }

    ulong Id() => ulong.Parse(words[1], CultureInfo.InvariantCulture);
    float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
}
