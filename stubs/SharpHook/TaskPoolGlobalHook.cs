// Stands in for the SharpHook package's TaskPoolGlobalHook (libuiohook global input hook), which is
// not served here. Only what the runner calls: RunAsync / Dispose and the KeyPressed, KeyReleased,
// MouseMoved and MouseClicked events. On Linux/X11 a dedicated thread polls the keyboard
// (XQueryKeymap) and pointer (XQueryPointer) state through libX11 every 50 ms and raises the events
// on changes, so a key must be held for about one poll to be seen. Without an X display it writes
// one line to stderr and RunAsync completes without raising anything.
using SharpHook.Native;

namespace SharpHook;

public sealed class TaskPoolGlobalHook : IDisposable
{
    private const int PollMilliseconds = 50;
    private const uint ButtonMaskAll   = 0x1F00; // Button1Mask..Button5Mask

    private volatile bool _disposed;

    public event EventHandler<KeyboardHookEventArgs>? KeyPressed;
    public event EventHandler<KeyboardHookEventArgs>? KeyReleased;
    public event EventHandler<MouseHookEventArgs>?    MouseMoved;
    public event EventHandler<MouseHookEventArgs>?    MouseClicked;

    /// <summary>Runs the hook until Dispose; the returned task ends when the hook stops.</summary>
    public Task RunAsync()
    {
        var done   = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { Poll(); }
            catch (Exception ex) { Console.Error.WriteLine($"SharpHook stand-in: input hook stopped ({ex.Message})."); }
            finally { done.TrySetResult(); }
        })
        { IsBackground = true, Name = "SharpHook stand-in X11 poll" };
        thread.Start();
        return done.Task;
    }

    public void Dispose() => _disposed = true;

    private void Poll()
    {
        if (!OperatingSystem.IsLinux() || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            Console.Error.WriteLine("SharpHook stand-in: no X display (DISPLAY unset); global input hook inactive.");
            return;
        }

        IntPtr display;
        try { display = X11Native.XOpenDisplay(Environment.GetEnvironmentVariable("DISPLAY")); }
        catch (DllNotFoundException)
        {
            Console.Error.WriteLine("SharpHook stand-in: libX11.so.6 not found; global input hook inactive.");
            return;
        }
        if (display == IntPtr.Zero)
        {
            Console.Error.WriteLine("SharpHook stand-in: cannot open X display; global input hook inactive.");
            return;
        }

        try
        {
            var root     = X11Native.XDefaultRootWindow(display);
            var previous = new byte[32];
            var current  = new byte[32];
            X11Native.XQueryKeymap(display, previous);
            X11Native.XQueryPointer(display, root, out _, out _, out var lastX, out var lastY, out _, out _, out var lastMask);

            while (!_disposed)
            {
                Thread.Sleep(PollMilliseconds);

                X11Native.XQueryKeymap(display, current);
                for (int i = 0; i < 32; i++)
                {
                    var changed = (byte)(current[i] ^ previous[i]);
                    if (changed == 0) continue;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        if ((changed & (1 << bit)) == 0) continue;
                        var keycode = (byte)(i * 8 + bit);
                        var data    = new KeyboardEventData { KeyCode = X11KeysymMap.ToKeyCode(X11Native.XkbKeycodeToKeysym(display, keycode, 0, 0)) };
                        var args    = new KeyboardHookEventArgs(data);
                        if ((current[i] & (1 << bit)) != 0) KeyPressed?.Invoke(this, args);
                        else                                KeyReleased?.Invoke(this, args);
                    }
                }
                (previous, current) = (current, previous);

                X11Native.XQueryPointer(display, root, out _, out _, out var x, out var y, out _, out _, out var mask);
                if (x != lastX || y != lastY)
                    MouseMoved?.Invoke(this, new MouseHookEventArgs());
                // A click is reported when a button goes up.
                var released = lastMask & ~mask & ButtonMaskAll;
                for (ushort button = 1; button <= 5; button++)
                    if ((released & (1u << (button + 7))) != 0)
                        MouseClicked?.Invoke(this, new MouseHookEventArgs());
                (lastX, lastY, lastMask) = (x, y, mask);
            }
        }
        finally
        {
            X11Native.XCloseDisplay(display);
        }
    }
}
