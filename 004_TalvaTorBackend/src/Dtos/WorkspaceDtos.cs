/*
 * Request records that name a workspace by Id or by name.
 */
namespace TalvaTor.Backend.Dtos;

public record SelectWorkspaceRequest(string WorkspaceId);
public record CreateWorkspaceRequest(string Name);
