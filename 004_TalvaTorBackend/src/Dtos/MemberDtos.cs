/*
 * Immutable request and response records for workspace membership: inviting members, changing
 * roles, listing members, previewing an invite and registering with an invite token.
 */
namespace TalvaTor.Backend.Dtos;

public record InviteMemberRequest(string Email, string Role);

public record UpdateMemberRoleRequest(string Role);

public record MemberDto(string Email, string DisplayName, string Role, DateTime InvitedAt, DateTime? AcceptedAt);

public record InvitePreviewDto(string WorkspaceId, string WorkspaceName, string InviteeEmail, string Role, string InvitedBy);

public record RegisterWithInviteRequest(string InviteToken, string Name, string Password);
