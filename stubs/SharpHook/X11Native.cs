// Stands in for the SharpHook package (not served here): the few libX11 calls the polling hook uses.
using System.Runtime.InteropServices;

namespace SharpHook;

internal static class X11Native
{
    private const string LibX11 = "libX11.so.6";

    [DllImport(LibX11)]
    public static extern IntPtr XOpenDisplay(string? displayName);

    [DllImport(LibX11)]
    public static extern int XCloseDisplay(IntPtr display);

    [DllImport(LibX11)]
    public static extern IntPtr XDefaultRootWindow(IntPtr display);

    /// <summary>Fills 32 bytes: one bit per X keycode, set while that key is down.</summary>
    [DllImport(LibX11)]
    public static extern int XQueryKeymap(IntPtr display, [Out] byte[] keysReturn);

    [DllImport(LibX11)]
    public static extern int XQueryPointer(IntPtr display, IntPtr window,
        out IntPtr rootReturn, out IntPtr childReturn,
        out int rootX, out int rootY, out int winX, out int winY, out uint maskReturn);

    [DllImport(LibX11)]
    public static extern ulong XkbKeycodeToKeysym(IntPtr display, byte keycode, int group, int level);
}
