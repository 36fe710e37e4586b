using System.IO;
using System.Text.RegularExpressions;

namespace TalvaTor.Studio.Core;

/// <summary>
/// Scans a .py bot file for import statements and maps them to curated packages.
/// Intentionally offline — no PyPI lookup, no network calls.
/// </summary>
public static class PythonDeps
{
    /// <summary>
    /// Curated import-name → pip-name mappings.
    /// </summary>
    public static readonly Dictionary<string, string> PipPackages = new()
    {
        ["playwright"] = "playwright",
        ["openpyxl"]   = "openpyxl",
        ["psycopg2"]   = "psycopg2-binary",
        ["pandas"]     = "pandas",
        ["pyautogui"]  = "pyautogui",
        ["pynput"]     = "pynput",
    };

    /// <summary>
    /// Standard Python stdlib modules we can safely ignore.
    /// </summary>
    public static readonly HashSet<string> StdlibModules = new(StringComparer.Ordinal)
    {
        "logging", "time", "csv", "sqlite3", "os", "sys", "json", "re",
        "math", "datetime", "pathlib", "typing", "collections", "itertools",
        "functools", "subprocess", "threading", "asyncio", "abc",
        "copy", "io", "struct", "base64",
    };

    /// <summary>
    /// Returns the pip package names that match imports in <paramref name="botFilePath"/>.
    /// Stdlib modules and unknown imports are silently excluded.
    /// </summary>
    public static List<string> GetRequiredPackages(string botFilePath)
    {
        // A missing file gives an empty list rather than an exception.
        if (!File.Exists(botFilePath))
            return [];

        var source = File.ReadAllText(botFilePath);
        var seen   = new List<string>();

        // Match: import foo  |  from foo import  |  from foo.bar import
        var regex = new Regex(@"\bimport\s+([\w.]+)|\bfrom\s+([\w.]+)\s+import");
        // The regex works on raw text, so imports inside comments or strings are matched as well.
        foreach (Match m in regex.Matches(source))
        {
            // For dotted imports (e.g. os.path) take only the top-level module.
            var raw = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                      .Split('.')[0];

            // Only the top-level name is checked. "os.path" becomes "os" and is skipped.
            if (StdlibModules.Contains(raw)) continue;

            // Unknown imports are dropped without notice. A package is added once, in the order it
            // is first seen. For example, "import pandas" and "from pandas.io import x" yield a
            // single "pandas".
            if (PipPackages.TryGetValue(raw, out var pip) && !seen.Contains(pip))
                seen.Add(pip);
        }

        return seen;
    }

    /// <summary>Formats a list of pip package names as a display string.</summary>
    public static string FormatBulletList(IEnumerable<string> packages)
        => string.Join("\n", packages.Select(p => "  • " + p));
}
