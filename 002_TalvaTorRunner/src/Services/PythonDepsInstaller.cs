using System.Diagnostics;
using TalvaTor.Runner.Remote;
using TalvaTor.Shared.Core;
using Microsoft.Extensions.Logging;

namespace TalvaTor.Runner.Services;

public class PythonDepsInstaller
{
    /// <summary>
    /// Static, so it is shared by every instance for the life of the process. Case-insensitive like
    /// the approval map. An import is added only after a pip run that exits with 0, so a failed
    /// install is tried again on the next check.
    /// </summary>
    private static readonly HashSet<string> _installed = new(StringComparer.OrdinalIgnoreCase);

    private readonly ILogger<PythonDepsInstaller> _logger;
    private readonly LibraryApprovalClient _approvalClient;

    public PythonDepsInstaller(
        ILogger<PythonDepsInstaller> logger,
        LibraryApprovalClient approvalClient)
    {
        _logger = logger;
        _approvalClient = approvalClient;
    }

    /// <summary>
    /// Scans <paramref name="botFilePath"/> for third-party imports and installs any that are:
    ///   a) Not yet installed by this process, AND
    ///   b) Present in the backend's approved library list (or the built-in fallback when the backend is unreachable).
    ///
    /// Returns a failed result if:
    ///   - An import is not in the approved list (blocked by admin policy), OR
    ///   - pip install itself fails.
    /// </summary>
    public async Task<LibraryCheckResult> EnsureInstalledAsync(
        string botFilePath, string pythonExe, CancellationToken ct)
    {
        // A missing file or an unparsable script passes the check, leaving any failure to the
        // Python runtime.
        if (!File.Exists(botFilePath))
            return new LibraryCheckResult(true, null);

        List<string> importNames;
        try { importNames = PythonDeps.GetNonStdlibImports(botFilePath); }
        catch { return new LibraryCheckResult(true, null); } // parse failure — let runtime decide

        if (importNames.Count == 0)
            return new LibraryCheckResult(true, null);

        _logger.LogInformation("Non-stdlib imports found: {Imports}", string.Join(", ", importNames));

        // ── Fetch the approved list ───────────────────────────────────────────
        var approved = await _approvalClient.GetApprovedAsync(ct);
        _logger.LogInformation(
            "Approved library list: {Count} entries (source: {Src})",
            approved?.Count ?? -1,
            approved != null ? "backend" : "fallback/null");

        Dictionary<string, string> allowedMap;      // importName → pipPackage+versionRange
        if (approved != null)
        {
            // Duplicate ImportName entries make ToDictionary throw. An entry with package
            // "requests" and range ">=2.31" becomes "requests>=2.31"; a blank range gives just
            // "requests".
            allowedMap = approved.ToDictionary(
                l => l.ImportName,
                l => string.IsNullOrWhiteSpace(l.VersionRange)
                    ? l.PipPackage
                    : l.PipPackage + l.VersionRange,
                StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // Backend unreachable — fall back to the curated built-in defaults.
            _logger.LogWarning("Approved library list unavailable; falling back to built-in defaults.");
            allowedMap = PythonDeps.PipPackages.ToDictionary(
                kv => kv.Key, kv => kv.Value,
                StringComparer.OrdinalIgnoreCase);
        }

        // ── Check every import against the approved list ──────────────────────
        var toInstall = new List<(string Import, string Pkg)>();
        foreach (var import in importNames)
        {
            // The first unapproved import fails the whole check, before anything is installed.
            if (!allowedMap.TryGetValue(import, out var pkg))
            {
                // Blocked — not approved for this workspace
                return new LibraryCheckResult(
                    false,
                    $"Library '{import}' is not in the approved list for this workspace. " +
                    $"A DEV user must add it in Settings → Libraries before this bot can run.");
            }

            // Imports this process already installed are skipped, so nothing reaches pip when all
            // are cached.
            if (!_installed.Contains(import))
                toInstall.Add((import, pkg));
        }

        if (toInstall.Count == 0)
            return new LibraryCheckResult(true, null);

        var pipArgs = toInstall.Select(t => t.Pkg).ToList();
        _logger.LogInformation("Installing missing Python packages: {Pkgs}", string.Join(", ", pipArgs));

        // Resolve pip alongside the chosen python
        var pip = pythonExe == "python3"
            ? "pip3"
            : Path.Combine(Path.GetDirectoryName(pythonExe)!, "pip3");
        // If pip3 is not found next to the interpreter, this falls back to resolving "pip3" from
        // PATH.
        if (!File.Exists(pip)) pip = "pip3";

        var psi = new ProcessStartInfo
        {
            FileName = pip,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each spec as its own argument, so characters like ">=" reach pip
        // unchanged, with no shell in between.
        psi.ArgumentList.Add("install");
        foreach (var p in pipArgs) psi.ArgumentList.Add(p);

        try
        {
            // Approved packages in one batch share a single pip run and succeed or fail together.
            using var proc = Process.Start(psi)!;
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            await proc.WaitForExitAsync(ct);

            if (proc.ExitCode == 0)
            {
                foreach (var (imp, _) in toInstall) _installed.Add(imp);
                _logger.LogInformation("pip install succeeded.");
                return new LibraryCheckResult(true, null);
            }

            var reason = $"pip install failed (exit {proc.ExitCode}):\n{stderr}";
            _logger.LogWarning("{Reason}", reason);
            return new LibraryCheckResult(false, reason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "pip install could not run");
            return new LibraryCheckResult(false, "pip install could not run: " + ex.Message);
        }
    }
}
