using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace TalvaTor.Web.Pages;

public partial class Bots : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Per-asset status for one bot: the Has*Value flags report which environments hold a value, so
    /// the page can show coverage without ever carrying the values themselves.
    /// </summary>
    record BotAssetItem(string EnvVarName, string Group, string Name, bool IsCredential, bool HasDevValue, bool HasStagingValue, bool HasProdValue, bool IsMissing);
    record BotAssetsResponse(List<BotAssetItem> Assets, bool Analyzed, string Note);
    /// <summary>
    /// Unlike BotAssetItem, this shape carries the stored value for each environment alongside its
    /// Has*Value flag.
    /// </summary>
    record PrivateAssetItem(string Id, string Name, string Group, bool IsCredential, string ValueProd, string ValueStaging, string ValueDev, string Description, bool HasProdValue, bool HasStagingValue, bool HasDevValue, DateTime CreatedAt, DateTime UpdatedAt);
    /// <summary>
    /// Start, success and error each get their own recipient, subject and body, while all three
    /// share one WebhookUrl.
    /// </summary>
    record BotNotifDto(bool NotifyOnStart, bool NotifyOnSuccess, bool NotifyOnError,
        string WebhookUrl,
        string StartEmailTo, string StartEmailSubject, string StartEmailBody,
        string ErrorEmailTo, string ErrorEmailSubject, string ErrorEmailBody,
        string SuccessEmailTo, string SuccessEmailSubject, string SuccessEmailBody);
}
