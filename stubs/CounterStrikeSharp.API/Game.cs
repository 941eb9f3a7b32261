// Stand-in for CounterStrikeSharp and the CS2 dedicated server it runs inside, neither of which
// runs here: an in-memory game that the stand-in server (stubs/GameServer) and the tests drive.
namespace CounterStrikeSharp.API;

using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Entities;
using CounterStrikeSharp.API.Modules.Timers;
using CounterStrikeSharp.API.Modules.Utils;

/// <summary>
/// The in-memory game: connected players, the map, game time, timers, NextFrame actions and the
/// loaded plugins' event handlers and listeners. Everything but NextFrame runs on one game thread,
/// the one that calls Frame and the player actions.
/// </summary>
public static class Game
{
    public const double FrameSeconds = 1.0 / 64;

    internal static readonly ConcurrentQueue<Action> NextFrameActions = new();
    internal static readonly List<(BasePlugin Plugin, Delegate Listener)> PluginListeners = new();
    private static readonly List<(BasePlugin Plugin, Type Event, Func<GameEvent, HookResult> Handler)> Handlers = new();
    private static int _nextUserId = 1;

    /// <summary>The running timers; killed ones leave at the next frame.</summary>
    public static List<Timer> Timers { get; } = new();
    public static List<CCSPlayerController> Players { get; } = new();
    /// <summary>Every console command executed, oldest first.</summary>
    public static List<string> Commands { get; } = new();
    public static string MapName { get; set; } = "de_dust2";
    public static double Time { get; private set; }

    /// <summary>
    /// Calls Load, then registers every [GameEventHandler] method of the plugin for the event
    /// type of its first parameter, as CounterStrikeSharp does.
    /// </summary>
    public static void Load(BasePlugin plugin, bool hotReload)
    {
        plugin.Load(hotReload);
        foreach (var method in plugin.GetType().GetMethods())
        {
            if (method.GetCustomAttribute<GameEventHandlerAttribute>() is not null)
            {
                Handlers.Add((plugin, method.GetParameters()[0].ParameterType,
                    e => (HookResult)method.Invoke(plugin, new object[] { e, new GameEventInfo() })!));
            }
        }
    }

    /// <summary>Calls Unload and drops the plugin's handlers and listeners. Its timers are its own
    /// to kill.</summary>
    public static void Unload(BasePlugin plugin, bool hotReload)
    {
        plugin.Unload(hotReload);
        Handlers.RemoveAll(h => h.Plugin == plugin);
        PluginListeners.RemoveAll(l => l.Plugin == plugin);
    }

    /// <summary>One frame: game time moves on, due timers run, then the NextFrame actions queued
    /// before this frame.</summary>
    public static void Frame()
    {
        Time += FrameSeconds;
        foreach (var timer in Timers.ToList())
        {
            if (timer.Killed || timer.Due > Time)
            {
                continue;
            }

            timer.Callback();
            if ((timer.Flags & TimerFlags.REPEAT) != 0)
            {
                timer.Due += timer.Interval;
            }
            else
            {
                timer.Kill();
            }
        }

        Timers.RemoveAll(t => t.Killed);
        for (var n = NextFrameActions.Count; n > 0 && NextFrameActions.TryDequeue(out var action); n--)
        {
            action();
        }
    }

    /// <summary>A player connects: the server authorizes the SteamID, then the client connects
    /// fully, alive.</summary>
    public static CCSPlayerController Join(ulong steamId, string name)
    {
        var slot = Enumerable.Range(0, 64).First(s => Players.All(p => p.Slot != s));
        var player = new CCSPlayerController { Slot = slot, UserId = _nextUserId++, SteamID = steamId, PlayerName = name };
        Players.Add(player);
        foreach (var listener in PluginListeners.Select(l => l.Listener).OfType<Listeners.OnClientAuthorized>().ToList())
        {
            listener(slot, new SteamID(steamId));
        }

        Raise(new EventPlayerConnectFull { Userid = player });
        return player;
    }

    /// <summary>The player disconnects: the event comes while the controller is still valid.</summary>
    public static void Leave(ulong steamId)
    {
        var player = Find(steamId);
        Raise(new EventPlayerDisconnect { Userid = player });
        Players.Remove(player);
        player.IsValid = false;
    }

    public static void Spawn(ulong steamId)
    {
        var player = Find(steamId);
        player.PawnIsAlive = true;
        Raise(new EventPlayerSpawn { Userid = player });
    }

    public static void Fire(ulong steamId, string weapon) =>
        Raise(new EventWeaponFire { Userid = Find(steamId), Weapon = weapon });

    public static void Aim(ulong steamId, float pitch, float yaw) =>
        Find(steamId).PlayerPawn.Value!.EyeAngles = new QAngle(pitch, yaw, 0);

    /// <summary>Sets the pawn's origin (game units), vertical velocity, on-ground flag and move
    /// type.</summary>
    public static void Move(ulong steamId, Vector origin, float verticalVelocity, bool onGround, MoveType_t moveType)
    {
        var pawn = Find(steamId).PlayerPawn.Value!;
        pawn.AbsOrigin = origin;
        pawn.AbsVelocity = new Vector(0, 0, verticalVelocity);
        pawn.Flags = onGround ? (uint)PlayerFlags.FL_ONGROUND : 0;
        pawn.MoveType = moveType;
    }

    /// <summary>Runs a console command. kickid prints the kick and disconnects that player, as the
    /// game does; other commands are only recorded.</summary>
    internal static void Execute(string command)
    {
        Commands.Add(command);
        var kick = Regex.Match(command, "^kickid (\\d+) \"(.*)\"$");
        var player = Players.FirstOrDefault(p => kick.Success && p.UserId == int.Parse(kick.Groups[1].Value));
        if (player is not null)
        {
            Console.WriteLine($"Kicked {player.PlayerName} (userid {player.UserId}): {kick.Groups[2].Value}");
            Leave(player.SteamID);
        }
    }

    private static CCSPlayerController Find(ulong steamId) =>
        Players.FirstOrDefault(p => p.SteamID == steamId)
        ?? throw new ArgumentException($"No player {steamId} is connected.");

    private static void Raise(GameEvent @event)
    {
        foreach (var handler in Handlers.Where(h => h.Event == @event.GetType()).ToList())
        {
            handler.Handler(@event);
        }
    }
}

public static class Server
{
    public static string MapName => Game.MapName;

    /// <summary>Queues the action for the next frame; safe from any thread.</summary>
    public static void NextFrame(Action task) => Game.NextFrameActions.Enqueue(task);

    public static void ExecuteCommand(string command) => Game.Execute(command);
}

public static class Utilities
{
    public static List<CCSPlayerController> GetPlayers() => Game.Players.ToList();

    public static CCSPlayerController? GetPlayerFromSlot(int slot) => Game.Players.FirstOrDefault(p => p.Slot == slot);
}
