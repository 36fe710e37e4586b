/*
 * Records for runner groups: a group view with its member list, plus create, update and add-member
 * requests.
 */
namespace TalvaTor.Backend.Dtos;

public record RunnerGroupDto(
    string Id,
    string WorkspaceId,
    string Name,
    string Description,
    DateTime CreatedAt,
    List<RunnerListItem> Members
);

/// <summary>
/// Description may be omitted; it defaults to an empty string.
/// </summary>
public record CreateRunnerGroupRequest(
    string Name,
    string Description = ""
);

public record UpdateRunnerGroupRequest(
    string Name,
    string Description
);

public record AddGroupMemberRequest(
    string RunnerId
);
