/*
 * Response record pairing two non-nullable strings, RunnerId and Name.
 */
namespace TalvaTor.Backend.Dtos;
public record PingResponse(string RunnerId, string Name);
