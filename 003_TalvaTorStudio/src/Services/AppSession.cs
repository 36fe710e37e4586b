using System;

namespace TalvaTor.Studio.Services;

public static class AppSession
{
    /// <summary>
    /// Loaded once on first use; a missing or unreadable file yields defaults rather than an
    /// exception.
    /// </summary>
    public static StudioConfig Config { get; private set; } = StudioConfig.Load();

    public static void Configure(StudioConfig config)
    {
        // Swap in memory before saving, so requests see the new backend and token even if the
        // write throws.
        Config = config;
        config.Save();
    }

    public static string BackendUrl => Config.BackendUrl.TrimEnd('/');
    public static string AccessToken => Config.AccessToken;

    /// <summary>
    /// Raised when the current session is no longer usable (token missing, or the API returned 401).
    /// </summary>
    public static event Action? ReconnectRequested;

    /// <summary>
    /// Reports that the current backend/token pair can no longer be used.
    /// </summary>
    public static void RequestReconnect() => ReconnectRequested?.Invoke();

    /// <summary>Signs out: clears the saved token + workspace and asks for a return to the connect screen.</summary>
    public static void Logout()
    {
        // Email and DisplayName are kept, so only the session and workspace are forgotten.
        Config.AccessToken = "";
        Config.WorkspaceId = "";
        Config.WorkspaceName = "";
        Config.Save();
        RequestReconnect();
    }
}
