using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>Reusable option editors; the core only hosts files and applies staged values.</summary>
public interface IDraftExtension
{
    string Name { get; }

    bool HasChanges { get; }

    IReadOnlyList<string> Validate();

    void Apply();

    void Reload();

    /// <summary>
    /// The default does nothing, so editors that ignore profile switches need not implement this.
    /// </summary>
    void ProfileChanged(ProfileDescriptor profile)
    {
    }
}

public static class OptionValue
{
    /// <summary>
    /// Null options mean default serializer settings, so property names keep their declared casing.
    /// </summary>
    public static JsonElement From<T>(T value) => JsonSerializer.SerializeToElement(value, (JsonSerializerOptions?)null);
}

/// <summary>A named, reviewable set of values a profile knows how to apply.</summary>
public sealed record OptionPreset(
    string Id,
    string Title,
    string Description,
    IReadOnlyDictionary<string, JsonElement> Values);
