/*
 * Checks a game's option values against its option definitions, and checks the definitions and
 * profiles themselves. Validate collects every problem as a message, so an empty list means the
 * values pass. ValidationDefinition instead throws ArgumentException at the first fault. Both rely
 * on ValidateValue, so a default value is held to exactly the rules a user-entered value is.
 */
using System.Text.Json;

namespace Companion.Launcher.Core;

public static class OptionValidation
{
    /// <summary>
    /// Walks the definition's options, not the supplied keys, so any extra key in values is
    /// ignored. A missing option gets a "required" message and skips the value check.
    /// </summary>
    public static IReadOnlyList<string> Validate(
        GameDefinition definition,
        IReadOnlyDictionary<string, JsonElement> values)
    {
        List<string> problems = [];
        foreach (var option in definition.Options)
        {
            if (!values.TryGetValue(option.Id, out var value))
            {
                problems.Add($"{option.Label}: a value is required.");
                continue;
            }
            var problem = ValidateValue(option, value);
            if (problem is not null)
                problems.Add(problem);
        }
        return problems;
    }

    /// <summary>
    /// Returns null when the value fits its kind, otherwise a message. An Integer must be a JSON
    /// number that fits Int32, so 3.5 fails TryGetInt32, and its bounds are inclusive. A Choice
    /// must equal one choice value exactly, case included.
    /// </summary>
    public static string? ValidateValue(OptionDefinition option, JsonElement value)
    {
        var valid = option.Kind switch
        {
            OptionKind.Boolean => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            OptionKind.Integer => value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var number)
                && (option.Minimum is null || number >= option.Minimum.Value)
                && (option.Maximum is null || number <= option.Maximum.Value),
            OptionKind.Choice => value.ValueKind == JsonValueKind.String
                && option.Choices is { Count: > 0 }
                && option.Choices.Any(choice => choice.Value == value.GetString()),
            // A path is a string value; whether it must be full is the game's own rule.
            OptionKind.Text or OptionKind.FilePath => value.ValueKind == JsonValueKind.String
                && (value.GetString()?.Length ?? 0) <= 16_384,
            _ => false,
        };
        // For example, an Integer option labelled Lives with Minimum 1 and no Maximum gives
        // "Lives: invalid integer value (range 1 to any)."
        return valid ? null : $"{option.Label}: invalid {option.Kind.ToString().ToLowerInvariant()} value"
            + (option.Kind == OptionKind.Integer
                ? $" (range {option.Minimum?.ToString() ?? "any"} to {option.Maximum?.ToString() ?? "any"})."
                : ".");
    }

    /// <summary>
    /// Runs the checks in order and throws at the first fault, which leaves a definition that
    /// throws here unusable.
    /// </summary>
    public static void ValidateDefinition(GameDefinition definition, IReadOnlyList<ProfileDescriptor> profiles)
    {
        Identity.Validate(definition.Id, "game ID");
        if (string.IsNullOrWhiteSpace(definition.Title) || profiles.Count == 0)
            throw new ArgumentException("Game title and at least one profile are required.");
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (var option in definition.Options)
        {
            Identity.Validate(option.Id, "option ID");
            if (!ids.Add(option.Id))
                throw new ArgumentException($"Duplicate option ID: {option.Id}");
            // The Minimum > Maximum comparison is false when either bound is null, so only a pair
            // of set bounds can fail it.
            if (string.IsNullOrWhiteSpace(option.Label)
                || string.IsNullOrWhiteSpace(option.Section)
                || option.Minimum > option.Maximum)
                throw new ArgumentException($"Invalid option definition: {option.Id}");
            if (option.Kind == OptionKind.Choice
                && (option.Choices is null || option.Choices.Count == 0
                    || option.Choices.Select(choice => choice.Value).Distinct(StringComparer.Ordinal).Count()
                    != option.Choices.Count))
                throw new ArgumentException($"Choices must be nonempty and unique: {option.Id}");
            var defaultError = ValidateValue(option, option.DefaultValue);
            if (defaultError is not null)
                throw new ArgumentException($"Invalid default. {defaultError}");
        }
        // The same set is reused for profile IDs, and it is cleared first so an option ID and a
        // profile ID may be equal.
        ids.Clear();
        foreach (var profile in profiles)
        {
            Identity.Validate(profile.Id, "profile ID");
            Identity.Validate(profile.EditionId, "edition ID");
            // A null SeedId is allowed, so only seeded profiles have their seed ID checked.
            if (profile.SeedId is not null)
                Identity.Validate(profile.SeedId, "seed ID");
            if (!ids.Add(profile.Id))
                throw new ArgumentException($"Duplicate profile ID: {profile.Id}");
        }
    }
}
