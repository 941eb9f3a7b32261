// Stand-in for CounterStrikeSharp's timers, with only the members the plugin uses; Game.Frame
// runs them.
namespace CounterStrikeSharp.API.Modules.Timers;

[Flags]
public enum TimerFlags
{
    REPEAT = 1,
}

public class Timer
{
    internal Timer(float interval, Action callback, TimerFlags flags)
    {
        Interval = interval;
        Callback = callback;
        Flags = flags;
        Due = Game.Time + interval;
    }

    internal float Interval { get; }
    internal Action Callback { get; }
    internal TimerFlags Flags { get; }
    internal double Due { get; set; }
    internal bool Killed { get; private set; }

    public void Kill() => Killed = true;
}
