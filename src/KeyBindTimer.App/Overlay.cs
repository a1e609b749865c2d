/*
 * Shows a borderless, always-on-top text overlay that ignores the mouse, except in preview mode,
 * where it can be dragged and then raises Dragged. Place sizes it for the target monitor's DPI and
 * puts it at fractional coordinates inside the work area, and Position turns the current window
 * rectangle back into those fractions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace KeyBindTimer;

sealed class Overlay : Window
{
    readonly TextBlock text;
    readonly Border border;
    readonly nint handle;
    internal event Action? Dragged;
    internal bool Preview { get; private set; }

    internal Overlay()
    {
        text = new TextBlock
        {
            FontSize = 44,
            FontFamily = new FontFamily("Consolas"),
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Width = 270;
        Height = 84;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(215, 20, 23, 29)),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(2),
            Child = text,
        };
        Content = border;
        // Creates the native handle before the window is shown, so SetPreview can change its
        // extended style right away.
        handle = new WindowInteropHelper(this).EnsureHandle();
        SetPreview(false);
        // DragMove returns only after the button is released, so Dragged fires once the new
        // position is final.
        MouseLeftButtonDown += (_, e) =>
        {
            if (!Preview) { return; }
            DragMove();
            Dragged?.Invoke();
            e.Handled = true;
        };
    }

    internal void SetPreview(bool enabled)
    {
        Preview = enabled;
        Cursor = enabled ? Cursors.SizeAll : Cursors.Arrow;
        border.BorderBrush = enabled ? Brushes.DeepSkyBlue : Brushes.Transparent;
        const int toolWindow = 0x80, transparent = 0x20, layered = 0x80000;
        // Tool window is always kept; preview drops the transparent bit so clicks reach the
        // window, while normal mode adds transparent and layered so clicks pass through.
        var style = Native.GetWindowLongW(handle, -20) | toolWindow;
        style = enabled ? style & ~transparent : style | transparent | layered;
        Native.SetWindowLongW(handle, -20, style);
    }

    internal void SetText(string value) => text.Text = value;

    internal void Place(Native.MonitorInfo monitor, double x, double y)
    {
        var area = monitor.Work;
        // Moves the window onto the target work area first, so the DPI read next belongs to that
        // monitor.
        Native.SetWindowPos(handle, -1, area.Left + area.Width / 2, area.Top + area.Height / 2, 0, 0, 0x0011);
        // Scale never drops below 1: at 144 DPI it is 1.5, giving 405 by 126 pixels, each capped
        // at the work area size.
        var scale = Math.Max(96, Native.GetDpiForWindow(handle)) / 96.0;
        var width = Math.Min(area.Width, (int)Math.Round(270 * scale));
        var height = Math.Min(area.Height, (int)Math.Round(84 * scale));
        Native.SetWindowPos(handle, -1, Core.TimerLogic.Coordinate(area.Left, area.Width, width, x), Core.TimerLogic.Coordinate(area.Top, area.Height, height, y), width, height, 0x0010);
    }

    internal (double x, double y) Position(Native.MonitorInfo monitor)
    {
        // Converts the window's position back into fractions of the same work area, so the same
        // values passed to Place restore the position.
        Native.GetWindowRect(handle, out var rect);
        return (Core.TimerLogic.Fraction(rect.Left, monitor.Work.Left, monitor.Work.Width, rect.Width), Core.TimerLogic.Fraction(rect.Top, monitor.Work.Top, monitor.Work.Height, rect.Height));
    }
}
