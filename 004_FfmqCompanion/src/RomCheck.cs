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
}
