/*
 * Runs TimerSyncClient against an in-memory HTTP handler instead of a network server. It checks
 * that a published start comes back through Updated with the generation Publish returned, and that
 * an error response reports through StatusChanged. Each wait is capped at 10 seconds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using KeyBindTimer.Core;

namespace KeyBindTimer.Tests;

public sealed class TimerSyncClientTests
{
    [Fact]
    public async Task PublishedStartRaisesUpdatedWithTheServersRemainingTime()
    {
        using var client = new TimerSyncClient(new Uri("http://sync.test/api/timer"), new HttpClient(new Server()));
        // RunContinuationsAsynchronously keeps the test's continuation off the client's thread
        // that completes the task.
        var updated = new TaskCompletionSource<TimerUpdate>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Updated += value => updated.TrySetResult(value);
        client.Start();
        var generation = client.Publish(true, 30);
        var update = await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("start", 30.0, 1L), (update.State.Action, update.State.DurationSeconds, update.State.Revision));
        // The handler sets EndsAt 30 s after its own now, so network and scheduling delay can only
        // lower the remaining time below 30.
        Assert.InRange(update.Remaining, 29, 30);
        Assert.Equal(generation, update.Generation);
        Assert.True(client.IsCurrent(update.Generation));
    }

    [Fact]
    public async Task ServerErrorReportsSyncUnavailable()
    {
        using var client = new TimerSyncClient(new Uri("http://sync.test/api/timer"), new HttpClient(new Server(HttpStatusCode.InternalServerError)));
        var status = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.StatusChanged += value => status.TrySetResult(value);
        client.Start();
        client.Publish(false, 0);
        Assert.Equal("Private timer sync unavailable", await status.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>Answers a posted command with the shared timer it makes, as the sync server does.</summary>
    private sealed class Server(HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        /// <summary>
        /// Non-OK statuses return an empty response. Otherwise the posted action, duration and
        /// event id become revision 1, and Active is true only for a start.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            if (status != HttpStatusCode.OK) return new HttpResponseMessage(status);
            var body = await request.Content!.ReadFromJsonAsync<JsonElement>(token);
            var action = body.GetProperty("action").GetString()!;
            var seconds = body.GetProperty("durationSeconds").GetDouble();
            var now = (double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var timer = new SharedTimer(1, body.GetProperty("eventId").GetString()!, action, seconds,
                now, now + seconds * 1000, now, action == "start");
            // Web serializer defaults give camelCase property names, matching those read from the
            // request.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(timer, options: new JsonSerializerOptions(JsonSerializerDefaults.Web)) };
        }
    }
}
