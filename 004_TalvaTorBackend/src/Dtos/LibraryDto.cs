/*
 * Immutable records for workspace pip libraries: the full stored entry with status and approval,
 * an add request whose version range defaults to empty, and an approved triple.
 */
namespace TalvaTor.Backend.Dtos;

public record LibraryDto(
    string Id, string WorkspaceId,
    string ImportName, string PipPackage, string VersionRange,
    string Status, bool IsSystem, string AddedBy, string? ApprovedBy,
    DateTime CreatedAt
);

public record AddLibraryRequest(
    string ImportName, string PipPackage, string VersionRange = ""
);

public record ApprovedLibraryDto(
    string ImportName, string PipPackage, string VersionRange
);
