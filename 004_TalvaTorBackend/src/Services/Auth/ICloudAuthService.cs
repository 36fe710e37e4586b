namespace TalvaTor.Backend.Services.Auth;

/// <summary>
/// Verifies credentials of cloud users.
/// </summary>
public interface ICloudAuthService
{
    /// <summary>
    /// Checks email+password.
    /// Returns (true, localPart, null) on success, (false, "", reason) otherwise.
    /// </summary>
    Task<(bool Valid, string LocalPart, string? Reason)> VerifyAsync(string email, string password);

    /// <summary>
    /// Registers a new cloud user.
    /// Returns (true, null) on success or (false, reason) on failure.
    /// </summary>
    Task<(bool Ok, string? Error)> RegisterAsync(string email, string password, string name);
}
