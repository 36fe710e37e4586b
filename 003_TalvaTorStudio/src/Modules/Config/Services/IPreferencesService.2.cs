/*
 * Loads and saves app preferences, exposing the current set as a property.
 */
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public interface IPreferencesService
{
    AppPreferences Current { get; }
    Task SaveAsync(AppPreferences preferences);
    Task<AppPreferences> LoadAsync();
}
