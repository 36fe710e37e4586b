namespace TalvaTor.Studio.Tests;

/// <summary>
/// Points the Studio's per-user files (XDG_CONFIG_HOME, HOME) at a temp folder before any test
/// touches AppSession, so tests never read or write the real user's settings.
/// </summary>
public static class StudioHome
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("talvator-studio-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
    }
}
