/*
 * Estimates how many seconds an automated run saves by weighting per-action counts with a fixed
 * table of seconds for each action kind.
 */
namespace TalvaTor.Backend.Services.Roi;

public static class ActionWeightTable
{
    public static readonly IReadOnlyDictionary<string, double> SecondsPerAction = new Dictionary<string, double>
    {
        ["click"]         = 2.0,
        ["hover"]         = 1.0,
        ["right_click"]   = 2.0,
        ["double_click"]  = 2.0,
        ["extract"]       = 3.0,
        ["extract_table"] = 8.0,
        ["alt_click"]     = 2.0,
        ["key"]           = 1.5,
        ["file_upload"]   = 5.0,
        ["type"]          = 4.0,
        ["select"]        = 2.5,
        ["checkbox"]      = 1.5,
        ["navigate"]      = 3.0,
        ["scroll"]        = 1.0,
        ["wait_for"]      = 0.0,
    };

    /// <summary>
    /// This key has no entry in SecondsPerAction, so EstimateSecondsSaved ignores any count stored
    /// under it.
    /// </summary>
    public const string IterationCountKey = "__iterations__";

    public static double EstimateSecondsSaved(IReadOnlyDictionary<string, int> actionCounts)
    {
        double total = 0;
        foreach (var (action, count) in actionCounts)
        {
            // Example: {"click": 3, "type": 2} gives 2.0*3 + 4.0*2 = 14 seconds, while unknown
            // actions and "wait_for" add nothing.
            if (SecondsPerAction.TryGetValue(action, out var s))
                total += s * count;
        }
        return total;
    }
}
