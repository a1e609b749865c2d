/*
 * Sends the newest start or cancel timer command to an HTTP endpoint from one background loop and
 * applies the server's JSON snapshot to a local replica. Publish stores only the latest command
 * under a lock, bumps a generation counter and signals a one-slot semaphore. The worker takes that
 * command, posts it, and drops any response whose generation has since been superseded. Nothing is
 * sent until Start runs. Dispose stops the loop and frees resources after the worker ends.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace KeyBindTimer.Core;

/// <summary>Process-wide sync identity and the JSON options of the server's snapshots.</summary>
static class TimerSyncCore {
    /// <summary>
    /// One random id per process, sent as senderId with every post.
    /// </summary>
    public static readonly string InstanceId = Guid.NewGuid().ToString();
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

public sealed class TimerSyncClient : IDisposable {
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    private readonly Uri endpoint;
    private readonly TimerReplica replica = new();
    private readonly object gate = new();
    /// <summary>
    /// The maximum count of 1 folds several publishes into one wakeup. The check before Release
    /// avoids the SemaphoreFullException a second release would throw.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Holds only the newest command, so a Publish made before the worker takes it replaces the
    /// earlier one.
    /// </summary>
    private Command? pending;
    private long generation;
    private Task? worker;
    private bool disposed;

    public event Action<TimerUpdate>? Updated;
    public event Action<string>? StatusChanged;

    public TimerSyncClient(Uri? endpoint = null, HttpClient? http = null) {
        this.endpoint = endpoint ?? new Uri("https://timer-sync.example/api/timer");
        // A client built here has redirects off and a 64 KiB response cap, and Dispose disposes
        // it. A client passed in is left to its owner.
        this.http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        this.ownsHttp = http is null;
        if (ownsHttp) this.http.MaxResponseContentBufferSize = 65_536;
    }

    public void Start() {
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Repeated Start calls reuse the single running loop.
            worker ??= RunAsync();
        }
    }

    public long Publish(bool start, double seconds) {
        // Only start is range-checked, to finite values above 0 and up to 86,400 seconds. Cancel
        // always sends 0.
        if (start && (!double.IsFinite(seconds) || seconds <= 0 || seconds > 86_400))
            throw new ArgumentOutOfRangeException(nameof(seconds));
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The returned generation lets callers test it later: if Publish returns 3 and a later
            // call makes it 4, IsCurrent(3) is false.
            pending = new Command(start ? "start" : "cancel", start ? seconds : 0, Guid.NewGuid().ToString(), Stopwatch.GetTimestamp(), ++generation);
            if (wake.CurrentCount == 0) wake.Release();
            return generation;
        }
    }

    public bool IsCurrent(long value) {
        lock (gate) return !disposed && value == generation;
    }

    private async Task RunAsync() {
        var previousStatus = "";
        void Status(string value) {
            // Reports only changes, and stays silent once stopping.
            if (value == previousStatus || stop.IsCancellationRequested) return;
            previousStatus = value;
            StatusChanged?.Invoke(value);
        }
        while (!stop.IsCancellationRequested) {
            try { await wake.WaitAsync(stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            while (true) {
                if (stop.IsCancellationRequested) return;
                Command? command = null;
                lock (gate) if (pending is { } next) {
                    command = next; pending = null;
                }
                if (command is null) break;
                if (command.Generation != generation) continue;

                try {
                    using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = JsonContent.Create(new { action = command.Action, durationSeconds = command.DurationSeconds, senderId = TimerSyncCore.InstanceId, eventId = command.EventId }) };
                    using var attemptCancel = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    // Each attempt gets a 2-second limit, linked to stop so Dispose also aborts
                    // it.
                    attemptCancel.CancelAfter(TimeSpan.FromMilliseconds(2000));
                    using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptCancel.Token).ConfigureAwait(false);
                    if (stop.IsCancellationRequested) return;
                    // Checked again after each await, because Publish may have run meanwhile and a
                    // stale reply must not be applied.
                    if (command.Generation != generation) continue;
                    // Redirects count as failure and are never followed.
                    if ((int)response.StatusCode is >= 300 and < 400 || response.Headers.Location is not null) { Status("Private timer sync unavailable"); continue; }
                    if (!response.IsSuccessStatusCode) { Status("Private timer sync unavailable"); continue; }
                    var remote = await response.Content.ReadFromJsonAsync<SharedTimer>(TimerSyncCore.Json, attemptCancel.Token).ConfigureAwait(false);
                    if (stop.IsCancellationRequested) return;
                    if (command.Generation != generation) continue;
                    // Passes the replica the seconds elapsed since the command was created,
                    // together with its generation.
                    if (remote is not null && replica.ApplyRemote(remote, Stopwatch.GetElapsedTime(command.Created).TotalSeconds, command.Generation) is { } update) Updated?.Invoke(update);
                    Status("Connected: private timer sync active");
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !stop.IsCancellationRequested) {
                    // Timeouts of the attempt token arrive here as failures. Cancellation caused
                    // by Dispose skips this handler and ends the loop.
                    Status("Private timer sync unavailable");
                }
            }
        }
    }

    public void Dispose() {
        lock (gate) {
            if (disposed) return;
            disposed = true; stop.Cancel();
        }
        // Cleanup waits for the worker so the loop never touches disposed objects. If Start never
        // ran, it runs at once.
        _ = (worker ?? Task.CompletedTask).ContinueWith(_ => {
            if (ownsHttp) http.Dispose(); wake.Dispose(); stop.Dispose();
        }, TaskScheduler.Default);
    }

    private sealed record Command(string Action, double DurationSeconds, string EventId, long Created, long Generation);
}
