/*
 * Creates workspace invites and accepts them. SendInviteAsync stores an invite token and records
 * the invitee as a not-yet-accepted member. Only when the workspace preferences name an SMTP host
 * does it then mail a plain-text link carrying the token, sent through that workspace's own
 * server. AcceptInviteAsync later looks the token up, checks expiry, prior use and the recipient
 * address, accepts the membership and then marks the token used. The two methods share no
 * in-memory state and are linked only through the token held by the workspace repository.
 */
using System.Net;
using System.Net.Mail;
using TalvaTor.Backend.Services.Preferences;

namespace TalvaTor.Backend.Services.Auth;

/// <summary>
/// Handles workspace invite creation and acceptance.
/// Sends email via the workspace's own SMTP configuration.
/// </summary>
public class InviteService
{
    private readonly IWorkspaceAuthRepository _workspaces;
    private readonly IPreferencesRepository   _preferences;
    private readonly ILogger<InviteService>   _logger;

    public InviteService(
        IWorkspaceAuthRepository workspaces,
        IPreferencesRepository preferences,
        ILogger<InviteService> logger)
    {
        _workspaces  = workspaces;
        _preferences = preferences;
        _logger      = logger;
    }

    /// <summary>
    /// Creates an invite in the DB and sends an email if SMTP is configured.
    /// Returns the invite token.
    /// </summary>
    public async Task<(string Token, bool EmailSent)> SendInviteAsync(
        string workspaceId,
        string workspaceName,
        string inviteeEmail,
        string role,
        string invitedByEmail,
        string baseUrl)
    {
        // The invite row and the pending membership are written before any SMTP check, so they
        // persist even when no email goes out or sending throws.
        var token = await _workspaces.CreateInviteAsync(workspaceId, inviteeEmail, role, invitedByEmail);

        // Add as pending member immediately so the UI shows the invitee
        await _workspaces.AddOrUpdateMemberAsync(workspaceId, inviteeEmail, role, false);

        var prefs = await _preferences.GetOrCreateAsync(workspaceId);
        // A blank or whitespace-only host counts as unconfigured, and the caller still receives
        // the token with EmailSent false.
        if (string.IsNullOrWhiteSpace(prefs.EmailSmtpHost))
        {
            _logger.LogWarning(
                "InviteService: SMTP not configured for workspace {WsId}, invite email not sent", workspaceId);
            return (token, false);
        }

        // Trailing slashes are trimmed so a base ending in '/' does not produce a double slash
        // before 'login'.
        var acceptUrl = $"{baseUrl.TrimEnd('/')}/login?invite={token}";
        var subject   = $"[TalvaTor] You've been invited to '{workspaceName}'";
        var body      = BuildInviteEmail(workspaceName, role, invitedByEmail, acceptUrl);

        // A send failure surfaces as InvalidOperationException and propagates, so EmailSent false
        // only ever means SMTP was not configured.
        await SendEmailAsync(prefs, inviteeEmail, subject, body);
        return (token, true);
    }

    /// <summary>
    /// Validates an invite token and marks the membership as accepted.
    /// Returns the invite, or null if token is invalid/expired.
    /// </summary>
    public async Task<(bool Success, string? Error, Shared.Models.WorkspaceInvite? Invite)>
        AcceptInviteAsync(string token, string userEmail)
    {
        var invite = await _workspaces.GetInviteByTokenAsync(token);
        if (invite is null)
            return (false, "Invite not found.", null);
        if (invite.IsExpired)
            return (false, "This invite has expired.", null);
        if (invite.IsUsed)
            return (false, "This invite has already been used.", null);
        // The address comparison ignores case, so a differently cased login email still matches
        // the invite.
        if (!invite.Email.Equals(userEmail, StringComparison.OrdinalIgnoreCase))
            return (false, "This invite was sent to a different email address.", null);

        // Membership is accepted before the token is marked used; if the second call fails, the
        // member stays accepted while the token remains unused.
        await _workspaces.AcceptMembershipAsync(invite.WorkspaceId, userEmail);
        await _workspaces.MarkInviteUsedAsync(token);
        return (true, null, invite);
    }

    // ── SMTP ──────────────────────────────────────────────────────────────────

    private static async Task SendEmailAsync(
        Shared.Models.WorkspacePreferences prefs,
        string to, string subject, string body)
    {
        // Every exception, including a sender address that MailAddress rejects, is rewrapped so
        // callers catch one type, with the original kept as InnerException.
        try
        {
            // Timeout is in milliseconds, so a send waits at most 15 seconds.
            using var smtp = new SmtpClient(prefs.EmailSmtpHost, prefs.EmailSmtpPort)
            {
                EnableSsl              = prefs.EmailUseTls,
                Credentials            = new NetworkCredential(prefs.EmailSmtpUser, prefs.EmailSmtpPassword),
                DeliveryMethod         = SmtpDeliveryMethod.Network,
                Timeout                = 15_000,
            };
            using var msg = new MailMessage
            {
                From    = new MailAddress(prefs.EmailSmtpUser, "TalvaTor"),
                Subject = subject,
                Body    = body,
                IsBodyHtml = false,
            };
            msg.To.Add(to);
            await smtp.SendMailAsync(msg);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to send invite email: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The 7-day expiry sentence is fixed text and is not read from the invite itself.
    /// </summary>
    private static string BuildInviteEmail(
        string workspaceName, string role, string invitedBy, string link) =>
        $"""
        You have been invited to join the workspace '{workspaceName}' on TalvaTor as {role}.

        Invited by: {invitedBy}

        To accept the invitation, click the link below:
        {link}

        If you don't have a TalvaTor account yet, you can create one at the link above.
        The link will expire in 7 days.

        — TalvaTor
        """;
}
