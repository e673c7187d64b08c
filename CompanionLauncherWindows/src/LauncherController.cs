using System.Text.Json;
using Companion.Launcher.Core;

namespace Companion.Launcher.Windows;

/// <summary>
/// The window's hold on one profile's settings: the snapshot last read or applied, the draft being
/// edited, and the draft extensions that apply and revert with it.
/// </summary>
public sealed class LauncherController
{
    private Dictionary<string, JsonElement> draft = [];

    public LauncherController(IGameAdapter adapter)
    {
        Adapter = adapter;
        // The window starts on the first profile; the definition has been checked to hold at least one.
        Profile = adapter.Profiles[0];
        Read();
    }

    public IGameAdapter Adapter { get; }

    public GameDefinition Definition => Adapter.Definition;

    public ProfileDescriptor Profile { get; private set; }

    /// <summary>
    /// The values last read or applied. Options the adapter did not return hold their defaults, so
    /// every option has a value.
    /// </summary>
    public SettingsSnapshot Snapshot { get; private set; } = null!;

    public IReadOnlyDictionary<string, JsonElement> Draft => draft;

    /// <summary>Editors whose changes Apply, Revert and HasChanges cover along with the draft.</summary>
    public List<IDraftExtension> Extensions { get; } = [];

    /// <summary>
    /// Values are compared by their JSON text, so a value edited back to what was read is no change.
    /// </summary>
    public bool HasChanges =>
        draft.Count != Snapshot.Values.Count
        || draft.Any(pair => !Snapshot.Values.TryGetValue(pair.Key, out var value) || value.GetRawText() != pair.Value.GetRawText())
        || Extensions.Any(extension => extension.HasChanges);

    public void SetOption(string id, JsonElement value) => draft[id] = value;

    /// <summary>
    /// Validates the draft and every extension, writes the settings against the snapshot's revision,
    /// applies the extensions that changed, then re-reads the settings, so files an extension
    /// writes too are part of the next revision. Throws
    /// SettingsValidationException with every problem, or SettingsConflictException when the files
    /// changed since they were read; nothing is written then.
    /// </summary>
    public void Apply()
    {
        var problems = OptionValidation.Validate(Definition, draft)
            .Concat(Adapter.ValidateCustom(Profile, draft))
            .Concat(Extensions.SelectMany(extension => extension.Validate()))
            .ToArray();
        if (problems.Length > 0)
            throw new SettingsValidationException(problems);
        Adapter.ApplySettings(Profile, draft, Snapshot.Revision);
        try
        {
            foreach (var extension in Extensions.Where(extension => extension.HasChanges).ToArray())
                extension.Apply();
        }
        finally
        {
            Read();
        }
    }

    /// <summary>
    /// Edits another of the adapter's profiles: its settings are read and every extension follows.
    /// Unapplied edits are dropped.
    /// </summary>
    public void SwitchProfile(ProfileDescriptor profile)
    {
        Profile = profile;
        Read();
        foreach (var extension in Extensions)
            extension.ProfileChanged(profile);
    }

    /// <summary>Drops every unapplied edit: the settings are read again and each extension reloads.</summary>
    public void Revert()
    {
        Read();
        foreach (var extension in Extensions)
            extension.Reload();
    }

    /// <summary>Readiness and the launch plan follow the applied values, not the draft.</summary>
    public Readiness CheckReady() => Adapter.CheckReady(Profile, Snapshot.Values);

    public LaunchPlan BuildLaunchPlan(bool resume = false) => Adapter.BuildLaunchPlan(Profile, Snapshot.Values, resume);

    public Task SetupAsync(IProgress<OperationProgress> progress, CancellationToken cancellationToken) =>
        Adapter.SetupAsync(Profile, progress, cancellationToken);

    public AchievementSnapshot ReadAchievements() => Adapter.ReadAchievements(Profile);

    private void Read()
    {
        var read = Adapter.ReadSettings(Profile);
        var values = new Dictionary<string, JsonElement>(read.Values, StringComparer.Ordinal);
        foreach (var option in Definition.Options)
        {
            if (!values.ContainsKey(option.Id))
                values[option.Id] = option.DefaultValue.Clone();
        }
        Snapshot = new SettingsSnapshot(values, read.Revision);
        draft = new Dictionary<string, JsonElement>(values, StringComparer.Ordinal);
    }
}
