using Cronos;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Triggers;

/// <summary>
/// Decides due-ness by asking Cronos for the first occurrence after an anchor and checking it is
/// not in the future.
/// </summary>
public static class CronScheduleHelper
{
    /// <summary>
    /// Returns true if the trigger's cron expression says it should have fired
    /// since its last execution (or since creation for one-shot triggers).
    /// </summary>
    public static bool IsDue(Trigger trigger, DateTime utcNow)
    {
        // Any parse, time zone or Cronos failure means "not due" rather than an exception to the
        // scheduler.
        if (string.IsNullOrWhiteSpace(trigger.CronExpression)) return false;
        try
        {
            // Six or more fields are read as having a leading seconds field, five as standard
            // cron.
            var format = trigger.CronExpression.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 6
                ? CronFormat.IncludeSeconds
                : CronFormat.Standard;

            var tz = ResolveTimeZone(trigger.CronTimeZone);
            var cron = CronExpression.Parse(trigger.CronExpression, format);

            // Without a last fire, a recurring trigger looks back 2 minutes so an occurrence just
            // passed still fires; a one-shot looks back from 1 minute before its creation.
            var anchor = trigger.LastFiredAt ?? (trigger.IsOneShot
                ? trigger.CreatedAt.AddMinutes(-1)      // fire-once: anchor just before creation
                : utcNow.AddMinutes(-2));               // initial: anchor 2 minutes ago (catch up)

            // Unspecified times are treated as already UTC, not converted.
            var anchorUtc = anchor.Kind switch
            {
                DateTimeKind.Utc => anchor,
                DateTimeKind.Local => anchor.ToUniversalTime(),
                _ => DateTime.SpecifyKind(anchor, DateTimeKind.Utc)
            };

            // Exclusive, so an occurrence exactly at LastFiredAt does not fire again.
            var next = cron.GetNextOccurrence(anchorUtc, tz, inclusive: false);
            return next is not null && next.Value <= utcNow;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blank or unknown ids fall back to UTC instead of failing.
    /// </summary>
    private static TimeZoneInfo ResolveTimeZone(string ianaId)
    {
        if (string.IsNullOrWhiteSpace(ianaId)) return TimeZoneInfo.Utc;
        try { return TimeZoneInfo.FindSystemTimeZoneById(ianaId); }
        catch { return TimeZoneInfo.Utc; }
    }
}
