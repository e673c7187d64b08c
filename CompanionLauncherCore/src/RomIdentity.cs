/*
 * Identifies a ROM dump by hashing its contents after an optional copier or format header. Compute
 * resolves the path and rejects missing, empty, oversized and archived files. It then strips the
 * header that HeaderLength finds and reports the CRC-32, MD5, SHA-1 and SHA-256 of the remaining
 * data. Verify matches that SHA-256 against a list of expected dumps.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Companion.Launcher.Core;

public sealed record RomIdentityResult(
    string Path,
    long FileSize,
    int HeaderBytes,
    long DataSize,
    string Crc32,
    string Md5,
    string Sha1,
    string Sha256);

public sealed record RomExpectation(string Title, string Sha256, long? DataSize = null);

public static class RomIdentity
{
    /// <summary>
    /// 64 MiB, that is 64 × 1,048,576 = 67,108,864 bytes.
    /// </summary>
    public const long DefaultMaximumBytes = 64L << 20;
    /// <summary>
    /// Lookup table for the reflected CRC-32 with polynomial 0xedb88320, with one entry per byte
    /// value, used by Crc32.
    /// </summary>
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(static index =>
    {
        uint value = (uint)index;
        for (var bit = 0; bit < 8; bit++) value = (value & 1) != 0 ? 0xedb88320 ^ (value >> 1) : value >> 1;
        return value;
    }).ToArray();

    public static RomIdentityResult Compute(string path, CopierHeaderRule rule = CopierHeaderRule.None, long maximumBytes = DefaultMaximumBytes)
    {
        path = System.IO.Path.GetFullPath(path);
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("The ROM file was not found.", path);
        if (file.Length == 0) throw new InvalidDataException("The ROM file is empty.");
        if (file.Length > maximumBytes) throw new InvalidDataException("The file is too large to be a ROM for this game.");
        // The whole file is read at once, and archive detection, header detection and every hash
        // work on this one buffer.
        var bytes = File.ReadAllBytes(path);
        if (ArchiveKind(bytes) is { } archive) throw new InvalidDataException($"This is a {archive} archive. Extract the ROM first and choose the extracted file.");
        var header = HeaderLength(bytes, rule);
        var data = bytes.AsSpan(header);
        return new RomIdentityResult(
            path,
            bytes.Length,
            header,
            data.Length,
            Crc32(data).ToString("x8"),
            Hex(MD5.HashData(data)),
            Hex(SHA1.HashData(data)),
            Hex(SHA256.HashData(data)));
    }

    public static (RomIdentityResult Identity, RomExpectation Matched) Verify(
        string path,
        CopierHeaderRule rule,
        IReadOnlyList<RomExpectation> expected)
    {
        if (expected.Count == 0) throw new ArgumentException("At least one expected ROM is required.", nameof(expected));
        var identity = Compute(path, rule);
        // The first expectation whose SHA-256 matches, ignoring case, wins. A null DataSize
        // accepts any header-stripped size; otherwise the sizes must also be equal.
        var match = expected.FirstOrDefault(value =>
            string.Equals(value.Sha256, identity.Sha256, StringComparison.OrdinalIgnoreCase) &&
            (value.DataSize is null || value.DataSize == identity.DataSize));
        return match is null
            ? throw new InvalidDataException(
                $"This ROM does not match {string.Join(" or ", expected.Select(value => value.Title))}. " +
                $"Its SHA-256 is {identity.Sha256}. Use a clean, unpatched dump.")
            : (identity, match);
    }

    /// <summary>
    /// Decides from the file size, or for iNES from the leading signature. For example, a Snes512
    /// file of 1,049,088 bytes leaves 512 after division by 8192, so 512 bytes are skipped, while
    /// exactly 1,048,576 bytes gives 0.
    /// </summary>
    public static int HeaderLength(ReadOnlySpan<byte> bytes, CopierHeaderRule rule) => rule switch
    {
        CopierHeaderRule.Snes512 when bytes.Length % 8192 == 512 => 512,
        CopierHeaderRule.PcEngine512 when bytes.Length % (1024 * 128) == 512 => 512,
        CopierHeaderRule.Ines16 when bytes.Length > 16 && bytes.StartsWith("NES\x1a"u8) => 16,
        _ => 0,
    };

    public static string? ArchiveKind(ReadOnlySpan<byte> bytes) =>
        bytes.StartsWith("PK\x03\x04"u8) ? "ZIP" :
        bytes.StartsWith(new byte[] { 0x37, 0x7a, 0xbc, 0xaf, 0x27, 0x1c }) ? "7-Zip" :
        bytes.StartsWith("Rar!"u8) ? "RAR" :
        bytes.StartsWith(new byte[] { 0x1f, 0x8b }) ? "gzip" : null;

    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Starts from all ones and complements the result at the end, as standard CRC-32 does;
        // each byte indexes the table with the low 8 bits of the running value XORed with it.
        uint value = 0xffffffff;
        // A Span view: Mono cannot index or enumerate a ReadOnlySpan compiled for netstandard2.1.
        foreach (var item in MemoryMarshal.CreateSpan(ref MemoryMarshal.GetReference(data), data.Length)) value = Table[(value ^ item) & 0xff] ^ (value >> 8);
        return ~value;
    }

    private static string Hex(byte[] value) => Convert.ToHexString(value).ToLowerInvariant();
}
