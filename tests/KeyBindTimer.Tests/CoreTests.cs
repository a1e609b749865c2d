/*
 * Checks the core timer types against an injected clock and fixed inputs: the countdown, settings
 * validation and file round trips, shortcut detection, formatting and placement, and how shared
 * timer snapshots are accepted. No window or network is involved.
 */
using KeyBindTimer.Core;

namespace KeyBindTimer.Tests;

public sealed class CoreTests
{
    [Fact]
    public void CountdownRestartsCountsDownAndCancels()
    {
        var now = 100.0;
        // The clock lambda reads the local variable, so assigning now moves time forward.
        var countdown = new Countdown(() => now);
        countdown.Restart(10);
        now = 104;
        Assert.Equal(6, countdown.Remaining, 6);
        countdown.Restart(3);
        Assert.Equal(3, countdown.Remaining, 6);
        now = 110;
        // At 110 the restart from 107 has passed its end, and Remaining clamps to 0.
        Assert.Equal(0, countdown.Remaining);
        countdown.Cancel();
        Assert.False(countdown.IsRunning);
        Assert.Throws<ArgumentOutOfRangeException>(() => countdown.Restart(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => countdown.Restart(double.NaN));
    }

    [Fact]
    public void SettingsRefuseClashingKeysModifiersAndOffscreenPositions()
    {
        Assert.True(new Settings().Valid);
        // Each of these changes a single field of the defaults, so Valid is false because of that
        // field alone.
        Assert.False(new Settings(Cancel: new Shortcut(6, 119)).Valid);
        Assert.False(new Settings(Start: new Shortcut(2, 16)).Valid);
        Assert.False(new Settings(X: 1.5).Valid);
        Assert.False(new Settings(Y: -0.1).Valid);
        Assert.False(new Settings(Seconds: 0).Valid);
        Assert.True(Settings.ValidKey(new Shortcut(0, 65)));
        Assert.False(Settings.ValidKey(new Shortcut(0, 162)));
        Assert.False(Settings.ValidKey(new Shortcut(0, 123)));
        Assert.False(Settings.ValidKey(new Shortcut(8, 65)));
    }

    [Fact]
    public void SettingsSaveAndLoadBackOrFallBackToDefaults()
    {
        // A fresh GUID folder shows that Save creates missing directories.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "settings.json");
        var saved = new Settings(12.5, "DISPLAY2", 0.25, 0.75, new Shortcut(2, 65), new Shortcut(4, 66), false);
        saved.Save(path);
        Assert.Equal(saved, Settings.Load(path));
        File.WriteAllText(path, "{ broken");
        // Both broken JSON and JSON that fails validation load as the defaults.
        Assert.Equal(new Settings(), Settings.Load(path));
        File.WriteAllText(path, "{\"Seconds\":0}");
        Assert.Equal(new Settings(), Settings.Load(path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void ShortcutsFireOnceWithTheirModifiersAndNotWhilePaused()
    {
        var listener = new ShortcutListener();
        var settings = new Settings();
        // The second argument marks a key release and the last one pauses detection. Holding the
        // two keys and pressing 119 gives 1, which starts the timer. A repeat press without a
        // release gives 0.
        Assert.Equal(0, listener.Observe(162, false, settings, false));
        Assert.Equal(0, listener.Observe(160, false, settings, false));
        Assert.Equal(1, listener.Observe(119, false, settings, false));
        Assert.Equal(0, listener.Observe(119, false, settings, false));
        Assert.Equal(0, listener.Observe(119, true, settings, false));
        Assert.Equal(2, listener.Observe(120, false, settings, false));
        Assert.Equal(0, listener.Observe(120, true, settings, false));
        // With the pause flag set, a fresh press gives 0.
        Assert.Equal(0, listener.Observe(119, false, settings, true));
        Assert.Equal(0, listener.Observe(119, true, settings, false));
        Assert.Equal(0, listener.Observe(160, true, settings, false));
        // After 160 has been released, 119 alone no longer fires.
        Assert.Equal(0, listener.Observe(119, false, settings, false));
    }

    [Fact]
    public void NormalizeKeyGivesRightHandModifiersTheirOwnCodes()
    {
        // The same first argument yields different codes depending on the other two: 16 with 42
        // gives 160, but 16 with 54 gives 161. A non-modifier key, 119, comes back unchanged.
        Assert.Equal(160U, ShortcutListener.NormalizeKey(16, 42, 0));
        Assert.Equal(161U, ShortcutListener.NormalizeKey(16, 54, 0));
        Assert.Equal(162U, ShortcutListener.NormalizeKey(17, 29, 0));
        Assert.Equal(163U, ShortcutListener.NormalizeKey(17, 29, 2));
        Assert.Equal(165U, ShortcutListener.NormalizeKey(18, 56, 2));
        Assert.Equal(119U, ShortcutListener.NormalizeKey(119, 66, 0));
    }

    [Fact]
    public void TimerLogicParsesDisplaysAndPlaces()
    {
        // ParseSeconds trims spaces, accepts a comma decimal, and rejects empty input, 0 and
        // anything above 86400.
        Assert.True(TimerLogic.ParseSeconds(" 49,5 ", out var seconds));
        Assert.Equal(49.5, seconds);
        Assert.False(TimerLogic.ParseSeconds("", out _));
        Assert.False(TimerLogic.ParseSeconds("0", out _));
        Assert.False(TimerLogic.ParseSeconds("86401", out _));
        // Display rounds 45.01 up to "45.1" and shows negative values as "0.0".
        Assert.Equal("45.1", TimerLogic.Display(45.01));
        Assert.Equal("0.0", TimerLogic.Display(-1));
        // Coordinate is 1000 + 0.125 × (1000 − 200) = 1100. A fraction of 2 is clamped to 1,
        // giving 1800.
        Assert.Equal(1100, TimerLogic.Coordinate(1000, 1000, 200, 0.125));
        Assert.Equal(1800, TimerLogic.Coordinate(1000, 1000, 200, 2));
        Assert.Equal(0.125, TimerLogic.Fraction(1100, 1000, 1000, 200));
        // When the span of 100 is smaller than the overlay's 200, Fraction returns 0.
        Assert.Equal(0, TimerLogic.Fraction(1100, 1000, 100, 200));
    }

    [Fact]
    public void SnapshotsAreValidatedAndOnlyNewerOnesAdopted()
    {
        var start = new SharedTimer(3, "e", "start", 10, 1_000, 11_000, 5_000, true);
        Assert.True(start.Valid);
        // EndsAt minus ServerNow is 6000 ms, and Remaining(1) gives 5.5 s.
        Assert.Equal(5.5, start.Remaining(1), 6);
        // An EndsAt one second past StartedAt plus the duration makes the snapshot invalid.
        Assert.False((start with { EndsAt = 12_000 }).Valid);
        Assert.False((start with { StartedAt = null }).Valid);
        Assert.False((start with { Action = "pause" }).Valid);
        Assert.Equal(0, (start with { Action = "cancel" }).Remaining(0));

        var replica = new TimerReplica();
        Assert.Null(replica.ApplyRemote(start with { Action = "pause" }, 0, 1));
        var update = replica.ApplyRemote(start, 1, 7);
        Assert.Equal((start, 5.5, 7L), (update!.State, update.Remaining, update.Generation));
        // Applying the same revision again returns null. Accept takes only a higher revision, such
        // as 4 but not 2.
        Assert.Null(replica.ApplyRemote(start, 0, 8));
        Assert.False(replica.Accept(start with { Revision = 2 }));
        Assert.True(replica.Accept(start with { Revision = 4, Action = "cancel" }));
    }
}
