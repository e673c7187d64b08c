/*
 * Picks the per-user root folder for launcher data: under Library/Application Support on macOS, an
 * XDG data directory on Linux, and the local application data folder elsewhere, always ending in a
 * CompanionGames folder.
 */
namespace Companion.Launcher.Core;

/// <summary>Shared per-user data layout.</summary>
public static class CompanionDataPaths
{
    public static string DesktopRoot() =>
        OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "CompanionGames")
            : OperatingSystem.IsLinux()
                ? XdgDataPath()
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CompanionGames");

    private static string XdgDataPath()
    {
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An empty or relative XDG_DATA_HOME is ignored, and the path falls back to .local/share
        // under the user profile.
        return !string.IsNullOrEmpty(dataHome) && Path.IsPathFullyQualified(dataHome)
            ? Path.Combine(dataHome, "CompanionGames")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "CompanionGames");
    }
}
