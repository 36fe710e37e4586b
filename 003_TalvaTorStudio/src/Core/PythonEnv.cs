using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace TalvaTor.Studio.Core;

/// <summary>
/// Manages the application's private Python virtual environment.
/// All paths are OS-aware: Windows uses <c>Scripts/python.exe</c>, Linux/macOS use
/// <c>bin/python3</c>.
/// </summary>
public static class PythonEnv
{
    /// <summary>
    /// The venv lives in a fixed folder under the user's application-data directory, shared by all
    /// bots.
    /// </summary>
    private static readonly string VenvDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TalvaTor", "venv");

    /// <summary>Platform-specific sub-directory inside the venv (<c>Scripts</c> or <c>bin</c>).</summary>
    private static readonly string BinDir =
        OperatingSystem.IsWindows() ? "Scripts" : "bin";

    /// <summary>
    /// Exists relies only on the interpreter file being present; an incomplete venv that has this
    /// file still counts as existing.
    /// </summary>
    public static string Python     => Path.Combine(VenvDir, BinDir, OperatingSystem.IsWindows() ? "python.exe"      : "python3");
    public static string Pip        => Path.Combine(VenvDir, BinDir, OperatingSystem.IsWindows() ? "pip.exe"         : "pip");
    public static string Playwright => Path.Combine(VenvDir, BinDir, OperatingSystem.IsWindows() ? "playwright.exe"  : "playwright");
    public static bool   Exists     => File.Exists(Python);

    /// <summary>
    /// Creates the venv if it does not already exist.
    /// Returns true on success, false if Python was not found.
    /// </summary>
    public static async Task<bool> EnsureAsync(Action<string> onLine)
    {
        // An existing venv is reused without any check of its packages or Python version.
        if (Exists) return true;

        onLine("Creating Python virtual environment at ~/.config/TalvaTor/venv ...");
        // Only the parent folder is created here; the venv command itself creates the venv folder.
        Directory.CreateDirectory(Path.GetDirectoryName(VenvDir)!);
        // Uses "python" on Windows; on Linux the system's /usr/bin/python3 when present (else the first
        // "python3" on PATH), with its site packages, so distribution packages such as Debian's
        // python3-pynput and python3-xlib are importable in the venv when pip cannot reach an index.
        var exit = await RunCapturedAsync(
            OperatingSystem.IsWindows() ? "python" : File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3",
            ["-m", "venv", "--system-site-packages", VenvDir], onLine);

        if (exit != 0)
        {
            onLine("Failed to create venv.");
            onLine(OperatingSystem.IsWindows()
                ? "  Check that Python 3 is installed and on PATH (https://python.org/downloads)."
                : "  Check that python3-venv is installed: sudo apt install python3-venv");
        }

        return exit == 0;
    }

    /// <summary>Returns true if <paramref name="module"/> is importable inside the venv.</summary>
    public static async Task<bool> IsInstalledAsync(string module)
    {
        if (!Exists) return false;
        // The module name is interpolated into Python code, so only dotted identifiers are
        // allowed. Anything else counts as not installed, and no process is started.
        if (string.IsNullOrEmpty(module) || !Regex.IsMatch(module, @"^[A-Za-z_][\w.]*$")) return false;
        var exit = await RunSilentAsync(Python, ["-c", $"import {module}"]);
        return exit == 0;
    }

    /// <summary>pip install — streams output lines to <paramref name="onLine"/>.</summary>
    public static async Task<int> InstallAsync(string packages, Action<string> onLine)
    {
        var args = new List<string> { "install" };
        // Packages are separated by spaces. Each one becomes its own argument, so a name cannot
        // contain a space.
        args.AddRange(packages.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return await RunCapturedAsync(Pip, args, onLine);
    }

    /// <summary>Runs <c>playwright install chromium</c> — streams output to <paramref name="onLine"/>.</summary>
    public static async Task<int> InstallBrowsersAsync(Action<string> onLine)
        => await RunCapturedAsync(Playwright, "install chromium", onLine);

    // ── helpers ──────────────────────────────────────────────────────────────

    /// <summary>Run a process silently; returns exit code.</summary>
    public static async Task<int> RunSilentAsync(string cmd, string args)
        => await RunSilentAsync(cmd, args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Run a process silently; returns exit code.</summary>
    public static async Task<int> RunSilentAsync(string cmd, IEnumerable<string> args)
    {
        // Any failure to start, including a missing executable, returns -1 instead of throwing.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName               = cmd,
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true,
            };
            // ArgumentList passes each argument as is, without shell parsing or quoting.
            foreach (var a in args) psi.ArgumentList.Add(a);
            var p = Process.Start(psi);
            if (p == null) return -1;
            // Output is redirected but never read. A process that writes enough to fill the pipe
            // buffer may block here.
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
        catch { return -1; }
    }

    /// <summary>Run a process and stream stdout+stderr to <paramref name="onLine"/>; returns exit code.</summary>
    public static async Task<int> RunCapturedAsync(string cmd, string args, Action<string> onLine)
        => await RunCapturedAsync(cmd, args.Split(' ', StringSplitOptions.RemoveEmptyEntries), onLine);

    /// <summary>Run a process and stream stdout+stderr to <paramref name="onLine"/>; returns exit code.</summary>
    public static async Task<int> RunCapturedAsync(string cmd, IEnumerable<string> args, Action<string> onLine)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName               = cmd,
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);

            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Null Data marks the end of a stream and is not forwarded.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
            p.ErrorDataReceived  += (_, e) => { if (e.Data != null) onLine(e.Data); };

            // Handlers must be attached before Start, and the reads begun after it, or early lines
            // are lost. Lines arrive on pool threads, so onLine must tolerate calls from other
            // threads and interleaved stdout and stderr.
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
        catch (Exception ex)
        {
            // A start failure is reported through onLine and returns -1, the same code
            // RunSilentAsync uses.
            onLine($"Error: {ex.Message}");
            return -1;
        }
    }
}
