namespace Companion.Launcher.Core;

/// <summary>Save transfer is a per-profile extension: numbered, rotated backups and file import/export live in the UI today, so only profiles that can name their own save paths opt in.</summary>
public interface IGameSaves
{
    IReadOnlyList<string> SaveSources(ProfileDescriptor profile);

    string BackupDirectory(ProfileDescriptor profile);

    /// <summary>
    /// Profiles override these only to change the ten kept backups or the backup before play.
    /// </summary>
    int KeepBackups => 10;

    bool BackupBeforePlay => true;
}
