namespace Companion.Launcher.Updates;

/// <summary>
/// A game that keeps itself current through GitHub releases.
/// </summary>
public interface IUpdatableGame
{
	/// <summary>How the launcher finds releases. Required.</summary>
	UpdateSource UpdateSource { get; }

	/// <summary>
	/// Writable folder the launcher keeps its state in.
	/// </summary>
	string UpdateDataDirectory { get; }

	/// <summary>
	/// Version reported to the user and checked against the release feed.
	/// Defaults to the entry assembly's informational version.
	/// </summary>
	string CurrentVersion => UpdateEnvironment.EntryAssemblyVersion();

	/// <summary>
	/// Directory that holds the installed files. Defaults to the directory
	/// the entry assembly runs from.
	/// </summary>
	string InstallDirectory => UpdateEnvironment.ApplicationDirectory;

	/// <summary>
	/// Hook for migrating an existing install. Does nothing by default.
	/// </summary>
	void MigrateInstall(UpdateMigrationContext context) {}
}
