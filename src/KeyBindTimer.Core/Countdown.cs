/*
 * Runs one countdown against the clock function given at construction. Restart stores the clock
 * reading and the length, and Remaining measures elapsed time from that reading, so the clock must
 * use seconds.
 */
namespace KeyBindTimer.Core;

/// <summary>Countdown measured against an injected clock.</summary>
public sealed class Countdown(Func<double> now)
{
    private double started, duration;
    public bool IsRunning { get; private set; }

    public void Restart(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds is <= 0 or > 86400)
            throw new ArgumentOutOfRangeException(nameof(seconds));
        duration = seconds;
        started = now();
        IsRunning = true;
    }

    public void Cancel() => IsRunning = false;
    /// <summary>
    /// Once started it stays running even at zero, so only Cancel clears IsRunning.
    /// </summary>
    public double Remaining => IsRunning ? TimerLogic.Remaining(duration, now() - started) : 0;
}
