/*
 * Holds one named value with production, staging and dev variants, addressed by group and name.
 * GetValue falls back to the production value whenever the chosen environment's value is empty, so
 * only ValueProd has to be filled.
 */
using System;

namespace TalvaTor.Studio.Modules.Assets.Models;

public class BotAsset
{
    public string  Id           { get; set; } = Guid.NewGuid().ToString();
    public string  Name         { get; set; } = string.Empty;
    public string  Group        { get; set; } = "GLOBAL";
    public bool    IsCredential { get; set; } = false;

    public string ValueProd    { get; set; } = string.Empty;
    public string ValueStaging { get; set; } = string.Empty;
    public string ValueDev     { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
    public DateTime CreatedAt  { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt  { get; set; } = DateTime.UtcNow;

    /// <summary>Fully-qualified reference: "GROUP.NAME"</summary>
    public string FullRef => $"{Group}.{Name}";

    /// <summary>Environment variable key for this asset.</summary>
    public string EnvKey => $"NORDEREN_ASSET_{Group.ToUpperInvariant()}_{Name.ToUpperInvariant()}";

    /// <summary>
    /// For example, with ValueProd "a" and ValueDev "", Dev gives "a". Any enum value other than
    /// Staging or Dev returns ValueProd.
    /// </summary>
    public string GetValue(AssetEnvironment env) => env switch
    {
        AssetEnvironment.Staging => string.IsNullOrEmpty(ValueStaging) ? ValueProd : ValueStaging,
        AssetEnvironment.Dev     => string.IsNullOrEmpty(ValueDev)     ? ValueProd : ValueDev,
        _                        => ValueProd
    };
}
