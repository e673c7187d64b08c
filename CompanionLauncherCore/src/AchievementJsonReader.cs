/*
 * Parses and checks an achievement catalog JSON file and, when it exists, a matching progress
 * file, and merges them into one snapshot of titled entries with progress and unlock times. Read
 * first validates the requested game, edition and seed IDs, then checks each document's exact
 * field set, schema version and namespace before reading any values. Catalog entries are collected
 * by ID with zero progress, and valid progress records then overwrite the matching entries. Every
 * malformed, oversized, mismatched or duplicate value throws InvalidDataException rather than
 * being skipped, except progress records whose ID is absent from the catalog.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Companion.Launcher.Core;

[Obsolete("Companion Achievements are retired. New games use RetroAchievements (Companion.Launcher.RetroAchievements). Kept only so released 0.x adapters still compile.")]
public static partial class AchievementJsonReader
{
    /// <summary>
    /// Allows 1 to 80 characters of lowercase letters, digits, dot, underscore and hyphen; \z
    /// anchors at the true end, so a trailing newline that $ would accept is rejected.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9._-]{1,80}\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();

    public static AchievementSnapshot Read(
        string catalogPath,
        string? progressPath,
        string gameId,
        string editionId,
        string? seedId = null)
    {
        ValidateNamespace(gameId);
        ValidateNamespace(editionId);
        if (seedId is not null)
        {
            ValidateNamespace(seedId);
        }

        // The values kept from the document are strings and numbers, so the snapshot is unaffected
        // when the document is disposed at the end of Read.
        using var catalogDocument = JsonSettingsStore.ReadJsonDocument(catalogPath);
        var catalog = catalogDocument.RootElement;
        Fields(
            catalog,
            new[] { "schemaVersion", "gameId", "editionId", "catalogVersion", "title", "achievements" });
        Version(catalog);
        Namespace(catalog, gameId, editionId);

        var title = Text(catalog.GetProperty("title"), 200);
        var achievements = catalog.GetProperty("achievements");
        // A non-array value, an empty array or 65 entries all fail here, before any entry is
        // parsed.
        if (achievements.ValueKind != JsonValueKind.Array ||
            achievements.GetArrayLength() is < 1 or > 64)
        {
            throw new InvalidDataException("Catalog must contain 1-64 achievements.");
        }

        var entries = new Dictionary<string, AchievementEntry>(StringComparer.Ordinal);
        foreach (var element in achievements.EnumerateArray())
        {
            Fields(
                element,
                required: new[] { "id", "title", "description", "event", "rule", "target" },
                optional: new[] { "icon" });
            var id = Id(element.GetProperty("id"));
            // The event ID is only checked for format and is not stored in the entry.
            _ = Id(element.GetProperty("event"));
            var rule = element.GetProperty("rule").GetString();
            if (rule is not ("counter" or "milestone"))
            {
                throw new InvalidDataException("Unsupported achievement rule.");
            }

            // Capping at uint.MaxValue makes the later cast to uint lossless.
            var target = Number(element.GetProperty("target"), uint.MaxValue);
            if (target == 0)
            {
                throw new InvalidDataException("Achievement target must be positive.");
            }

            if (element.TryGetProperty("icon", out var icon))
            {
                var path = Text(icon, 240);
                // Rejects absolute paths, backslashes, colons and empty or dot segments; for
                // example "a//b.png", "icons/" and "../x.png" all fail.
                if (path.StartsWith('/') ||
                    path.Contains('\\') ||
                    path.Contains(':') ||
                    path.Split('/').Any(part => part is "" or "." or ".."))
                {
                    throw new InvalidDataException("Achievement icon must be a safe relative path.");
                }
            }

            // Each entry starts with zero progress and zero unlock time, which is what it keeps if
            // no progress record names it.
            if (!entries.TryAdd(
                    id,
                    new AchievementEntry(
                        id,
                        Text(element.GetProperty("title"), 200),
                        Text(element.GetProperty("description"), 2000),
                        (uint)target,
                        0,
                        0)))
            {
                throw new InvalidDataException("Duplicate achievement ID.");
            }
        }

        // A null path or a missing file both yield a catalog-only snapshot with no progress.
        if (progressPath is not null && File.Exists(progressPath))
        {
            using var progressDocument = JsonSettingsStore.ReadJsonDocument(progressPath);
            var progress = progressDocument.RootElement;
            Fields(
                progress,
                new[] { "schemaVersion", "gameId", "editionId", "seedId", "catalogVersion", "achievements" });
            Version(progress);
            Namespace(progress, gameId, editionId);
            var rawSeed = progress.GetProperty("seedId");
            var progressSeed = rawSeed.ValueKind == JsonValueKind.Null
                ? null
                : NamespaceId(rawSeed);
            if (seedId is not null)
            {
                ValidateNamespace(seedId);
            }

            // A null seed in the file matches only a null requested seed, so a seeded request
            // against unseeded progress also throws.
            if (!string.Equals(progressSeed, seedId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Achievement progress belongs to a different seed.");
            }

            var values = progress.GetProperty("achievements");
            if (values.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("Achievement progress must contain an array.");
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in values.EnumerateArray())
            {
                Fields(element, new[] { "id", "progress", "unlockedAt" });
                var id = Id(element.GetProperty("id"));
                if (!seen.Add(id))
                {
                    throw new InvalidDataException("Duplicate achievement progress ID.");
                }

                // Unknown IDs are skipped, but only after the duplicate check, so a repeated
                // unknown ID still throws.
                if (!entries.TryGetValue(id, out var definition))
                {
                    continue;
                }

                // Progress is capped at the entry's target, so a value above the target throws
                // instead of being clamped.
                var current = Number(element.GetProperty("progress"), definition.Target);
                var unlocked = Number(element.GetProperty("unlockedAt"), long.MaxValue);
                // Enforces that an entry is complete exactly when it has a nonzero unlock time:
                // with target 5, progress 5 and unlockedAt 0 throws, as does progress 3 with a
                // nonzero unlockedAt.
                if ((current == definition.Target) != (unlocked != 0))
                {
                    throw new InvalidDataException("Achievement progress and unlock time disagree.");
                }

                entries[id] = definition with { Progress = (uint)current, UnlockedAt = unlocked };
            }
        }

        return new AchievementSnapshot(title, entries.Values.ToArray());
    }

    /// <summary>
    /// schemaVersion must be exactly 1, while any nonzero catalogVersion is accepted.
    /// </summary>
    private static void Version(JsonElement root)
    {
        if (Number(root.GetProperty("schemaVersion"), uint.MaxValue) != 1 ||
            Number(root.GetProperty("catalogVersion"), uint.MaxValue) == 0)
        {
            throw new InvalidDataException("Unsupported achievement schema or catalog version.");
        }
    }

    private static void Namespace(JsonElement root, string gameId, string editionId)
    {
        if (NamespaceId(root.GetProperty("gameId")) != gameId ||
            NamespaceId(root.GetProperty("editionId")) != editionId)
        {
            throw new InvalidDataException("Achievements belong to a different game or edition.");
        }
    }

    /// <summary>
    /// Applies both the identifier format and the reserved-name checks to an ID read from JSON.
    /// </summary>
    private static string NamespaceId(JsonElement value)
    {
        var id = Id(value);
        ValidateNamespace(id);
        return id;
    }

    private static void ValidateNamespace(string id)
    {
        // The first dot-separated segment is upper-cased because the pattern only admits
        // lowercase, so "con.extra" yields "CON" and is rejected.
        var device = id.Split('.', StringSplitOptions.None)[0].ToUpperInvariant();
        // Besides the pattern, this rejects "." and "..", any trailing dot, and the names Windows
        // reserves for devices, where COM and LPT are rejected only with a digit 1 to 9, so "com1"
        // fails and "com0" passes.
        if (!IdPattern().IsMatch(id) ||
            id is "." or ".." ||
            id.EndsWith('.') ||
            device is "CON" or "PRN" or "AUX" or "NUL" ||
            (device.Length == 4 &&
                (device.StartsWith("COM", StringComparison.Ordinal) ||
                device.StartsWith("LPT", StringComparison.Ordinal)) &&
                device[3] is >= '1' and <= '9'))
        {
            throw new InvalidDataException("Unsafe achievement namespace.");
        }
    }

    private static string Id(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String || !IdPattern().IsMatch(value.GetString()!))
        {
            throw new InvalidDataException("Invalid achievement identifier.");
        }

        return value.GetString()!;
    }

    /// <summary>
    /// Returns the string only if it is non-empty, free of NUL characters, made of properly paired
    /// UTF-16 surrogates and no longer than the given number of code points.
    /// </summary>
    private static string Text(JsonElement value, int maximum)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Invalid achievement text.");
        }

        var text = value.GetString()!;
        if (string.IsNullOrEmpty(text) || text.Contains('\0'))
        {
            throw new InvalidDataException("Invalid achievement text.");
        }

        // The index is advanced past each valid high/low pair, so any low surrogate reached here
        // on its own is unpaired.
        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]))
            {
                if (++index >= text.Length || !char.IsLowSurrogate(text[index]))
                {
                    throw new InvalidDataException("Invalid Unicode in achievement text.");
                }
            }
            else if (char.IsLowSurrogate(text[index]))
            {
                throw new InvalidDataException("Invalid Unicode in achievement text.");
            }
        }

        // Counts runes rather than chars, so a surrogate pair such as an emoji counts as one
        // toward the limit.
        if (text.EnumerateRunes().Count() > maximum)
        {
            throw new InvalidDataException("Achievement text exceeds its size limit.");
        }

        return text;
    }

    /// <summary>
    /// Negative, fractional or non-numeric values fail TryGetUInt64 or the kind check, and values
    /// above the given maximum are rejected too.
    /// </summary>
    private static ulong Number(JsonElement value, ulong maximum)
    {
        if (value.ValueKind != JsonValueKind.Number ||
            !value.TryGetUInt64(out var number) ||
            number > maximum)
        {
            throw new InvalidDataException("Invalid achievement number.");
        }

        return number;
    }

    /// <summary>
    /// Requires an object whose property names are all from the required or optional lists, each
    /// appearing once, and every required name present.
    /// </summary>
    private static void Fields(
        JsonElement value,
        IReadOnlyCollection<string> required,
        IReadOnlyCollection<string>? optional = null)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Achievement data must contain objects.");
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // JsonDocument keeps repeated property names, so this set is what rejects a name given
            // twice.
            if (!seen.Add(property.Name) ||
                (!required.Contains(property.Name) &&
                (optional is null || !optional.Contains(property.Name))))
            {
                throw new InvalidDataException("Duplicate or unsupported achievement field.");
            }
        }
        if (required.Any(field => !seen.Contains(field)))
        {
            throw new InvalidDataException("Missing achievement field.");
        }
    }
}
