/*
 * Counts open windows that match a title, a class, or both. On Windows, a generated pywinauto
 * script is written to a temp file and run; on Linux, xdotool is called directly. In both cases
 * the output lines are turned into a number. The result is 0 when neither title nor class is given
 * and -1 when the probe itself fails, so 'no match' can be told apart from 'could not check'.
 */
using TalvaTor.Studio.Core;
using TalvaTor.Studio.Modules.DesktopRecorder.Models;

namespace TalvaTor.Studio.Modules.DesktopRecorder.Services;

/// <summary>
/// Counts how many open OS windows match a given search pattern, using the
/// platform's own search semantics: pywinauto on Windows, xdotool on Linux.
/// </summary>
public static class WindowMatchProbe
{
    public static async Task<int> CountMatchesAsync(
        DesktopPlatform platform,
        string? title,
        bool exact,
        string? windowClass)
    {
        if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(windowClass))
            return 0;

        if (platform == DesktopPlatform.Windows)
            return await CountWindowsAsync(title, exact, windowClass);
        return await CountLinuxAsync(title, exact, windowClass);
    }

    // -------------------------------------------------------------------------

    private static async Task<int> CountWindowsAsync(string? title, bool exact, string? windowClass)
    {
        // Placeholders are replaced with Python literals. When matching is not exact, the escaped
        // title is wrapped in .* so it matches anywhere in a window title, and a lookup exception
        // prints 0.
        string script = """
            import sys
            from pywinauto import Desktop
            d = Desktop(backend="uia")
            kwargs = {}
            title = __TITLE__
            if title:
                if __EXACT__:
                    kwargs["title"] = title
                else:
                    import re
                    kwargs["title_re"] = ".*" + re.escape(title) + ".*"
            win_class = __WIN_CLASS__
            if win_class:
                kwargs["class_name"] = win_class
            try:
                matches = d.windows(**kwargs)
                print(len(matches))
            except Exception:
                print(0)
            """
            .Replace("__TITLE__", PyStrOrNone(title))
            .Replace("__EXACT__", exact ? "True" : "False")
            .Replace("__WIN_CLASS__", PyStrOrNone(windowClass));

        return await RunCountScriptAsync(script);
    }

    /// <summary>
    /// When a class is given, the search uses only --class and the title is not used; otherwise it
    /// uses --name, with the title wrapped in ^ and $ in exact mode.
    /// </summary>
    private static async Task<int> CountLinuxAsync(string? title, bool exact, string? windowClass)
    {
        // xdotool searches by name regex or by class; exact mode anchors the title.
        var args = string.IsNullOrEmpty(windowClass)
            ? new[] { "search", "--name", exact ? "^" + title + "$" : title ?? "" }
            : (string[])["search", "--class", windowClass];

        try
        {
            var lines = new List<string>();
            await PythonEnv.RunCapturedAsync("xdotool", args, line => lines.Add(line));
            // xdotool prints one window id per line, so the count is the number of non-blank
            // lines.
            return lines.Count(l => !string.IsNullOrWhiteSpace(l));
        }
        catch
        {
            return -1;
        }
    }

    private static async Task<int> RunCountScriptAsync(string pythonCode)
    {
        try
        {
            var scriptPath = Path.Combine(
                Path.GetTempPath(),
                $"norderen_match_probe_{Guid.NewGuid():N}.py");
            await File.WriteAllTextAsync(scriptPath, pythonCode);
            try
            {
                var output = new List<string>();
                await PythonEnv.RunCapturedAsync(PythonEnv.Python, [scriptPath], line => output.Add(line));
                // Only the last line that parses as an integer counts, so other output such as
                // warnings is skipped; with no such line the result is -1.
                var last = output.LastOrDefault(l => int.TryParse(l.Trim(), out _));
                return last != null && int.TryParse(last.Trim(), out var n) ? n : -1;
            }
            finally
            {
                try { File.Delete(scriptPath); } catch { }
            }
        }
        catch
        {
            return -1;
        }
    }

    private static string PyStrOrNone(string? value)
    {
        if (value == null) return "None";
        // Builds a double-quoted Python literal, so a"b becomes "a\"b". Underscores become \x5f,
        // which Python reads back as _, so a value containing __EXACT__ or __WIN_CLASS__ is not
        // altered by the later Replace calls.
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"")
            .Replace("\r", "\\r").Replace("\n", "\\n").Replace("_", "\\x5f") + "\"";
    }
}
