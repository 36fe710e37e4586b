using System.Diagnostics;

namespace TalvaTor.Studio.Tests;

/// <summary>
/// A private X display for desktop-recorder tests: Xvfb on a display number it picks itself, with dwm as window
/// manager (it sets WM_STATE on the client windows, which xdotool needs to name the window under the pointer).
/// DISPLAY is pointed at it, so the recorder script and xdotool started by the Studio use it.
/// </summary>
public sealed class XDisplay : IDisposable
{
    private readonly List<Process> _processes = new();

    public XDisplay()
    {
        var xvfb = Start("Xvfb", "-displayfd", "1", "-screen", "0", "1280x800x24");
        Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
        Start("dwm");
    }

    /// <summary>Starts a program on the display; it is ended with the display.</summary>
    public Process Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        _processes.Add(p);
        return p;
    }

    /// <summary>Runs xdotool and returns its output.</summary>
    public static string XDoTool(params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        foreach (var p in Enumerable.Reverse(_processes))
        {
            try { p.Kill(); } catch (InvalidOperationException) { }
            p.Dispose();
        }
    }
}
