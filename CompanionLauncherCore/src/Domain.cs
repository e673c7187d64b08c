using System.Text.Json;

namespace Companion.Launcher.Core;

public sealed record OptionDefinition(
    string Id,
    string Section,
    string Label,
    OptionKind Kind,
    JsonElement DefaultValue,
    string Help = "",
    int? Minimum = null,
    int? Maximum = null,
    IReadOnlyList<ChoiceItem>? Choices = null);

/// <summary>
/// Declares one game family the launcher can drive. `Branding` is additive and optional:
/// a game declared without one renders the shared default theme.
/// </summary>
public sealed record GameDefinition(
    string Id,
    string Title,
    string Description,
    IReadOnlyList<OptionDefinition> Options,
    bool HasSetup = false,
    bool HasAchievements = false,
    bool CanResume = false,
    LauncherTheme? Branding = null)
{
    /// <summary>
    /// Read Theme rather than Branding; it falls back to LauncherTheme.Default when a game declares
    /// no Branding.
    /// </summary>
    public LauncherTheme Theme => Branding ?? LauncherTheme.Default;
}

public sealed record ProfileDescriptor(string Id, string Title, string EditionId, string? SeedId = null);

/// <summary>
/// Revision is the saved settings' revision marker and is kept alongside the values.
/// </summary>
public sealed record SettingsSnapshot(Dictionary<string, JsonElement> Values, string Revision);

public sealed record Readiness(bool Ready, string Summary);

/// <summary>
/// Fraction may be null, so a progress report can carry only its Detail text.
/// </summary>
public sealed record OperationProgress(string Detail, double? Fraction = null);
