/*
 * Declares nested record types for the Bots page that hold asset lists, private asset entries and
 * notification settings as positional values.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace TalvaTor.Web.Pages;

public partial class Bots : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Pairs the asset list with an Analyzed flag and a Note string in one response object.
    /// </summary>
    record BotAssetsResponse(List<BotAssetItem> Assets, bool Analyzed, string Note);
    /// <summary>
    /// Stores one value per environment (prod, staging and dev), each with its own Has flag beside
    /// it.
    /// </summary>
    record PrivateAssetItem(string Id, string Name, string Group, bool IsCredential, string ValueProd, string ValueStaging, string ValueDev, string Description, bool HasProdValue, bool HasStagingValue, bool HasDevValue, DateTime CreatedAt, DateTime UpdatedAt);
    partial record BotNotifDto(bool NotifyOnStart, bool NotifyOnSuccess, bool NotifyOnError,
        string WebhookUrl,
        string StartEmailTo, string StartEmailSubject, string StartEmailBody,
        string ErrorEmailTo, string ErrorEmailSubject, string ErrorEmailBody,
        string SuccessEmailTo, string SuccessEmailSubject, string SuccessEmailBody);
}
