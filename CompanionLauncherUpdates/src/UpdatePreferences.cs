namespace Companion.Launcher.Updates;

using System.Text;
using System.Text.Json;

/// <summary>
/// This person's choices about updating.
///
/// Stored next to the person's other data, in <c>updates.json</c>, in the
/// place <see cref="IUpdatableGame.UpdateDataDirectory"/> says.
/// </summary>
public sealed record UpdatePreferences(bool CheckOnStart, string? SkippedVersion)
{
    /// <summary>The name on disk.</summary>
    public const string FileName = "updates.json";

    /// <summary>
    /// Read them. A missing, unreadable or malformed file gives the defaults, and a missing value
    /// its default.
    /// </summary>
    public static UpdatePreferences Load(string directory, bool defaultCheckOnStart)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, FileName)));
            var root = document.RootElement;
            return new(
                root.TryGetProperty(nameof(CheckOnStart), out var check) && check.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? check.GetBoolean() : defaultCheckOnStart,
                root.TryGetProperty(nameof(SkippedVersion), out var skipped) && skipped.ValueKind == JsonValueKind.String
                    ? skipped.GetString() : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return new(defaultCheckOnStart, null);
        }
    }

    /// <summary>Write them, atomically.</summary>
    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        // A random suffix per call keeps two saves at once from writing the same temporary file.
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new { CheckOnStart, SkippedVersion },
            new JsonSerializerOptions { WriteIndented = true }) + "\n", new UTF8Encoding(false));
        // Replacing in one move means a reader finds either the old file or the new one, never a
        // half-written one.
        File.Move(temp, path, true);
    }
}
