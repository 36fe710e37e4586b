namespace TalvaTor.Backend.Services.Auth;

/// <summary>
/// Verifies credentials of cloud users.
/// </summary>
public interface ICloudAuthService
{
    /// <summary>
    /// Checks email+password.
    /// Returns (true, name, workspaceId) on success, (false, null, null) otherwise.
    /// </summary>
    Task<(bool ok, string? name, string? workspaceId)> VerifyAsync(string email, string password);

    /// <summary>
    /// Registers a new cloud user.
    /// Returns (true, null) on success or (false, reason) on failure.
    /// </summary>
    Task<(bool ok, string? error)> RegisterAsync(string email, string password, string name);
}
