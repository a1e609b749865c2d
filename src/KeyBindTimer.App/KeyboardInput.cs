/*
 * Registers a window for raw keyboard input, then turns each raw input message into a normalized
 * key press or release for a shared ShortcutListener and returns whatever that listener reports.
 * Read does nothing until Start succeeds, and Synchronize reseeds the listener from live key
 * states.
 */
using System.Runtime.InteropServices;
using KeyBindTimer.Core;

namespace KeyBindTimer;

sealed class KeyboardInput : IDisposable
{
    bool listening;
    readonly ShortcutListener listener = new();

    /// <summary>
    /// A second call returns true without registering again; after a successful registration the
    /// listener is seeded with the keys currently held.
    /// </summary>
    internal bool Start(nint handle)
    {
        if (listening)
        {
            return true;
        }

        var devices = new[] { new Native.RawInputDevice { UsagePage = 1, Usage = 6, Flags = 0x100, Target = handle } };
        listening = Native.RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf<Native.RawInputDevice>());
        if (listening)
        {
            Synchronize();
        }

        return listening;
    }

    /// <summary>
    /// A negative GetAsyncKeyState result has the sign bit set, meaning the key is held right now.
    /// </summary>
    internal void Synchronize() => listener.Synchronize(key => Native.GetAsyncKeyState(key) < 0);

    internal int Read(nint input, Settings settings, bool paused)
    {
        if (!listening)
        {
            return 0;
        }

        var headerSize = (uint)Marshal.SizeOf<Native.RawInputHeader>();
        var size = 0u;
        // The first call passes no buffer and only learns the size; in a 64-bit process the header
        // is 24 bytes and the keyboard record 16, so sizes under 40 or above 1024 are dropped.
        if (Native.GetRawInputData(input, 0x10000003, 0, ref size, headerSize) != 0 ||
            size < headerSize + Marshal.SizeOf<Native.RawKeyboard>() ||
            size > 1024)
        {
            return 0;
        }

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            var read = Native.GetRawInputData(input, 0x10000003, buffer, ref size, headerSize);
            if (read == 0xFFFFFFFF || read < headerSize + Marshal.SizeOf<Native.RawKeyboard>())
            {
                return 0;
            }

            var header = Marshal.PtrToStructure<Native.RawInputHeader>(buffer);
            if (header.Type != 1)
            {
                return 0;
            }

            var keyboard = Marshal.PtrToStructure<Native.RawKeyboard>(buffer + (int)headerSize);
            // This make code reseeds key state from live values instead of reporting a key.
            if (keyboard.MakeCode == 0xFF)
            {
                Synchronize();
                return 0;
            }

            var key = ShortcutListener.NormalizeKey(keyboard.VKey, keyboard.MakeCode, keyboard.Flags);
            var released = (keyboard.Flags & 1) != 0;
            return listener.Observe(key, released, settings, paused);
        }
        finally
        {
            // Runs on every path, including the early returns, so the buffer never outlives the
            // call.
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void Dispose()
    {
        if (!listening)
        {
            return;
        }

        var devices = new[] { new Native.RawInputDevice { UsagePage = 1, Usage = 6, Flags = 1 } };
        Native.RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf<Native.RawInputDevice>());
        listening = false;
    }
}
