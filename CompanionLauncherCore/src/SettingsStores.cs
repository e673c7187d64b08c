using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>
/// One file with a revision: the SHA-256 of its bytes, or "missing". A write names the revision it
/// was based on and is refused when the file has changed since; it replaces the file atomically.
/// </summary>
public sealed class NativeFileStore(string path)
{
    public string FilePath { get; } = Path.GetFullPath(path);

    /// <summary>
    /// Any existing file, even an empty one, gets a hash revision; only an absent file is
    /// "missing".
    /// </summary>
    public static string Revision(byte[]? bytes) =>
        bytes is null ? "missing" : Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public (byte[]? Bytes, string Revision) Read()
    {
        var bytes = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
        return (bytes, Revision(bytes));
    }

    public (IniDocument? Document, string Revision) ReadIni()
    {
        var (bytes, revision) = Read();
        return (bytes is null ? null : IniDocument.FromBytes(bytes), revision);
    }

    /// <summary>A null <paramref name="expectedRevision"/> writes without the conflict check.</summary>
    public void Write(byte[] bytes, string? expectedRevision)
    {
        // Passing "missing" requires the file to still be absent.
        if (expectedRevision is not null && Read().Revision != expectedRevision)
            throw new SettingsConflictException();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The temporary file shares the target's directory, so the replace or move stays on one
        // volume.
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            // File.Replace needs an existing destination, hence Move for a new file; the null
            // keeps no backup copy.
            if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null);
            else File.Move(temporary, FilePath);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

/// <summary>A profile's settings.json: one JSON object of stored values, nothing filled in.</summary>
public sealed class JsonSettingsStore(string path)
{
    private static readonly JsonDocumentOptions Options = new() { MaxDepth = 64 };

    private readonly NativeFileStore file = new(path);

    public string FilePath => file.FilePath;

    /// <summary>Parses from a stream: under Mono, System.Text.Json's span overloads are not callable from here.</summary>
    public static JsonDocument ReadJsonDocument(string path)
    {
        using var stream = File.OpenRead(path);
        return JsonDocument.Parse(stream, Options);
    }

    public SettingsSnapshot Read()
    {
        var (bytes, revision) = file.Read();
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // An absent file gives no values and the revision "missing".
        if (bytes is null) return new SettingsSnapshot(values, revision);
        using var document = JsonDocument.Parse(new MemoryStream(bytes), Options);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"{FilePath} does not hold a JSON object.");
        // Clone is needed because the document is disposed when Read returns.
        foreach (var property in document.RootElement.EnumerateObject())
            values[property.Name] = property.Value.Clone();
        return new SettingsSnapshot(values, revision);
    }

    public void Write(IReadOnlyDictionary<string, JsonElement> values, string? expectedRevision) =>
        file.Write(JsonSerializer.SerializeToUtf8Bytes(
            values.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value),
            new JsonSerializerOptions { WriteIndented = true }), expectedRevision);
}

/// <summary>
/// An INI file kept line by line, so untouched lines, comments, line endings and a byte order mark
/// are written back as they were. Section and key names match case-insensitively.
/// </summary>
public sealed class IniDocument
{
    private readonly List<string> lines = [];
    private readonly List<string> endings = [];
    private bool byteOrderMark;

    public static IniDocument FromBytes(byte[] bytes)
    {
        // The BOM is the three bytes EF BB BF; they are stripped before decoding and put back by
        // ToBytes.
        var document = new IniDocument { byteOrderMark = bytes.AsSpan().StartsWith("\uFEFF"u8) };
        // This encoding throws on invalid UTF-8, so such a file cannot be loaded.
        var text = new UTF8Encoding(false, true).GetString(bytes, document.byteOrderMark ? 3 : 0, bytes.Length - (document.byteOrderMark ? 3 : 0));
        var start = 0;
        while (start < text.Length)
        {
            var end = text.IndexOfAny(['\r', '\n'], start);
            if (end < 0) { document.Add(text[start..], ""); break; }
            // Example: "a\r\nb\nc" gives lines a, b and c with endings "\r\n", "\n" and "". A lone
            // '\r' also ends a line.
            var ending = text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? "\r\n" : text[end].ToString();
            document.Add(text[start..end], ending);
            start = end + ending.Length;
        }
        return document;
    }

    private void Add(string line, string ending)
    {
        lines.Add(line);
        endings.Add(ending);
    }

    /// <summary>The raw text after '=', trimmed, inline comment included; null when absent.</summary>
    public string? Get(string section, string key)
    {
        var index = Find(section, key);
        // Example: "volume = 5 ; loud" gives "5 ; loud".
        return index < 0 ? null : lines[index][(lines[index].IndexOf('=') + 1)..].Trim();
    }

    public void Set(string section, string key, string value)
    {
        var index = Find(section, key);
        if (index >= 0)
        {
            var line = lines[index];
            var equals = line.IndexOf('=') + 1;
            // Spacing after '=' is kept: "key =  old" becomes "key =  new". The old value and any
            // inline comment are both replaced.
            var spaces = line.Length - equals - line[equals..].TrimStart().Length;
            lines[index] = line[..(equals + spaces)] + value;
            return;
        }
        // New lines reuse the first ending in the file, else the platform newline.
        var newline = endings.FirstOrDefault(ending => ending.Length > 0) ?? Environment.NewLine;
        var (start, end) = SectionRange(section);
        // The empty section name always has a range, so it never takes this branch.
        if (end < 0)
        {
            // A last line without an ending gets one before the new section goes after it.
            if (lines.Count > 0 && endings[^1].Length == 0) endings[^1] = newline;
            if (lines.Count > 0 && lines[^1].Trim().Length > 0) Add("", newline);
            Add($"[{section}]", newline);
            Add($"{key}={value}", newline);
            return;
        }
        // After the section's last non-blank line.
        var at = end;
        while (at > start + 1 && lines[at - 1].Trim().Length == 0) at--;
        // When inserting at the end of a file whose last line has no ending, that line gets one.
        if (at == lines.Count && at > 0 && endings[at - 1].Length == 0) endings[at - 1] = newline;
        lines.Insert(at, $"{key}={value}");
        endings.Insert(at, newline);
    }

    public byte[] ToBytes()
    {
        var text = new StringBuilder();
        for (var index = 0; index < lines.Count; index++) text.Append(lines[index]).Append(endings[index]);
        var body = new UTF8Encoding(false).GetBytes(text.ToString());
        return byteOrderMark ? [0xEF, 0xBB, 0xBF, .. body] : body;
    }

    private static string? SectionName(string line)
    {
        var trimmed = line.Trim();
        return trimmed.StartsWith('[') && trimmed.EndsWith(']') ? trimmed[1..^1].Trim() : null;
    }

    /// <summary>The header's index (-1 for keys before any header) and the index after the section.</summary>
    private (int Start, int End) SectionRange(string section)
    {
        // -2 means not found yet; the empty name starts at -1, covering the keys before any
        // header.
        var start = section.Length == 0 ? -1 : -2;
        for (var index = 0; index < lines.Count; index++)
        {
            if (SectionName(lines[index]) is not { } name) continue;
            // Only the first section with a matching name counts; the next header ends it.
            if (start != -2) return (start, index);
            if (string.Equals(name, section, StringComparison.OrdinalIgnoreCase)) start = index;
        }
        return start == -2 ? (-1, -1) : (start, lines.Count);
    }

    private int Find(string section, string key)
    {
        var (start, end) = SectionRange(section);
        if (end < 0) return -1;
        for (var index = start + 1; index < end; index++)
        {
            var line = lines[index].TrimStart();
            var equals = line.IndexOf('=');
            // Comment lines and lines starting with '=' are skipped; the first matching key wins.
            if (equals > 0 && line[0] is not ';' and not '#'
                && string.Equals(line[..equals].Trim(), key, StringComparison.OrdinalIgnoreCase))
                return index;
        }
        return -1;
    }
}
