using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Recorder.Models;

namespace TalvaTor.Studio.Modules.Recorder.Services;

/// <summary>
/// Audit trail separado de cada bot (.bot.map.json): el mapa visual
/// de la grabación guardado junto al script. NO se empaqueta en el .klg (transporte
/// agnóstico del código).
/// </summary>
public interface IBotMapService
{
    /// <summary>
    /// The map path is derived from the bot file path; see GetMapPath.
    /// </summary>
    Task SaveAsync(BotMap map, string botFilePath);
    /// <summary>
    /// Null when no map file exists next to the bot.
    /// </summary>
    Task<BotMap?> LoadAsync(string botFilePath);
    bool ExistsForBot(BotConfig config);
    string GetMapPath(string botFilePath);
}
