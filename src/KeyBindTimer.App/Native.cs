/*
 * Declares the user32 entry points and the sequential structs that mirror their native layouts, so
 * field order and types must match the native records exactly. Monitors wraps display enumeration
 * into a sorted list that the overlay uses for placement, and the raw input structs are read
 * straight from the buffers filled by GetRawInputData.
 */
using System.Runtime.InteropServices;

namespace KeyBindTimer;

static class Native
{
    [DllImport("user32.dll")] internal static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorCallback callback, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool RegisterRawInputDevices([In] RawInputDevice[] devices, uint count, uint size);
    [DllImport("user32.dll", SetLastError = true)] internal static extern uint GetRawInputData(nint input, uint command, nint data, ref uint size, uint headerSize);
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] internal static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] internal static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] internal static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] internal static extern int GetWindowLongW(nint hwnd, int index);
    [DllImport("user32.dll")] internal static extern int SetWindowLongW(nint hwnd, int index, int value);

    internal static List<MonitorInfo> Monitors()
    {
        var values = new List<MonitorInfo>();
        // Enumeration is synchronous, so the lambda and the list it fills stay alive for the whole
        // call; returning true keeps it going to the next monitor.
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            // Size must hold the marshaled struct size before the query, because the native call
            // reads it to know which layout to fill, including the Device name.
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>(), Device = string.Empty };
            if (GetMonitorInfoW(monitor, ref info))
            {
                values.Add(info);
            }

            return true;
        }, 0);
        // Monitors with the lowest Flags bit set come first, and the rest are ordered by device
        // name, so the order stays the same between calls.
        return values.OrderByDescending(m => (m.Flags & 1u) != 0).ThenBy(m => m.Device).ToList();
    }

    internal delegate bool MonitorCallback(nint monitor, nint dc, nint rect, nint data);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Edges are exclusive on the right and bottom: Left 100 and Right 1380 give Width 1280.
        /// </summary>
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MonitorInfo
    {
        public int Size;
        public Rect Bounds;
        public Rect Work;
        public uint Flags;
        /// <summary>
        /// Fixed 32-character inline buffer, so longer device names are cut off when marshaled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RawInputDevice { public ushort UsagePage; public ushort Usage; public uint Flags; public nint Target; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct RawInputHeader { public uint Type; public uint Size; public nint Device; public nint WParam; }
    /// <summary>
    /// Read as the record that follows the header; MakeCode, Flags and VKey feed key normalization
    /// and release detection.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RawKeyboard { public ushort MakeCode; public ushort Flags; public ushort Reserved; public ushort VKey; public uint Message; public uint ExtraInformation; }
}
