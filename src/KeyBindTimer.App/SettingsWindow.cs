/*
 * Hosts the settings form and drives the countdown overlay from it. The constructor fills the form
 * from the saved settings, hooks the window procedure so global shortcuts reach WndProc, and
 * subscribes to sync updates. A shortcut or a current sync update calls Run or Stop, and a 50 ms
 * ticker repaints the overlay until the countdown hits zero. The form edits x, y and the fields,
 * but Run keeps reading the saved settings, so edits take effect only after Save.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using KeyBindTimer.Core;

namespace KeyBindTimer;

sealed class SettingsWindow : Window
{
    static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KeyBindTimer", "settings.json");
    readonly Overlay overlay = new();
    /// <summary>
    /// The clock is Stopwatch ticks divided by the tick rate, so the countdown works in seconds.
    /// </summary>
    readonly Countdown countdown = new(() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
    readonly KeyboardInput keyboard = new();
    /// <summary>
    /// If the environment variable is unset, the client gets a null URI.
    /// </summary>
    readonly TimerSyncClient sync = new(Environment.GetEnvironmentVariable("KEYBINDTIMER_SYNC_URL") is { } url ? new Uri(url) : null);
    readonly DispatcherTimer ticker = new() { Interval = TimeSpan.FromMilliseconds(50) };
    readonly TextBox seconds = new();
    readonly ComboBox monitor = new();
    readonly TextBox startKey = new() { IsReadOnly = true };
    readonly TextBox cancelKey = new() { IsReadOnly = true };
    readonly CheckBox syncEnabled = new() { Content = "Private timer sync", Margin = new Thickness(0, 8, 0, 0) };
    readonly CheckBox preview = new() { Content = "Position overlay", Margin = new Thickness(0, 8, 0, 0) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// x and y hold the overlay position being dragged. Only Save copies them into settings.
    /// </summary>
    Settings settings = Settings.Load(SettingsPath);
    double x, y;

    internal SettingsWindow()
    {
        Title = "KeyBindTimer";
        Width = 340;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        var panel = new StackPanel { Margin = new Thickness(12) };
        foreach (var (label, control) in new (string, Control)[] { ("Seconds", seconds), ("Monitor", monitor), ("Start shortcut", startKey), ("Cancel shortcut", cancelKey) })
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2) });
            panel.Children.Add(control);
        }

        var save = new Button { Content = "Save", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(16, 2, 16, 2), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(syncEnabled);
        panel.Children.Add(preview);
        panel.Children.Add(save);
        panel.Children.Add(status);
        Content = panel;

        var devices = Native.Monitors().Select(m => m.Device).ToList();
        monitor.ItemsSource = devices;
        // IndexOf gives -1 for a device that is no longer attached, or for the empty name stored
        // for the first entry. Math.Max turns that into index 0.
        monitor.SelectedIndex = Math.Max(0, devices.IndexOf(settings.Monitor));
        // The invariant culture writes 12.5 as "12.5", which ParseSeconds accepts.
        seconds.Text = settings.Seconds.ToString(CultureInfo.InvariantCulture);
        ShowShortcut(startKey, settings.StartKey);
        ShowShortcut(cancelKey, settings.CancelKey);
        syncEnabled.IsChecked = settings.SyncEnabled;
        (x, y) = (settings.X, settings.Y);

        startKey.PreviewKeyDown += Record;
        cancelKey.PreviewKeyDown += Record;
        save.Click += (_, _) => Save();
        preview.Click += (_, _) => SetPreview(preview.IsChecked == true);
        // The dragged position is measured against the monitor chosen in the form, which may not
        // be the saved one.
        overlay.Dragged += () => (x, y) = overlay.Position(Screen(SelectedMonitor));
        ticker.Tick += (_, _) => Tick();

        // EnsureHandle creates the window handle before the window is shown, so the hook and
        // keyboard.Start can run here.
        var handle = new WindowInteropHelper(this).EnsureHandle();
        HwndSource.FromHwnd(handle).AddHook(WndProc);
        if (!keyboard.Start(handle))
        {
            status.Text = "Global shortcuts unavailable";
        }

        // Sync events may arrive off the UI thread, so they are marshalled through the Dispatcher
        // before touching controls.
        sync.StatusChanged += text => Dispatcher.InvokeAsync(() => status.Text = text);
        sync.Updated += update => Dispatcher.InvokeAsync(() =>
        {
            // Updates are dropped when sync is off in the saved settings, or when a newer
            // generation has replaced this one.
            if (!settings.SyncEnabled || !sync.IsCurrent(update.Generation)) { return; }
            var remaining = update.RemainingNow;
            if (remaining > 0) { Run(remaining); } else { Stop(); }
        });
        sync.Start();
        Closed += (_, _) =>
        {
            keyboard.Dispose();
            sync.Dispose();
        };
    }

    /// <summary>
    /// Index 0 is stored as "", and Screen maps "" back to the first monitor.
    /// </summary>
    string SelectedMonitor => monitor.SelectedIndex > 0 ? (string)monitor.SelectedItem : "";

    static Native.MonitorInfo Screen(string device)
    {
        var monitors = Native.Monitors();
        // An unknown device gives FindIndex -1, which falls back to the first monitor.
        return monitors[Math.Max(0, monitors.FindIndex(m => m.Device == device))];
    }

    nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Every other message returns 0 with handled left false, so WPF still processes it.
        if (message != 0x00FF) { return 0; }
        // The last argument is true while a shortcut box has focus, so recording a shortcut does
        // not also fire it.
        var action = keyboard.Read(lParam, settings, startKey.IsKeyboardFocused || cancelKey.IsKeyboardFocused);
        if (action == 0) { return 0; }
        if (action == 1) { Run(settings.Seconds); } else { Stop(); }
        if (settings.SyncEnabled)
        {
            // A cancel is published with 0 seconds.
            sync.Publish(action == 1, action == 1 ? settings.Seconds : 0);
        }

        return 0;
    }

    void Run(double value)
    {
        countdown.Restart(value);
        overlay.Place(Screen(settings.Monitor), settings.X, settings.Y);
        overlay.Show();
        ticker.Start();
        // Calling Tick at once shows the full time before the first 50 ms tick.
        Tick();
    }

    void Stop()
    {
        countdown.Cancel();
        ticker.Stop();
        // A running preview keeps the overlay visible after a cancel.
        if (!overlay.Preview) { overlay.Hide(); }
    }

    void Tick()
    {
        var remaining = countdown.Remaining;
        overlay.SetText(TimerLogic.Display(remaining));
        // The ticker stops at zero but the overlay stays up showing the final text.
        if (remaining <= 0) { ticker.Stop(); }
    }

    void SetPreview(bool enabled)
    {
        overlay.SetPreview(enabled);
        if (enabled)
        {
            overlay.SetText(TimerLogic.Display(countdown.Remaining));
            overlay.Place(Screen(SelectedMonitor), x, y);
            overlay.Show();
        }
        else if (!countdown.IsRunning)
        {
            overlay.Hide();
        }
    }

    void Record(object sender, KeyEventArgs e)
    {
        // Marking the event handled stops the key from editing the read-only box. With Alt held,
        // WPF reports Key.System, and the real key is in SystemKey.
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var shortcut = new Shortcut((uint)Keyboard.Modifiers, (uint)KeyInterop.VirtualKeyFromKey(key));
        if (Settings.ValidKey(shortcut)) { ShowShortcut((TextBox)sender, shortcut); }
    }

    static void ShowShortcut(TextBox field, Shortcut shortcut)
    {
        var key = KeyInterop.KeyFromVirtualKey((int)shortcut.Key);
        field.Tag = shortcut;
        // For example, Control|Shift with A prints "Control, Shift", which becomes
        // "Control+Shift+A".
        field.Text = shortcut.Modifiers == 0 ? $"{key}" : $"{((ModifierKeys)shortcut.Modifiers).ToString().Replace(", ", "+")}+{key}";
    }

    void Save()
    {
        // Seconds are checked first. Each failure leaves the settings unchanged and reports the
        // reason.
        if (!TimerLogic.ParseSeconds(seconds.Text, out var value))
        {
            status.Text = "Seconds must be a number above 0 and at most 86400";
            return;
        }

        // The Tag casts rely on ShowShortcut having set both tags in the constructor.
        var next = new Settings(value, SelectedMonitor, x, y, (Shortcut)startKey.Tag, (Shortcut)cancelKey.Tag, syncEnabled.IsChecked == true);
        if (!next.Valid)
        {
            status.Text = "The start and cancel shortcuts must differ";
            return;
        }

        // The new settings are applied before the write, so they stay in effect even if saving
        // fails.
        settings = next;
        try
        {
            settings.Save(SettingsPath);
            status.Text = "Settings saved";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = $"Settings could not be saved: {ex.Message}";
        }
    }
}
