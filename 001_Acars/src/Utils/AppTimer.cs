using Acars.Events;
using Prism.Events;

namespace Acars.Utils;

/// <summary>
/// Publishes EmitTimerTick once a second while the program runs.
/// </summary>
public class AppTimer
{
    private readonly System.Timers.Timer _timer = new(1000);

    public AppTimer(IEventAggregator events)
    {
        var tick = events.GetEvent<EmitTimerTick>();
        _timer.Elapsed += (_, _) => tick.Publish(true);
        _timer.Start();
    }
}
