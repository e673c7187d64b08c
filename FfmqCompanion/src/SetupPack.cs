/// <summary>
/// The recommended Windows setup: the Final Fantasy - Mystic Quest Recomp package, recognized by its
/// SOURCE_REVISIONS file next to the game executable.
/// </summary>
public static class SetupPack
{
    public const string Marker = "SOURCE_REVISIONS";
    public const string BuildFolder = "build";

    /// <summary>True when the folder is the root of the recommended Mystic Quest Recomp package.</summary>
    public static bool IsPack(string? folder) => folder is { Length: > 0 }
        && File.Exists(Path.Combine(folder, Marker))
        && File.Exists(Path.Combine(folder, "FinalFantasyMysticQuestSNESRecomp.exe"));

    /// <summary>The folder an action should run in: the package's build folder once it holds the game.</summary>
    public static string GameFolder(string folder) =>
        IsPack(folder) && File.Exists(Path.Combine(folder, BuildFolder, "FinalFantasyMysticQuestSNESRecomp.exe"))
            ? Path.Combine(folder, BuildFolder) : folder;

    /// <summary>The package a build folder belongs to; else null.</summary>
    public static string? PackOf(string? folder)
    {
        if (folder is not { Length: > 0 }) return null;
        // Trimming the separator makes "...\build\" yield "build" from GetFileName rather than an
        // empty name.
        string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        string? parent = Path.GetDirectoryName(full);
        // The name test ignores case, as Windows paths do, and the parent must itself pass IsPack.
        return string.Equals(Path.GetFileName(full), BuildFolder, StringComparison.OrdinalIgnoreCase) && IsPack(parent) ? parent : null;
    }

    /// <summary>
    /// True when the pack's built game was not built from it - none exists yet, or the stamp no longer
    /// matches.
    /// </summary>
    public static bool NeedsRebuild(string pack)
    {
        string build = Path.Combine(pack, BuildFolder);
        // A missing executable and a missing copied stamp both count as stale.
        if (!File.Exists(Path.Combine(build, "FinalFantasyMysticQuestSNESRecomp.exe")) || !File.Exists(Path.Combine(build, Marker))) return true;

        try
        {
            // The stamps are compared byte for byte, so any difference at all, even line endings,
            // asks for a rebuild.
            return !File.ReadAllBytes(Path.Combine(pack, Marker)).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(build, Marker)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A stamp that cannot be read is no evidence of anything, and a busy or vanished one must not
            // blow up the idle-time check that asks about it.
            return true;
        }
    }
}
