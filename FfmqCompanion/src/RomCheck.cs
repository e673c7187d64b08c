using Companion.Launcher.Core;

/// <summary>
/// The kind of cartridge the launcher accepts.
/// </summary>
public static partial class RomCheck
{
    public enum Kind { Missing, Rev1, V10, Other, Unreadable }

    public const string FileName = "Final Fantasy - Mystic Quest (USA) (Rev 1).sfc";
    public const string Rev1Sha256 = "f71817f55febd32fd1dce617a326a77b6b062dd0d4058ecd289f64af1b7a1d05";
    public const string Rev1Crc32 = "2c52c792";
    public const string Rev1Md5 = "f7faeae5a847c098d677070920769ca2";
    /// <summary>
    /// 524_288 bytes is 512 × 1024, a 512 KiB image.
    /// </summary>
    public const long Rev1Size = 524_288;
    public const string V10Sha256 = "6151389f33ce2e53db3cd99592440c0020f5f4668f581ce3bd615bc92077f255";
    public const int RetroAchievementsGameId = 909;

    /// <summary>
    /// One remembered path with its result; Gate is the object locked around it.
    /// </summary>
    private static (string Path, Result Result)? cache;
    private static readonly object Gate = new();

    public sealed record Result(Kind Kind, string Message, RomIdentityResult Identity);

    /// <summary>
    /// Hashes the file past any SNES copier header. Identity is null for Missing and Unreadable.
    /// </summary>
    public static Result Check(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new Result(Kind.Missing, string.IsNullOrWhiteSpace(path)
                ? $"Choose your own {FileName} on the Game page."
                : $"There is no ROM at {path}. Choose your own {FileName} on the Game page.", null);
        }

        try
        {
            // The path with the file's size and write time, so a file replaced at the same path is checked again.
            var file = new FileInfo(path);
            string key = $"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
            lock (Gate)
            {
                if (cache is { } hit && hit.Path == key) return hit.Result;
            }

            var identity = RomIdentity.Compute(path, CopierHeaderRule.Snes512);
            var result = identity.Sha256 == Rev1Sha256
                ? new Result(Kind.Rev1, "Your ROM is Final Fantasy - Mystic Quest (USA) (Rev 1), the one this port needs.", identity)
                : identity.Sha256 == V10Sha256
                    ? new Result(Kind.V10, "This is the first 1992 printing (v1.0) of Final Fantasy - Mystic Quest, which does not work with this port. Use the (USA) (Rev 1) ROM.", identity)
                    : new Result(Kind.Other, $"This file is not Final Fantasy - Mystic Quest (USA) (Rev 1). Its SHA-256 is {identity.Sha256}. Use a clean, unpatched dump.", identity);
            lock (Gate)
            {
                cache = (key, result);
            }
            return result;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Not remembered, so the next check reads the file again.
            return new Result(Kind.Unreadable, "Cannot read your ROM: " + error.Message, null);
        }
    }
}
