namespace KeyBindTimer.Core;

/// <summary>Shared timer snapshot with server timestamps in milliseconds.</summary>
public sealed record SharedTimer(long Revision, string EventId, string Action,
    double DurationSeconds, double? StartedAt, double? EndsAt, double ServerNow, bool Active)
{
    /// <summary>Rejects malformed bodies or incomplete start timing data before adoption.</summary>
    public bool Valid => Revision >= 0 && double.IsFinite(ServerNow) && Action switch
    {
        "start" => double.IsFinite(DurationSeconds) && DurationSeconds is > 0 and <= 86400 &&
            StartedAt is { } started && double.IsFinite(started) && EndsAt is { } end && double.IsFinite(end) &&
            Math.Abs(end - started - DurationSeconds * 1_000) < 1,
        "cancel" => true,
        _ => false
    };

    /// <summary>Estimates remaining time, adding half the probe RTT to the server timestamp.</summary>
    public double Remaining(double roundTripSeconds) => Action == "start" && EndsAt is { } end
        ? Math.Clamp((end - ServerNow) / 1_000 - Math.Max(0, roundTripSeconds) / 2, 0, DurationSeconds) : 0;
}

/// <summary>Tracks the revision of the newest accepted snapshot.</summary>
public sealed class TimerReplica
{
    /// <summary>
    /// Starts at -1, so a first snapshot with revision 0 is accepted.
    /// </summary>
    private long revision = -1;

    /// <summary>Accepts only a strictly newer valid snapshot.</summary>
    public bool Accept(SharedTimer value)
    {
        // Accept records the revision, so the same snapshot is never adopted twice.
        if (!value.Valid || value.Revision <= revision) return false;
        revision = value.Revision;
        return true;
    }

    /// <summary>Adopts an accepted snapshot as an update with its remaining time, else returns null.</summary>
    public TimerUpdate? ApplyRemote(SharedTimer value, double roundTripSeconds, long generation) =>
        Accept(value) ? new TimerUpdate(value, value.Remaining(roundTripSeconds), generation) : null;
}

/// <summary>Platform-neutral timer restart/reconciliation instruction.</summary>
public sealed record TimerUpdate(SharedTimer State, double Remaining, long Generation)
{
    /// <summary>
    /// Set at construction, so RemainingNow also counts the time spent waiting for the UI thread.
    /// </summary>
    public long ReceivedAt { get; init; } = System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary>Remaining time decreased by the local monotonic time elapsed since receipt.</summary>
    public double RemainingNow => Math.Max(0, Remaining - System.Diagnostics.Stopwatch.GetElapsedTime(ReceivedAt).TotalSeconds);
}
