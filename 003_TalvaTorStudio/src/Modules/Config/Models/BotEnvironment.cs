namespace TalvaTor.Studio.Modules.Config.Models;

/// <summary>Entorno operativo de ejecución del bot — Dev, Test o Prod.</summary>
public enum BotEnvironment
{
    Dev,
    Test,
    /// <summary>
    /// Order differs from AssetEnvironment, so persisted numeric values are not interchangeable.
    /// </summary>
    Prod
}
