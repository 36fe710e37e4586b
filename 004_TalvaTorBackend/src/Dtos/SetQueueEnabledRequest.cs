/*
 * Request record with a single boolean Enabled flag.
 */
namespace TalvaTor.Backend.Dtos;
public record SetQueueEnabledRequest(bool Enabled);
