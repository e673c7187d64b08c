// Stands in for what .NET's Windows Forms has and Mono's lacks: the ApplicationConfiguration class
// that .NET 6+ generates for a Windows Forms project, and Application.SetHighDpiMode with its
// HighDpiMode enum. Programs that reference this library find them through its namespace.
namespace Companion.Launcher.Windows;

internal static class ApplicationConfiguration
{
    /// <summary>The generated method's settings, less the DPI mode, which Mono has none of.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>Only the mode the callers pass, with .NET's value.</summary>
public enum HighDpiMode
{
    PerMonitorV2 = 3,
}

public static class MonoApplicationExtensions
{
    extension(Application)
    {
        /// <summary>
        /// Mono scales by the X server's DPI and has no mode to choose, so no mode is set and the
        /// result is false, as .NET reports a mode it could not set.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
