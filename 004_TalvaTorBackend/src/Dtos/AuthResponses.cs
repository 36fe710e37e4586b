/*
 * Response records for sign-in and workspace sessions: LoginResponse pairs a token and user with
 * several workspace summaries, while WorkspaceSessionResponse carries one workspace.
 */
using System.Collections.Generic;
namespace TalvaTor.Backend.Dtos
{
    public record AuthUserDto(string Email, string DisplayName);

    public record MeDto(
        string Email,
        string DisplayName,
        string WorkspaceId,
        string WorkspaceName,
        string Role,
        string? UsageWarning = null);

    public record WorkspaceSummaryDto(string Id, string Name, string Role);

    public record LoginResponse(
        string AccessToken,
        AuthUserDto User,
        List<WorkspaceSummaryDto> Workspaces);

    /// <summary>
    /// Both warnings default to null, so callers may leave them out.
    /// </summary>
    public record WorkspaceSessionResponse(
        string AccessToken,
        AuthUserDto User,
        WorkspaceSummaryDto Workspace,
        string? CollaboratorWarning = null,
        string? TrialWarning = null);
}
