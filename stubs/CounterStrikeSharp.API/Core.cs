// Stand-in for CounterStrikeSharp's plugin base, game events and player entities, with only the
// members the plugin uses; the in-memory game behind them is in Game.cs.
namespace CounterStrikeSharp.API.Core;

using CounterStrikeSharp.API.Modules.Entities;
using CounterStrikeSharp.API.Modules.Timers;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

public abstract class BasePlugin
{
    public abstract string ModuleName { get; }
    public abstract string ModuleVersion { get; }
    public virtual string ModuleAuthor => "";
    public virtual string ModuleDescription => "";

    /// <summary>Set by the host before Load.</summary>
    public ILogger Logger { get; set; } = NullLogger.Instance;
    /// <summary>The plugin's folder, set by the host before Load.</summary>
    public string ModuleDirectory { get; set; } = "";

    public virtual void Load(bool hotReload)
    {
    }

    public virtual void Unload(bool hotReload)
    {
    }

    public void RegisterListener<T>(T handler) where T : Delegate => Game.PluginListeners.Add((this, handler));

    /// <summary>Runs the callback on the game thread after the interval, every interval with
    /// REPEAT until killed.</summary>
    public Timer AddTimer(float interval, Action callback, TimerFlags? flags = null)
    {
        var timer = new Timer(interval, callback, flags ?? 0);
        Game.Timers.Add(timer);
        return timer;
    }
}

public class BasePluginConfig
{
}

public interface IPluginConfig<T> where T : BasePluginConfig, new()
{
    T Config { get; set; }
    void OnConfigParsed(T config);
}

public static class Listeners
{
    public delegate void OnClientAuthorized(int playerSlot, SteamID steamId);
}

/// <summary>
/// Only Post is defined in this stub; CounterStrikeSharp's HookMode also has Pre.
/// </summary>
public enum HookMode
{
    Post,
}

/// <summary>
/// Only Continue is defined in this stub; CounterStrikeSharp's HookResult also has Changed, Handled
/// and Stop.
/// </summary>
public enum HookResult
{
    Continue,
}

public class GameEventInfo
{
}

public abstract class GameEvent
{
    public CCSPlayerController? Userid { get; set; }
}

public class EventPlayerConnectFull : GameEvent
{
}

public class EventPlayerDisconnect : GameEvent
{
}

public class EventPlayerSpawn : GameEvent
{
}

public class EventWeaponFire : GameEvent
{
    public string Weapon { get; set; } = "";
}

public class CCSPlayerController
{
    public int Slot { get; init; }
    public int? UserId { get; init; }
    public ulong SteamID { get; init; }
    public string PlayerName { get; set; } = "";
    public bool IsBot { get; set; }
    public bool IsHLTV { get; set; }
    public bool IsValid { get; set; } = true;
    public bool PawnIsAlive { get; set; } = true;
    public CHandle<CCSPlayerPawn> PlayerPawn { get; } = new(new CCSPlayerPawn());
}

/// <summary>
/// In this stub, Value is always the object passed to the constructor; CounterStrikeSharp's CHandle
/// looks its entity up from the stored handle each time Value is read.
/// </summary>
public class CHandle<T>
{
    public CHandle(T? value) => Value = value;

    public T? Value { get; }
}

public class CCSPlayerPawn
{
    public bool IsValid { get; set; } = true;
    public QAngle EyeAngles { get; set; } = new(0, 0, 0);
    public Vector? AbsOrigin { get; set; } = new(0, 0, 0);
    public Vector AbsVelocity { get; set; } = new(0, 0, 0);
    public uint Flags { get; set; } = (uint)PlayerFlags.FL_ONGROUND;
    public MoveType_t MoveType { get; set; } = MoveType_t.MOVETYPE_WALK;
}

[Flags]
public enum PlayerFlags : uint
{
    FL_ONGROUND = 1,
}

public enum MoveType_t
{
    MOVETYPE_WALK,
    MOVETYPE_LADDER,
    MOVETYPE_NOCLIP,
    MOVETYPE_OBSERVER,
}
