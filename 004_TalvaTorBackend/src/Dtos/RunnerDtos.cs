/*
 * Immutable record types that carry runner create, update, key-regeneration and listing payloads,
 * plus generic success and error replies.
 */
namespace TalvaTor.Backend.Dtos;

public record OkResponse(bool Ok = true);

public record ErrorResponse(string Error);

/// <summary>
/// WorkspaceId may be omitted and then stays null, while CreateRunnerResponse always carries a
/// WorkspaceId string.
/// </summary>
public record CreateRunnerRequest(string Name, string Description, string? WorkspaceId = null);

public record UpdateRunnerRequest(string Name, string Description);

public record CreateRunnerResponse(string Id, string Name, string ApiKey, string WorkspaceId);

public record RegenerateKeyResponse(string ApiKey);

/// <summary>
/// LastSeenAt may be null, and OsFamily falls back to "Unknown" when not supplied.
/// </summary>
public record RunnerListItem(
    string Id,
    string Name,
    string Description,
    string WorkspaceId,
    string Status,
    string Hostname,
    string Platform,
    DateTime? LastSeenAt,
    int Port,
    string OsFamily = "Unknown");
