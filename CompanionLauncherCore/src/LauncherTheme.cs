/*
 * Holds the launcher's five named colors as hex strings.
 */
namespace Companion.Launcher.Core;

public sealed record LauncherTheme(
    string Background,
    string Surface,
    string Accent,
    string Text,
    string Muted)
{
    /// <summary>
    /// Fallback palette used when no other theme is supplied.
    /// </summary>
    public static LauncherTheme Default { get; } = new(
        "#10121A",
        "#1B1E2B",
        "#AD8DFF",
        "#F1F2F7",
        "#A3A8BB");
}
