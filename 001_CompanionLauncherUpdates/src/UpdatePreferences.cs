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
