/*
 * Sends one test message through MailKit using the SMTP settings carried in the request, from and
 * to the SMTP user. Missing host, user or password fails with InvalidOperationException before any
 * network work. Connection, authentication and send errors are not caught, so they reach the
 * caller.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Shared.Models;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace TalvaTor.Backend.Services.Preferences;

/// <summary>
/// Speaks SMTP via MailKit rather than System.Net.Mail.SmtpClient.
/// </summary>
public class SmtpTestService
{
    public async Task SendTestAsync(TestEmailRequest req, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(req.SmtpHost) ||
            string.IsNullOrWhiteSpace(req.SmtpUser))
        {
            throw new InvalidOperationException("SMTP host and user are required. Fill in all fields and try again.");
        }
        if (string.IsNullOrWhiteSpace(req.SmtpPassword))
        {
            throw new InvalidOperationException("SMTP password is required.");
        }

        var message = new MimeMessage();
        // MailboxAddress.Parse throws when the SMTP user is not a valid address, which happens
        // before any connection is made.
        message.From.Add(MailboxAddress.Parse(req.SmtpUser));
        message.To.Add(MailboxAddress.Parse(req.SmtpUser));
        message.Subject = "[TalvaTor] Test email";
        message.Body = new TextPart("plain")
        {
            Text = "This is a test email from TalvaTor. If you received this message, " +
                   "SMTP is configured correctly."
        };

        using var client = new SmtpClient();

        // UseTls demands STARTTLS. Otherwise Auto lets MailKit choose the security mode from the
        // port, so false does not necessarily mean an unencrypted connection.
        var socketOptions = req.UseTls
            ? SecureSocketOptions.StartTls
            : SecureSocketOptions.Auto;
        await client.ConnectAsync(req.SmtpHost, req.SmtpPort, socketOptions, ct);
        await client.AuthenticateAsync(req.SmtpUser, req.SmtpPassword, ct);
        await client.SendAsync(message, ct);
        await client.DisconnectAsync(quit: true, ct);
    }
}
