/*
 * Request record holding an optional, possibly null, map of string keys to integer counts.
 */
namespace TalvaTor.Backend.Dtos;
public record EstimateRoiRequest(Dictionary<string, int>? ActionCounts);
