using TalvaTor.Backend.Services.Triggers;
using TalvaTor.Shared.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace TalvaTor.Backend.Workers;

/// <summary>
/// Polls email mailboxes via IMAP for all enabled email triggers and fires
/// each trigger whose filter matches an unseen message. Checks once per minute.
/// </summary>
public class EmailTriggerWorker : BackgroundService
{
    /// <summary>
    /// One tick is every enabled email trigger checked in sequence, so a slow mailbox pushes back
    /// the rest; the delay starts only after the whole pass ends.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);
    private readonly IServiceProvider _services;
    private readonly ILogger<EmailTriggerWorker> _logger;

    public EmailTriggerWorker(IServiceProvider services, ILogger<EmailTriggerWorker> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("EmailTriggerWorker started.");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _services.CreateScope();
                var triggers = scope.ServiceProvider.GetRequiredService<ITriggerRepository>();
                var dispatch = scope.ServiceProvider.GetRequiredService<ITriggerDispatchService>();

                var emailTriggers = await triggers.GetEnabledByTypeAsync(TriggerType.Email);
                foreach (var trigger in emailTriggers)
                {
                    // Stops between triggers on shutdown; a mailbox already being checked finishes
                    // under its own token.
                    if (stoppingToken.IsCancellationRequested) break;
                    // A per-trigger catch keeps one bad mailbox (wrong host, rejected login) from
                    // skipping the triggers after it in this tick.
                    try
                    {
                        var fired = await CheckMailboxAsync(trigger, dispatch, stoppingToken);
                        if (fired)
                            await triggers.UpdateLastFiredAsync(trigger.Id, DateTime.UtcNow);
                    }
                    catch (Exception ex)
                    {
                        // The range requires an Id of at least eight characters, or the log call
                        // itself throws and the outer catch ends the pass.
                        _logger.LogWarning(ex, "Email trigger {Id} ({User})", trigger.Id[..8], trigger.EmailUser);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "EmailTriggerWorker error.");
            }
            // Cancellation throws out of the delay and ends the loop; that exception is not caught
            // here.
            await Task.Delay(TickInterval, stoppingToken);
        }
    }

    /// <summary>
    /// Connects via IMAP, searches for unseen messages matching the filter,
    /// fires the trigger for each match, and optionally marks as read / moves folder.
    /// </summary>
    private static async Task<bool> CheckMailboxAsync(
        Trigger trigger,
        ITriggerDispatchService dispatch,
        CancellationToken ct)
    {
        // Without a host and user there is nothing to connect to, so the trigger is quietly
        // skipped.
        if (string.IsNullOrEmpty(trigger.EmailHost) || string.IsNullOrEmpty(trigger.EmailUser))
            return false;

        // A missing password is sent as empty, letting the server reject it rather than failing
        // here.
        var password = trigger.EmailPassword ?? "";

        using var client = new ImapClient();
        await client.ConnectAsync(trigger.EmailHost!, trigger.EmailPort, trigger.EmailUseSsl, ct);
        await client.AuthenticateAsync(trigger.EmailUser!, password, ct);

        var inbox = client.Inbox;
        // Read-write is needed because matches may be flagged as seen or moved out.
        await inbox.OpenAsync(MailKit.FolderAccess.ReadWrite, ct);

        // Search query: UNSEEN + optional FROM + optional SUBJECT + optional BODY
        var query = SearchQuery.NotSeen;
        if (!string.IsNullOrWhiteSpace(trigger.EmailFilterFrom))
            query = query.And(SearchQuery.FromContains(StripWildcards(trigger.EmailFilterFrom)));
        if (!string.IsNullOrWhiteSpace(trigger.EmailFilterSubject))
            query = query.And(SearchQuery.SubjectContains(StripWildcards(trigger.EmailFilterSubject)));
        if (!string.IsNullOrWhiteSpace(trigger.EmailFilterBody))
            query = query.And(SearchQuery.BodyContains(StripWildcards(trigger.EmailFilterBody)));

        // The server search is only a coarse prefilter on the pattern's first part between '*'s;
        // MatchesFilter below decides the match.
        var uids = await inbox.SearchAsync(query, ct);
        var fired = false;

        foreach (var uid in uids)
        {
            // Downloads the full message body, so every unseen match costs a fetch on each tick.
            var msg = await inbox.GetMessageAsync(uid, ct);

            // Post-filter: wildcard ends ('*') need case-insensitive
            // substring check after the IMAP server's built-in matching.
            if (MatchesFilter(msg.From.ToString(), trigger.EmailFilterFrom) &&
                MatchesFilter(msg.Subject ?? "", trigger.EmailFilterSubject) &&
                MatchesFilter(msg.TextBody ?? msg.HtmlBody ?? "", trigger.EmailFilterBody) &&
                MatchesAttachmentFilter(msg, trigger))
            {
                // Fires once per matching message, so three matching mails mean three runs.
                await dispatch.FireAsync(trigger, nameof(TriggerType.Email));
                fired = true;

                // If neither marking nor moving is set, the message stays unseen and matches again
                // on every tick.
                if (trigger.EmailMarkAsRead)
                    await inbox.AddFlagsAsync(uid, MailKit.MessageFlags.Seen, true, ct);

                if (!string.IsNullOrWhiteSpace(trigger.EmailMoveToFolder))
                {
                    var folder = client.GetFolder(trigger.EmailMoveToFolder);
                    await inbox.MoveToAsync(uid, folder, ct);
                }
            }
        }

        // Skipped on any exception; the using block then disposes the client without a clean
        // logout.
        await client.DisconnectAsync(true, ct);
        return fired;
    }

    /// <summary>Strip wildcard chars for IMAP SEARCH (IMAP doesn't support *).</summary>
    private static string StripWildcards(string pattern)
    {
        // "*invoice*" and "invoice*2026" become "invoice"; a pattern of only '*' becomes empty,
        // which the server is still asked to search for.
        return pattern.Split('*', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
    }

    /// <summary>
    /// Returns true if the message passes the attachment filter.
    /// When HasAttachment is false, always passes. When true, the message
    /// must have ≥1 attachment, optionally constrained to ext list.
    /// </summary>
    private static bool MatchesAttachmentFilter(MimeKit.MimeMessage msg, Trigger trigger)
    {
        // Without the attachment flag, the extension list is ignored entirely.
        if (!trigger.EmailFilterHasAttachment)
            return true;

        // Attachments without a file name in either header are not counted.
        var attachmentNames = msg.Attachments
            .Select(a => a.ContentDisposition?.FileName ?? a.ContentType?.Name ?? "")
            .Where(n => n.Length > 0)
            .ToList();

        if (attachmentNames.Count == 0)
            return false;

        if (string.IsNullOrWhiteSpace(trigger.EmailFilterAttachmentExt))
            return true;

        // ".PDF, *.zip" yields {".pdf", ".zip"}. An entry written without a dot, such as "pdf",
        // never equals an extension from Path.GetExtension.
        var exts = trigger.EmailFilterAttachmentExt!
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e => e.ToLowerInvariant().TrimStart('*'))
            .ToHashSet();

        return attachmentNames.Any(n => exts.Contains(Path.GetExtension(n).ToLowerInvariant()));
    }

    /// <summary>
    /// Wildcard match: split pattern by '*' and verify each segment appears
    /// in order (case-insensitive).
    /// </summary>
    private static bool MatchesFilter(string text, string? pattern)
    {
        // Matching is ordered substrings, not anchored: "inv*2024" matches "Re: invoice for 2024
        // Q1", since "inv" is found, then "2024" after it.
        if (string.IsNullOrEmpty(pattern)) return true;
        var parts = pattern.Split('*', StringSplitOptions.RemoveEmptyEntries);
        // A pattern made only of '*' matches everything.
        if (parts.Length == 0) return true;
        var start = 0;
        foreach (var part in parts)
        {
            var idx = text.IndexOf(part, start, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            // Searching resumes after the previous segment, so segments may not overlap and must
            // appear in pattern order.
            start = idx + part.Length;
        }
        return true;
    }
}
