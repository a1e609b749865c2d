/*
 * Holds the persisted timer settings with their defaults and validation, and reads and writes them
 * as JSON. Load returns fresh defaults instead of the file's values when the file is missing,
 * unreadable, not JSON or fails Valid. Save creates the parent folder first.
 */
using System.Text.Json;

namespace KeyBindTimer.Core;

/// <summary>Platform-independent persisted configuration and validation rules.</summary>
public sealed record Settings(
    double Seconds = 49.5, string Monitor = "", double X = 0.5, double Y = 0.1,
    Shortcut? Start = null, Shortcut? Cancel = null, bool SyncEnabled = true)
{
    /// <summary>
    /// A null shortcut means the default, with modifier 6 as Control plus Shift per Shortcut's
    /// flags.
    /// </summary>
    public Shortcut StartKey => Start ?? new Shortcut(6, 119);
    public Shortcut CancelKey => Cancel ?? new Shortcut(6, 120);
    /// <summary>
    /// Both keys must pass ValidKey and also differ; record equality compares them by value.
    /// </summary>
    public bool Valid => Monitor is not null && double.IsFinite(Seconds) && Seconds is > 0 and <= 86400 &&
        double.IsFinite(X) && X is >= 0 and <= 1 && double.IsFinite(Y) && Y is >= 0 and <= 1 &&
        ValidKey(StartKey) && ValidKey(CancelKey) && StartKey != CancelKey;

    /// <summary>Reads saved settings; a missing, unreadable or invalid file gives the defaults.</summary>
    public static Settings Load(string path)
    {
        try
        {
            // A literal null body deserializes to null, which fails the pattern and also gives the
            // defaults.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) is { Valid: true } value ? value : new Settings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Settings();
        }
    }

    public void Save(string path)
    {
        // GetFullPath gives a bare file name a real folder, since GetDirectoryName would otherwise
        // return an empty string that CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }

    /// <summary>Key is a non-modifier virtual key with only supported modifiers.</summary>
    public static bool ValidKey(Shortcut key) => key.Modifiers <= 7 && key.Key is >= 1 and <= 254 &&
        key.Key is not (16 or 17 or 18 or 91 or 92 or 123) && key.Key is not (>= 160 and <= 165);
}
