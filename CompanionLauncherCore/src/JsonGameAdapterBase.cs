using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>
/// A game adapter whose launcher settings live in each profile directory's settings.json. The
/// definition and profiles are validated once, here.
/// </summary>
public abstract class JsonGameAdapterBase : IGameAdapter
{
    protected JsonGameAdapterBase(GameDefinition definition, IReadOnlyList<ProfileDescriptor> profiles, string dataRoot)
    {
        // Validation runs before any property is assigned, so an invalid definition or profile
        // list throws from the constructor.
        OptionValidation.ValidateDefinition(definition, profiles);
        Definition = definition;
        Profiles = profiles;
        // Resolved against the current directory once here, so later directory changes never move
        // profile paths.
        DataRoot = Path.GetFullPath(dataRoot);
    }

    public GameDefinition Definition { get; }

    public IReadOnlyList<ProfileDescriptor> Profiles { get; }

    public string DataRoot { get; }

    public string ProfileDirectory(ProfileDescriptor profile) => Identity.ProfileDirectory(DataRoot, Definition.Id, profile);

    protected JsonSettingsStore Store(ProfileDescriptor profile) => new(Path.Combine(ProfileDirectory(profile), "settings.json"));

    /// <summary>The stored values only; options never saved are left out.</summary>
    public virtual SettingsSnapshot ReadSettings(ProfileDescriptor profile) => Store(profile).Read();

    public virtual IReadOnlyList<string> ValidateCustom(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) => [];

    public virtual void ApplySettings(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, string? expectedRevision)
    {
        // Both sets of problems go into one exception, and nothing is written while any remain.
        var problems = OptionValidation.Validate(Definition, values).Concat(ValidateCustom(profile, values)).ToArray();
        if (problems.Length > 0) throw new SettingsValidationException(problems);
        // A stale expectedRevision makes the store throw SettingsConflictException instead of
        // writing.
        Store(profile).Write(values, expectedRevision);
    }

    public abstract Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values);

    public abstract LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume);

    public virtual Task SetupAsync(ProfileDescriptor profile, IProgress<OperationProgress> progress, CancellationToken cancellationToken) =>
        throw new NotSupportedException($"{Definition.Title} has no setup step.");

    public virtual AchievementSnapshot ReadAchievements(ProfileDescriptor profile) =>
        throw new NotSupportedException($"{Definition.Title} has no achievements.");
}
