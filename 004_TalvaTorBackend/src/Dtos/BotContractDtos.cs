namespace TalvaTor.Backend.Dtos;
 
using TalvaTor.Shared.Models;
 
/// <summary>
/// DTO de <see cref="BotNotifications"/> — espelha o modelo do Shared, com conversão
/// nos dois sentidos (<see cref="From"/> e <see cref="ToModel"/>).
/// </summary>
public record BotNotificationsDto(
    bool NotifyOnStart,
    bool NotifyOnSuccess,
    bool NotifyOnError,
    string? WebhookUrl,
    string? StartEmailTo,
    string? StartEmailSubject,
    string? StartEmailBody,
    string? ErrorEmailTo,
    string? ErrorEmailSubject,
    string? ErrorEmailBody,
    string? SuccessEmailTo,
    string? SuccessEmailSubject,
    string? SuccessEmailBody)
{
    /// <summary>
    /// Arguments are positional and must follow the record's parameter order exactly. Because ten
    /// of them are adjacent nullable strings, swapping two (such as a subject and a body) still
    /// compiles and silently stores each value in the wrong field. Passing a null model throws
    /// NullReferenceException.
    /// </summary>
    public static BotNotificationsDto From(BotNotifications n) => new(
        n.NotifyOnStart, n.NotifyOnSuccess, n.NotifyOnError,
        n.WebhookUrl, n.StartEmailTo, n.StartEmailSubject, n.StartEmailBody,
        n.ErrorEmailTo, n.ErrorEmailSubject, n.ErrorEmailBody,
        n.SuccessEmailTo, n.SuccessEmailSubject, n.SuccessEmailBody);

    /// <summary>
    /// Properties are assigned by name, so order does not matter here. Any property later added to
    /// BotNotifications but not listed keeps its default, and a From/ToModel round trip loses it.
    /// Nulls and empty strings pass through unvalidated.
    /// </summary>
    public BotNotifications ToModel() => new()
    {
        NotifyOnStart = NotifyOnStart,
        NotifyOnSuccess = NotifyOnSuccess,
        NotifyOnError = NotifyOnError,
        WebhookUrl = WebhookUrl,
        StartEmailTo = StartEmailTo,
        StartEmailSubject = StartEmailSubject,
        StartEmailBody = StartEmailBody,
        ErrorEmailTo = ErrorEmailTo,
        ErrorEmailSubject = ErrorEmailSubject,
        ErrorEmailBody = ErrorEmailBody,
        SuccessEmailTo = SuccessEmailTo,
        SuccessEmailSubject = SuccessEmailSubject,
        SuccessEmailBody = SuccessEmailBody,
    };
}
 
/// <summary>Sessão autenticada de um Bot, em JSON. Available indica se há sessão disponível.</summary>
public record BotSessionResponse(
    string? Json,
    bool Available);
 
/// <summary>Item do histórico de versões de um Bot.</summary>
public record BotVersionDto(
    int Version,
    DateTime SavedAt,
    bool HasSession = false);
 
/// <summary>Um asset declarado pelo bot, com os ambientes em que tem valor.</summary>
public record BotAssetItem(
    string EnvVarName,
    string? Group,
    string Name,
    bool IsCredential,
    bool HasDevValue,
    bool HasStagingValue,
    bool HasProdValue,
    bool IsMissing);
 
/// <summary>Assets declarados pelo bot. Analyzed=false indica que a análise não pôde rodar e Assets ficou vazio por isso, não porque o bot não tem nenhum. Note explica a causa provável.</summary>
public record BotAssetsResponse(
    List<BotAssetItem> Assets,
    bool Analyzed,
    string? Note);
