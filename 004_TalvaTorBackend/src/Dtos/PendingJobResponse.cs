/*
 * Response record of five nullable strings, so any field, Id included, may be absent.
 */
namespace TalvaTor.Backend.Dtos;
public record PendingJobResponse(string? Id, string? TargetType, string? TargetId, string? TargetName, string? Payload);
