namespace KeyBindTimer.Core;

/// <summary>Turns low-level key state changes into shortcut edges, cleanly after a lost hook.</summary>
public sealed class ShortcutListener
{
    private readonly bool[] down = new bool[256];

    /// <summary>Re-reads every key before deliveries resume after a lost or restarted hook.</summary>
    public void Synchronize(Func<int, bool> isDown)
    {
        for (var key = 0; key < down.Length; key++) down[key] = isDown(key);
    }

    /// <summary>Returns 2 for the cancel shortcut, 1 for the start shortcut and 0 otherwise; nothing fires while paused.</summary>
    public int Observe(uint key, bool released, Settings settings, bool paused)
    {
        if (key >= 255 || key == 0) return 0;
        var previous = down[key];
        down[key] = !released;
        // Only a fresh press fires, so held-key repeats stay silent. State is still recorded while
        // paused, so modifiers stay correct afterwards.
        if (released || previous || paused) return 0;
        // Reads left/right codes only, so generic Shift, Control and Alt must pass through
        // NormalizeKey first.
        var modifiers = (down[164] || down[165] ? 1 : 0) |
            (down[162] || down[163] ? 2 : 0) |
            (down[160] || down[161] ? 4 : 0) |
            (down[91] || down[92] ? 8 : 0);
        var shortcut = new Shortcut((uint)modifiers, key);
        // Cancel is checked first, so it wins when both settings hold the same shortcut.
        return shortcut == settings.CancelKey ? 2 :
            shortcut == settings.StartKey ? 1 : 0;
    }

    /// <summary>Maps generic virtual keys from low-level hook structures into explicit left/right codes.</summary>
    public static uint NormalizeKey(ushort key, ushort scanCode, ushort flags) => key switch
    {
        16 => scanCode == 54 ? 161U : 160,
        17 => (flags & 2) != 0 ? 163U : 162,
        18 => (flags & 2) != 0 ? 165U : 164,
        _ => key
    };
}
