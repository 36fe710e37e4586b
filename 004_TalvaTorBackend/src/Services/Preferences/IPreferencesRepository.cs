/*
 * Declares workspace preferences storage, where the read path returns existing preferences or
 * creates them.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Preferences
{
    public interface IPreferencesRepository
    {
        Task<WorkspacePreferences> GetOrCreateAsync(string workspaceId);
        Task<WorkspacePreferences> SaveAsync(WorkspacePreferences prefs);
    }
}
