/*
 * Holds controller profiles and player assignments, turns them to and from JSON with checks on
 * every load, and stores them in a file whose revision is passed back on each write. BindingEditor
 * edits one profile at a time: each edit copies the bindings dictionary and its lists first, then
 * returns a new profile record, so the profile passed in is not changed. Bindings are stored as
 * strings and turned into PadBinding values when they are compared or placed.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Companion.Launcher.Input;

public sealed record ControllerConfiguration
{
    /// <summary>
    /// Parse rejects any SchemaVersion below 1 or above this value.
    /// </summary>
    public const int CurrentSchema = 1;
    public int SchemaVersion { get; init; } = CurrentSchema;
    public List<ControllerProfile> Profiles { get; init; } = [];
    public List<PlayerAssignment> Players { get; init; } = [new(1)];
    /// <summary>
    /// Catches JSON properties this record does not declare, so they survive DeepCopy and a later
    /// Write.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
    /// <summary>
    /// First throws if no profile has a null DeviceKey; Parse ensures there is exactly one.
    /// </summary>
    public ControllerProfile DefaultProfile => Profiles.First(profile => profile.DeviceKey is null);

    /// <summary>
    /// A null key, or a key that no profile matches, falls back to the default profile rather than
    /// returning null.
    /// </summary>
    public ControllerProfile ProfileFor(string? deviceKey) =>
        (deviceKey is null ? null : Profiles.FirstOrDefault(profile => profile.DeviceKey == deviceKey)) ?? DefaultProfile;

    public static ControllerConfiguration CreateDefault(IReadOnlyList<InputActionDefinition> actions) =>
        new()
        {
            Profiles = { new() { Id = "default", Name = "Default", Bindings = Defaults(actions) } }
        };

    /// <summary>
    /// Keys are compared ordinally, so "Jump" and "jump" are separate actions; ToDictionary throws
    /// if two actions share an Id.
    /// </summary>
    public static Dictionary<string, List<string>> Defaults(IReadOnlyList<InputActionDefinition> actions) =>
        actions.ToDictionary(action => action.Id, action => action.Defaults.Select(binding => binding.ToString()).ToList(), StringComparer.Ordinal);

    /// <summary>
    /// Copies by serializing and parsing again, so the copy is also checked by Parse and throws if
    /// the configuration breaks its rules.
    /// </summary>
    public ControllerConfiguration DeepCopy() => ControllerConfigurationJson.Parse(ControllerConfigurationJson.Serialize(this));
}

public static class ControllerConfigurationJson
{
    /// <summary>
    /// Uses camelCase names, writes enums as camelCase strings and leaves out null properties such
    /// as a missing Extra.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(ControllerConfiguration configuration) => JsonSerializer.Serialize(configuration, Options);

    public static ControllerConfiguration Parse(string json)
    {
        var configuration = JsonSerializer.Deserialize<ControllerConfiguration>(json, Options) ??
            throw new InvalidDataException("The controller settings are empty.");
        if (configuration.SchemaVersion is < 1 or > ControllerConfiguration.CurrentSchema)
            throw new InvalidDataException("These controller settings come from a newer launcher.");
        // Counts profiles with a null DeviceKey: zero and two both fail.
        var defaults = configuration.Profiles.Count(profile => profile.DeviceKey is null);
        if (defaults != 1) throw new InvalidDataException("Controller settings need exactly one default profile.");
        // Profile Ids must be unique under ordinal comparison.
        if (configuration.Profiles.Select(profile => profile.Id).Distinct(StringComparer.Ordinal).Count() != configuration.Profiles.Count)
            throw new InvalidDataException("Duplicate controller profile.");
        return configuration;
    }
}

public sealed class ControllerConfigurationStore(string path)
{
    private readonly Core.NativeFileStore file = new(path);
    public string FilePath => file.FilePath;

    public (ControllerConfiguration? Configuration, string Revision) Read()
    {
        var (bytes, revision) = file.Read();
        // Null bytes mean there is nothing to load; the revision is still returned to the caller.
        if (bytes is null) return (null, revision);
        // A UTF-8 byte order mark takes three bytes, which are skipped before decoding.
        bool byteOrderMark = bytes.AsSpan().StartsWith("\uFEFF"u8);
        var configuration = ControllerConfigurationJson.Parse(Encoding.UTF8.GetString(bytes, byteOrderMark ? 3 : 0, bytes.Length - (byteOrderMark ? 3 : 0)));
        return (configuration, revision);
    }

    public string Write(ControllerConfiguration configuration, string? expectedRevision)
    {
        var bytes = Encoding.UTF8.GetBytes(ControllerConfigurationJson.Serialize(configuration));
        file.Write(bytes, expectedRevision);
        // Returns the revision of the bytes just written, so the caller can pass it as
        // expectedRevision on its next Write.
        return Core.NativeFileStore.Revision(bytes);
    }
}

public sealed record BindingConflict(string ActionId, string ActionLabel, PadBinding Binding);
public sealed record BindingChange(string ActionId, PadBinding? Old, PadBinding New, BindingConflict? Conflict, string? DisplacedTo);
public static class BindingEditor
{
    public static IReadOnlyList<BindingConflict> FindConflicts(ControllerProfile profile, IReadOnlyList<InputActionDefinition> actions, string actionId, PadBinding binding)
    {
        // Throws if actionId is unknown, because First is used here instead of FirstOrDefault.
        var action = actions.First(value => value.Id == actionId);
        // Only actions in the same Context count as conflicts; the same binding in different
        // contexts is allowed.
        return [.. actions.Where(other => other.Id != actionId && other.Context == action.Context)
            .SelectMany(other => profile.BindingsFor(other.Id).Where(existing => existing == binding).Select(existing => new BindingConflict(other.Id, other.Label, existing)))];
    }

    public static IReadOnlyList<(string First, string Second, PadBinding Binding)> AllConflicts(ControllerProfile profile, IReadOnlyList<InputActionDefinition> actions)
    {
        var result = new List<(string, string, PadBinding)>();
        // Each pair is visited once with i below j, and Intersect reports a shared binding only
        // once per pair.
        for (var i = 0; i < actions.Count; i++)
            for (var j = i + 1; j < actions.Count; j++)
                if (actions[i].Context == actions[j].Context)
                    foreach (var binding in profile.BindingsFor(actions[i].Id).Intersect(profile.BindingsFor(actions[j].Id)))
                        result.Add((actions[i].Id, actions[j].Id, binding));
        return result;
    }

    public static (ControllerProfile Profile, BindingChange Change) Assign(ControllerProfile profile, IReadOnlyList<InputActionDefinition> actions, string actionId, PadBinding binding, int slot, ConflictPolicy policy, ControllerCapabilities? capabilities = null)
    {
        var action = actions.FirstOrDefault(value => value.Id == actionId) ?? throw new ArgumentException("Unknown action.", nameof(actionId));
        if (binding.Modifier is not null && !action.AllowChord) throw new InvalidOperationException($"{action.Label} cannot use a button combination.");
        if (capabilities is not null && (!capabilities.Has(binding.Control) || binding.Modifier is { } modifier && !capabilities.Has(modifier)))
            throw new InvalidOperationException("This controller does not have that control.");
        if (slot < 0 || slot >= action.MaximumBindings) throw new ArgumentOutOfRangeException(nameof(slot));

        var bindings = Copy(profile.Bindings);
        if (!bindings.TryGetValue(actionId, out var current)) current = bindings[actionId] = [];
        var old = slot < current.Count ? PadBinding.Parse(current[slot]) : null;
        // Placing the binding a slot already holds returns the original profile unchanged, with no
        // conflict.
        if (old == binding) return (profile, new(actionId, old, binding, null, null));
        // Only the first conflict is handled, and it is looked up in the original profile, not in
        // the copy.
        var conflict = FindConflicts(profile, actions, actionId, binding).FirstOrDefault();
        string? displaced = null;
        // With Swap, the other action takes the old binding into the freed slot, but only if that
        // slot had an old binding and the other action does not already hold it. Otherwise the
        // clashing binding is removed. For example, if Jump moves from A to B and Crouch holds B,
        // Crouch ends up with A.
        if (conflict is not null && policy != ConflictPolicy.Allow)
        {
            var otherList = bindings[conflict.ActionId];
            var otherSlot = otherList.IndexOf(conflict.Binding.ToString());
            if (policy == ConflictPolicy.Swap && old is not null && !otherList.Contains(old.ToString()))
            { otherList[otherSlot] = old.ToString(); displaced = old.ToString(); }
            else otherList.RemoveAt(otherSlot);
        }
        // Removes the binding from any other slot of this action first. This can shift the slots:
        // in [A, B, C], putting B in slot 2 gives [A, C], and then B is appended, giving [A, C,
        // B].
        current.Remove(binding.ToString());
        if (slot < current.Count) current[slot] = binding.ToString(); else current.Add(binding.ToString());
        return (profile with { Bindings = bindings }, new(actionId, old, binding, conflict, displaced));
    }

    public static ControllerProfile Clear(ControllerProfile profile, string actionId, int slot)
    {
        var bindings = Copy(profile.Bindings);
        // An unknown action or a slot past the end leaves the bindings as they were, but a new
        // profile record is still returned.
        if (bindings.TryGetValue(actionId, out var list) && slot < list.Count) list.RemoveAt(slot);
        return profile with { Bindings = bindings };
    }

    public static ControllerProfile RestoreDefault(ControllerProfile profile, InputActionDefinition action)
    {
        var bindings = Copy(profile.Bindings);
        // Replaces every slot of this one action with its defaults, without checking for conflicts
        // with other actions.
        bindings[action.Id] = [.. action.Defaults.Select(value => value.ToString())];
        return profile with { Bindings = bindings };
    }

    public static ControllerProfile RestoreAll(ControllerProfile profile, IReadOnlyList<InputActionDefinition> actions) =>
        profile with { Bindings = ControllerConfiguration.Defaults(actions), LeftStick = new(), RightStick = new(), SwapSticks = false, Triggers = new(), Vibration = new() };
    public static IReadOnlyList<(InputActionDefinition Action, PadBinding Binding)> ActionsOn(ControllerProfile profile, IReadOnlyList<InputActionDefinition> actions, PhysicalControl control) =>
        [.. actions.SelectMany(action => profile.BindingsFor(action.Id).Where(binding => binding.Control == control).Select(binding => (action, binding)))];

    /// <summary>
    /// Collects readable messages instead of throwing, so all problems can be shown at once.
    /// </summary>
    public static IReadOnlyList<string> Validate(ControllerProfile profile, IReadOnlyList<InputActionDefinition> actions)
    {
        var problems = new List<string>();
        problems.AddRange(profile.LeftStick.Validate("Left stick"));
        problems.AddRange(profile.RightStick.Validate("Right stick"));
        problems.AddRange(profile.Triggers.Validate("Triggers"));
        if (profile.Vibration.Strength is < 0 or > 100) problems.Add("Vibration strength must be 0–100%.");
        foreach (var action in actions)
        {
            IReadOnlyList<PadBinding> bindings;
            // A stored binding that cannot be parsed is reported under its action, and the count
            // checks for that action are skipped.
            try { bindings = profile.BindingsFor(action.Id); }
            catch (FormatException exception) { problems.Add($"{action.Label}: {exception.Message}"); continue; }
            if (action.Required && bindings.Count == 0) problems.Add($"{action.Label} needs a controller binding.");
            if (bindings.Count > action.MaximumBindings) problems.Add($"{action.Label} has too many bindings.");
            if (!action.AllowChord && bindings.Any(binding => binding.Modifier is not null)) problems.Add($"{action.Label} cannot use a button combination.");
        }
        return problems;
    }

    /// <summary>
    /// Copies each list as well as the dictionary, so edits to the copy never reach the source
    /// profile.
    /// </summary>
    private static Dictionary<string, List<string>> Copy(Dictionary<string, List<string>> source) =>
        source.ToDictionary(pair => pair.Key, pair => pair.Value.ToList(), StringComparer.Ordinal);
}
