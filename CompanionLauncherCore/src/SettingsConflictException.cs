using System.IO;

namespace Companion.Launcher.Core;

/// <summary>The on-disk file changed since staging began; apply would silently overwrite someone else.</summary>
public sealed class SettingsConflictException : IOException
{
    /// <summary>
    /// Derives from IOException, so handlers catching IOException also catch conflicts.
    /// </summary>
    public SettingsConflictException()
        : base("Settings changed outside this window. Revert to reload them before applying your changes.")
    {
    }
}
