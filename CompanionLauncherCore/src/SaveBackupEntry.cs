/*
 * Describes one save backup, including whether it was made automatically.
 */
namespace Companion.Launcher.Core;

public sealed record SaveBackupEntry(
    string Path,
    string Name,
    DateTimeOffset Created,
    bool Automatic,
    long Size,
    int FileCount);
