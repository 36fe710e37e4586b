namespace TalvaTor.Shared.Models;

/// <summary>
/// Which value set of an asset/credential a run uses. Stored and sent by name ("Dev", "Staging",
/// "Prod"); Dev comes first so it is also the default, the same as the DB column default.
/// </summary>
public enum AssetEnvironment
{
    Dev,
    Staging,
    Prod,
}
