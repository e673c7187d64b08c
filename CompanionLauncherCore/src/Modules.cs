using System.Text.RegularExpressions;

namespace Companion.Launcher.Core;

/// <summary>Optional game-owned presets; the launcher uses
/// these without depending on its concrete game.
/// </summary>
public interface IGamePresets
{
    IReadOnlyList<OptionPreset> Presets { get; }
}

/// <summary>Optional game-provided launcher utilities.</summary>
public interface IGameTools
{
    IReadOnlyList<LauncherTool> Tools { get; }
}

/// <summary>Optional diagnostics location for the shared log
/// inspector.
/// </summary>
public interface IGameDiagnostics
{
    string LogDirectory(ProfileDescriptor profile);
}

/// <summary>Runs one launch plan.
/// </summary>
public interface IGameLaunchService
{
    Task RunAsync(LaunchPlan plan, CancellationToken cancellationToken = default);
}

/// <summary>Stable lower-case lexical identifier for launcher IDs or
/// profile/seed IDs, safe as one filesystem segment on Linux and
/// Windows.
/// </summary>
public static partial class Identity
{
    /// <summary>
    /// A letter or digit comes first, then up to 79 more characters, giving 1–80 in total. \z is
    /// used instead of $ because $ would accept a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{0,79}\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();

    public static string Validate(string? id, string field = "identifier")
    {
        // Only the part before the first dot is checked against device names, so "nul.save" is
        // rejected and "console" is accepted. Trailing dots are rejected because Windows drops
        // them from file names.
        if (string.IsNullOrEmpty(id) || !IdPattern().IsMatch(id)
            || id.EndsWith('.') || IsReserved(id.Split('.')[0]))
            throw new ArgumentException(
                $"Invalid {field}: use 1-80 lowercase letters, digits, dots, underscores or hyphens, starting with a letter or digit; avoid device names and trailing dots.");
        return id;
    }

    /// <summary>
    /// This matches com1–com9 and lpt1–lpt9. "com0" is allowed.
    /// </summary>
    private static bool IsReserved(string name) => name is
        "con" or "prn" or "aux" or "nul"
        || (name.Length == 4 && (name.StartsWith("com", StringComparison.Ordinal)
            || name.StartsWith("lpt", StringComparison.Ordinal)) && name[3] is >= '1' and <= '9');

    public static string ProfileDirectory(string dataRoot, string gameId, ProfileDescriptor profile)
    {
        Validate(gameId, "game ID");
        Validate(profile.Id, "profile ID");
        Validate(profile.EditionId, "edition ID");
        var result = Path.Combine(Path.GetFullPath(dataRoot), gameId, profile.EditionId, profile.Id);
        // Every validated segment lacks separators and cannot start with a dot, so it stays one
        // directory level under dataRoot. Seeded and unseeded profiles live in separate subtrees.
        return profile.SeedId is null ? Path.Combine(result, "unseeded")
            : Path.Combine(result, "seeded", Validate(profile.SeedId, "seed ID"));
    }
}
