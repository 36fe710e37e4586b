/*
 * Immutable records for an asset with optional values for three environments, plus a save request
 * that omits Id, timestamps and the Has flags.
 */
namespace TalvaTor.Backend.Dtos;

public record AssetDto(
    string Id,
    string Name,
    string Group,
    bool IsCredential,
    string? ValueProd,
    string? ValueStaging,
    string? ValueDev,
    string Description,
    bool HasProdValue,
    bool HasStagingValue,
    bool HasDevValue,
    System.DateTime CreatedAt,
    System.DateTime UpdatedAt
);

public record SaveAssetRequest(
    string Name,
    string Group,
    bool IsCredential,
    string? ValueProd,
    string? ValueStaging,
    string? ValueDev,
    string Description
);
