// Stand-in for CounterStrikeSharp's SteamID, with only the member the plugin reads.
namespace CounterStrikeSharp.API.Modules.Entities;

public class SteamID
{
    public SteamID(ulong steamId64) => SteamId64 = steamId64;

    public ulong SteamId64 { get; }
}
