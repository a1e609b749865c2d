// Stand-in for the private timer sync server, which is not part of this project: it keeps one shared
// timer in memory so that the app's sync can run on this machine. POST /api/timer takes
// { action, durationSeconds, senderId, eventId } and answers the shared timer as a SharedTimer.
using KeyBindTimer.Core;

var app = WebApplication.Create(args);
var gate = new object();
var state = new SharedTimer(0, "", "cancel", 0, null, null, 0, false);

app.MapPost("/api/timer", (Command command) =>
{
    lock (gate)
    {
        var now = (double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (command.Action == "start" && command.DurationSeconds is > 0 and <= 86400)
        {
            state = new SharedTimer(state.Revision + 1, command.EventId ?? "", "start", command.DurationSeconds, now, now + command.DurationSeconds * 1000, now, true);
        }
        else if (command.Action == "cancel")
        {
            state = new SharedTimer(state.Revision + 1, command.EventId ?? "", "cancel", 0, null, null, now, false);
        }
        else
        {
            return Results.BadRequest();
        }

        return Results.Ok(state with { ServerNow = now, Active = state.Action == "start" && state.EndsAt > now });
    }
});

app.Run();

sealed record Command(string? Action, double DurationSeconds, string? EventId);
