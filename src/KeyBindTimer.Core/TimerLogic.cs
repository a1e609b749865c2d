/*
 * Pure helpers that parse the entered length, clamp remaining time, round it for display, and
 * convert between a window's pixel position and its fractional place in a monitor span.
 */
using System.Globalization;

namespace KeyBindTimer.Core;

/// <summary>Deterministic countdown, formatting, and multi-monitor geometry rules.</summary>
public static class TimerLogic
{
    /// <summary>
    /// Commas become points, so "49,5" parses as 49.5; AllowDecimalPoint rejects signs and
    /// exponents.
    /// </summary>
    public static bool ParseSeconds(string text, out double seconds)
    {
        return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                   CultureInfo.InvariantCulture, out seconds) && double.IsFinite(seconds) && seconds is > 0 and <= 86400;
    }

    public static double Remaining(double duration, double elapsed) => Math.Max(0, duration - Math.Max(0, elapsed));

    /// <summary>Upward display rounding: 45.01 shows 45.1 and an expired timer shows 0.0.</summary>
    public static string Display(double seconds) =>
        (Math.Ceiling(Math.Max(0, seconds) * 10) / 10).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: origin 100, span 1920, size 200 and fraction 0.5 give 100 + round(1720 × 0.5) =
    /// 960; a window at least as wide as the span sits at origin.
    /// </summary>
    public static int Coordinate(int origin, int span, int size, double fraction) =>
        origin + (int)Math.Round(Math.Max(0, span - size) * Math.Clamp(fraction, 0, 1));

    /// <summary>
    /// Inverts Coordinate: position 960 with those values gives 860 / 1720 = 0.5.
    /// </summary>
    public static double Fraction(int position, int origin, int span, int size) =>
        span > size ? Math.Clamp((double)(position - origin) / (span - size), 0, 1) : 0;
}
