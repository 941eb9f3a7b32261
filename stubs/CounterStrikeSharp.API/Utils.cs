// Stand-in for CounterStrikeSharp's vector types, with only the members the plugin reads.
namespace CounterStrikeSharp.API.Modules.Utils;

public sealed record Vector(float X, float Y, float Z);

public sealed record QAngle(float X, float Y, float Z);
