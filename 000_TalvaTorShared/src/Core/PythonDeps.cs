using System.IO;
using System.Text.RegularExpressions;

namespace TalvaTor.Shared.Core;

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
    /// Standard Python stdlib modules we can safely ignore: the public top-level names of Python 3's
    /// sys.stdlib_module_names (3.11, which still lists the modules later versions removed).
    /// </summary>
    public static readonly HashSet<string> StdlibModules = new(StringComparer.Ordinal)
    {
        "__future__", "abc", "aifc", "antigravity", "argparse", "array", "ast", "asynchat", "asyncio",
        "asyncore", "atexit", "audioop", "base64", "bdb", "binascii", "bisect", "builtins", "bz2", "calendar",
        "cgi", "cgitb", "chunk", "cmath", "cmd", "code", "codecs", "codeop", "collections", "colorsys",
        "compileall", "concurrent", "configparser", "contextlib", "contextvars", "copy", "copyreg", "cProfile",
        "crypt", "csv", "ctypes", "curses", "dataclasses", "datetime", "dbm", "decimal", "difflib", "dis",
        "distutils", "doctest", "email", "encodings", "ensurepip", "enum", "errno", "faulthandler", "fcntl",
        "filecmp", "fileinput", "fnmatch", "fractions", "ftplib", "functools", "gc", "genericpath", "getopt",
        "getpass", "gettext", "glob", "graphlib", "grp", "gzip", "hashlib", "heapq", "hmac", "html", "http",
        "idlelib", "imaplib", "imghdr", "imp", "importlib", "inspect", "io", "ipaddress", "itertools", "json",
        "keyword", "lib2to3", "linecache", "locale", "logging", "lzma", "mailbox", "mailcap", "marshal", "math",
        "mimetypes", "mmap", "modulefinder", "msilib", "msvcrt", "multiprocessing", "netrc", "nis", "nntplib",
        "nt", "ntpath", "nturl2path", "numbers", "opcode", "operator", "optparse", "os", "ossaudiodev",
        "pathlib", "pdb", "pickle", "pickletools", "pipes", "pkgutil", "platform", "plistlib", "poplib",
        "posix", "posixpath", "pprint", "profile", "pstats", "pty", "pwd", "py_compile", "pyclbr", "pydoc",
        "pydoc_data", "pyexpat", "queue", "quopri", "random", "re", "readline", "reprlib", "resource",
        "rlcompleter", "runpy", "sched", "secrets", "select", "selectors", "shelve", "shlex", "shutil",
        "signal", "site", "smtpd", "smtplib", "sndhdr", "socket", "socketserver", "spwd", "sqlite3",
        "sre_compile", "sre_constants", "sre_parse", "ssl", "stat", "statistics", "string", "stringprep",
        "struct", "subprocess", "sunau", "symtable", "sys", "sysconfig", "syslog", "tabnanny", "tarfile",
        "telnetlib", "tempfile", "termios", "textwrap", "this", "threading", "time", "timeit", "tkinter",
        "token", "tokenize", "tomllib", "trace", "traceback", "tracemalloc", "tty", "turtle", "turtledemo",
        "types", "typing", "unicodedata", "unittest", "urllib", "uu", "uuid", "venv", "warnings", "wave",
        "weakref", "webbrowser", "winreg", "winsound", "wsgiref", "xdrlib", "xml", "xmlrpc", "zipapp",
        "zipfile", "zipimport", "zlib", "zoneinfo",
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

        return GetRequiredPackagesFromContent(File.ReadAllText(botFilePath));
    }

    /// <summary>
    /// Returns the pip package names that match imports in the script text <paramref name="content"/>.
    /// Stdlib modules and unknown imports are silently excluded.
    /// </summary>
    public static List<string> GetRequiredPackagesFromContent(string content)
    {
        var seen = new List<string>();

        foreach (var raw in TopLevelImports(content))
        {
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

    /// <summary>
    /// Returns the top-level import names in <paramref name="botFilePath"/> that are not in the
    /// standard library, each once, in the order first seen (e.g. "requests", "yaml"). Relative
    /// imports ("from . import x") name the bot's own modules and are left out. A missing file gives
    /// an empty list.
    /// </summary>
    public static List<string> GetNonStdlibImports(string botFilePath)
    {
        if (!File.Exists(botFilePath))
            return [];

        return TopLevelImports(File.ReadAllText(botFilePath))
            .Where(name => name.Length > 0 && !StdlibModules.Contains(name))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    // Match: import foo  |  from foo import  |  from foo.bar import
    private static readonly Regex ImportRegex = new(@"\bimport\s+([\w.]+)|\bfrom\s+([\w.]+)\s+import");

    /// <summary>
    /// The top-level module name of every import statement in <paramref name="source"/>, in order,
    /// repeats included. A relative import gives "".
    /// </summary>
    private static IEnumerable<string> TopLevelImports(string source)
    {
        // The regex works on raw text, so imports inside comments or strings are matched as well.
        foreach (Match m in ImportRegex.Matches(source))
        {
            // For dotted imports (e.g. os.path) take only the top-level module.
            yield return (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                         .Split('.')[0];
        }
    }

    /// <summary>Formats a list of pip package names as a display string.</summary>
    public static string FormatBulletList(IEnumerable<string> packages)
        => string.Join("\n", packages.Select(p => "  • " + p));
}
