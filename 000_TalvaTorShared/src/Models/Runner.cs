namespace TalvaTor.Shared.Models;

/// <summary>
/// A registered runner (one row of runners). Only the hash of its API key is kept
/// (see <c>RunnerApiKeyHelper.ComputeHash</c>).
/// </summary>
public class Runner
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string ApiKeyHash { get; set; } = "";
    /// <summary>Hostname and platform stay null until the runner's first ping.</summary>
    public string? Hostname { get; set; }
    public string? Platform { get; set; }
    public RunnerOsFamily OsFamily { get; set; } = RunnerOsFamily.Unknown;
    public DateTime? LastSeenAt { get; set; }
    public RunnerStatus Status { get; set; } = RunnerStatus.Offline;
    public int Port { get; set; } = 8766;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
