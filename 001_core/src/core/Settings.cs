namespace KeyBindTimer.Core;

/// <summary>Platform-independent persisted configuration and validation rules.</summary>
public sealed record Settings(
    double Seconds = 49.5, string Monitor = "", double X = 0.5, double Y = 0.1,
    Shortcut? Start = null, Shortcut? Cancel = null, bool SyncEnabled = true)
{
    public Shortcut StartKey => Start ?? new Shortcut(6, 119);
    public Shortcut CancelKey => Cancel ?? new Shortcut(6, 120);
    public bool Valid => Monitor is not null && double.IsFinite(Seconds) && Seconds is > 0 and <= 86400 &&
        double.IsFinite(X) && X is >= 0 and <= 1 && double.IsFinite(Y) && Y is >= 0 and <= 1 &&
        ValidKey(StartKey) && ValidKey(CancelKey) && StartKey != CancelKey;

    /// <summary>Key is a non-modifier virtual key with only supported modifiers.</summary>
    public static bool ValidKey(Shortcut key) => key.Modifiers <= 7 && key.Key is >= 1 and <= 254 &&
        key.Key is not (16 or 17 or 18 or 91 or 92 or 123) && key.Key is not (>= 160 and <= 165);
}
