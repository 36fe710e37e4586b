/*
 * Holds the notification settings and session data that the Bots component works with. BotNotifDto
 * carries nullable notification settings. NotifForm.From turns one into an editable form with
 * every text field non-null, and ToDto builds a new BotNotifDto from the form's current values.
 * SessionData and MapInteraction are shapes for session JSON, and each keeps any properties it
 * doesn't declare in its Extra dictionary.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace TalvaTor.Web.Pages;

public partial class Bots : ComponentBase, IAsyncDisposable
{
    private partial record BotNotifDto
    {
        /// <summary>
        /// Splits the record into its thirteen values in a fixed order: the three flags, the
        /// webhook URL, then To, Subject and Body for start, error and success. Positional
        /// deconstruction must list the variables in that same order.
        /// </summary>
        public void Deconstruct(
            out bool NotifyOnStart, out bool NotifyOnSuccess, out bool NotifyOnError, out string? WebhookUrl,
            out string? StartEmailTo, out string? StartEmailSubject, out string? StartEmailBody,
            out string? ErrorEmailTo, out string? ErrorEmailSubject, out string? ErrorEmailBody,
            out string? SuccessEmailTo, out string? SuccessEmailSubject, out string? SuccessEmailBody)
        {
            NotifyOnStart = this.NotifyOnStart;
            NotifyOnSuccess = this.NotifyOnSuccess;
            NotifyOnError = this.NotifyOnError;
            WebhookUrl = this.WebhookUrl;
            StartEmailTo = this.StartEmailTo;
            StartEmailSubject = this.StartEmailSubject;
            StartEmailBody = this.StartEmailBody;
            ErrorEmailTo = this.ErrorEmailTo;
            ErrorEmailSubject = this.ErrorEmailSubject;
            ErrorEmailBody = this.ErrorEmailBody;
            SuccessEmailTo = this.SuccessEmailTo;
            SuccessEmailSubject = this.SuccessEmailSubject;
            SuccessEmailBody = this.SuccessEmailBody;
        }
    }

    private class NotifForm
    {
        public bool NotifyOnStart { get; set; }
        public bool NotifyOnSuccess { get; set; }
        public bool NotifyOnError { get; set; }
        public string WebhookUrl { get; set; } = "";
        public string StartEmailTo { get; set; } = "";
        public string StartEmailSubject { get; set; } = "";
        public string StartEmailBody { get; set; } = "";
        public string ErrorEmailTo { get; set; } = "";
        public string ErrorEmailSubject { get; set; } = "";
        public string ErrorEmailBody { get; set; } = "";
        public string SuccessEmailTo { get; set; } = "";
        public string SuccessEmailSubject { get; set; } = "";
        public string SuccessEmailBody { get; set; } = "";

        /// <summary>
        /// A null DTO gives a form with all flags false and all strings empty. Otherwise each null
        /// string becomes "", so the form never holds a null string.
        /// </summary>
        public static NotifForm From(BotNotifDto? d) => d is null ? new() : new()
        {
            NotifyOnStart = d.NotifyOnStart, NotifyOnSuccess = d.NotifyOnSuccess, NotifyOnError = d.NotifyOnError,
            WebhookUrl = d.WebhookUrl ?? "", StartEmailTo = d.StartEmailTo ?? "", StartEmailSubject = d.StartEmailSubject ?? "",
            StartEmailBody = d.StartEmailBody ?? "", ErrorEmailTo = d.ErrorEmailTo ?? "", ErrorEmailSubject = d.ErrorEmailSubject ?? "",
            ErrorEmailBody = d.ErrorEmailBody ?? "", SuccessEmailTo = d.SuccessEmailTo ?? "", SuccessEmailSubject = d.SuccessEmailSubject ?? "",
            SuccessEmailBody = d.SuccessEmailBody ?? ""
        };

        /// <summary>
        /// The arguments follow the same order as Deconstruct. Empty strings are passed as "" and
        /// not turned back into null, so a DTO whose ErrorEmailTo is null comes back from From then
        /// ToDto with ErrorEmailTo equal to "".
        /// </summary>
        public BotNotifDto ToDto() => new(
            NotifyOnStart, NotifyOnSuccess, NotifyOnError, WebhookUrl, StartEmailTo, StartEmailSubject, StartEmailBody,
            ErrorEmailTo, ErrorEmailSubject, ErrorEmailBody, SuccessEmailTo, SuccessEmailSubject, SuccessEmailBody);
    }

    private class SessionData
    {
        /// <summary>
        /// Starts as an empty list, so JSON with no Interactions property still gives a list that
        /// can be read without a null check.
        /// </summary>
        public List<MapInteraction> Interactions { get; set; } = new();
        /// <summary>
        /// System.Text.Json puts JSON properties that match no member here and writes them back on
        /// serialization, so unknown fields survive a read-modify-write.
        /// </summary>
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    }

    private class MapInteraction
    {
        public string Type { get; set; } = "";
        public List<string> Selectors { get; set; } = new();
        public string? Label { get; set; }
        public string? Tag { get; set; }
        public string? ActionLabel { get; set; }
        public string? XPath { get; set; }
        public string? Url { get; set; }
        public string? SelectedSelector { get; set; }
        /// <summary>
        /// Like SessionData.Extra, this keeps undeclared interaction properties so they are written
        /// back unchanged.
        /// </summary>
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    }
}
