/*
 * Response record carrying a single double value, SecondsSaved, back to the caller.
 */
namespace TalvaTor.Backend.Dtos;
public record EstimateRoiResponse(double SecondsSaved);
