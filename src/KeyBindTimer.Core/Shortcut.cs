namespace KeyBindTimer.Core;

/// <summary>A key with its modifier flags (1 Alt, 2 Control, 4 Shift, 8 Win).</summary>
public sealed record Shortcut(uint Modifiers, uint Key);
