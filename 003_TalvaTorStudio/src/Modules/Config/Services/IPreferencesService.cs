/*
 * Contract for the cached application preferences and for reloading or persisting them.
 */
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public interface IPreferencesService
{
    AppPreferences Current { get; }
    Task<AppPreferences> LoadAsync();
    Task SaveAsync(AppPreferences preferences);
}
