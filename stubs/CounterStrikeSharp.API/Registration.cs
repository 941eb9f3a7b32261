// Stand-in for CounterStrikeSharp's event handler attribute; Game.Load registers the methods
// that carry it.
namespace CounterStrikeSharp.API.Core.Attributes.Registration;

using CounterStrikeSharp.API.Core;

[AttributeUsage(AttributeTargets.Method)]
public class GameEventHandlerAttribute : Attribute
{
    public GameEventHandlerAttribute(HookMode mode = HookMode.Post) => Mode = mode;

    public HookMode Mode { get; }
}
