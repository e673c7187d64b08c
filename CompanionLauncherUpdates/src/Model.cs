using System.Reflection;
using System.Text.RegularExpressions;

namespace Companion.Launcher.Updates;

/// <summary>
/// GitHub repository the launcher checks for releases. Assets are
/// named per <see cref="AssetPatterns"/>, one zip per platform.
/// </summary>
public sealed class UpdateSource
{
	/// <summary>
	/// Token in an asset pattern that stands for the release version.
	/// </summary>
	public const string VersionPlaceholder = "{version}";

	/// <summary>
	/// The first character must be a letter or digit, followed by up to 38 letters, digits or
	/// hyphens, so 1 to 39 characters in total.
	/// </summary>
	private static readonly Regex OwnerPattern =
		new("^[A-Za-z0-9](?:[A-Za-z0-9-]{0,38})$", RegexOptions.CultureInvariant);

	private static readonly Regex RepositoryPattern =
		new("^[A-Za-z0-9._-]{1,100}$", RegexOptions.CultureInvariant);

	public UpdateSource(
		string owner,
		string repository,
		IReadOnlyDictionary<string, string> assetPatterns,
		string launcherPath)
	{
		// Null becomes an empty string so it fails the pattern with an ArgumentException instead
		// of reaching IsMatch as null.
		if (!OwnerPattern.IsMatch(owner ?? ""))
			throw new ArgumentException("Owner must be a GitHub user or organisation name.", nameof(owner));
		// "." and ".." pass the character class, so they are rejected separately because they
		// would change the path segments of FeedUri.
		if (!RepositoryPattern.IsMatch(repository ?? "") || repository == "." || repository == "..")
			throw new ArgumentException("Repository must be a GitHub repository name.", nameof(repository));

		if (assetPatterns == null || assetPatterns.Count == 0)
			throw new ArgumentException("Declare at least one platform asset pattern.", nameof(assetPatterns));
		foreach (var (platform, pattern) in assetPatterns)
		{
			if (!UpdatePlatform.IsValid(platform))
				throw new ArgumentException($"Unknown platform ID: {platform}", nameof(assetPatterns));
			// A pattern must be a bare .zip file name of at most 200 characters with the version
			// token, and separators, colons or NUL are not allowed.
			if (pattern == null
				|| !pattern.Contains(VersionPlaceholder, StringComparison.Ordinal)
				|| !pattern.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
				|| pattern.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0
				|| pattern.Length > 200)
			{
				throw new ArgumentException(
					$"Asset pattern for {platform} must be a .zip file name containing {VersionPlaceholder}.",
					nameof(assetPatterns));
			}
		}

		Owner = owner;
		Repository = repository;
		// The entries are copied into a dictionary with ordinal keys, so platform lookups are
		// case-sensitive and later edits to the caller's dictionary have no effect.
		AssetPatterns = new Dictionary<string, string>(assetPatterns, StringComparer.Ordinal);
		LauncherPath = UpdatePaths.NormaliseRelative(launcherPath, nameof(launcherPath));
	}

	/// <summary>Repository owner (GitHub account).</summary>
	public string Owner { get; }

	/// <summary>Repository name.</summary>
	public string Repository { get; }

	/// <summary>Platform identifier to asset name, with <see cref="VersionPlaceholder"/>.</summary>
	public IReadOnlyDictionary<string, string> AssetPatterns { get; }

	/// <summary>
	/// Path of the launcher, relative to the release root.
	/// </summary>
	public string LauncherPath { get; }

	/// <summary>
	/// Size budget for one download.
	/// </summary>
	public long MaxDownloadBytes { get; init; } = 2_147_483_648L;

	/// <summary>
	/// Whether the host should look for updates by default.
	/// </summary>
	public bool CheckOnStartByDefault { get; init; } = true;

	/// <summary>
	/// When true, releases published as pre-release are eligible too.
	/// </summary>
	public bool IncludePrereleases { get; init; }

	/// <summary>
	/// Endpoint used instead of the GitHub API.
	/// </summary>
	public Uri FeedOverride { get; init; }

	/// <summary>
	/// Releases endpoint.
	/// </summary>
	public Uri FeedUri => FeedOverride
		?? new Uri($"https://api.github.com/repos/{Owner}/{Repository}/releases?per_page=50");

	/// <summary>Asset name for a platform and version, or null when unsupported.</summary>
	public string AssetNameFor(string platform, ReleaseVersion version)
	{
		// Platforms without a declared pattern yield null, and callers must treat that as
		// unsupported.
		if (!AssetPatterns.TryGetValue(platform, out var pattern)) return null;
		// Every occurrence of the token is replaced, so "game-{version}.zip" gives
		// "game-1.2.0.zip" when the version prints as "1.2.0".
		return pattern.Replace(VersionPlaceholder, version.ToString(), StringComparison.Ordinal);
	}
}

public static class UpdatePlatform
{
	/// <summary>Recognised platform identifiers.</summary>
	public static readonly IReadOnlyList<string> Known =
		new[] { "windows-x64", "windows-arm64", "windows-x86", "linux-x64", "linux-arm64", "macos-x64", "macos-arm64" };

	public static bool IsValid(string platform) =>
		platform != null && Known.Contains(platform, StringComparer.Ordinal);

	/// <summary>The platform this process runs on, or null when unrecognised.</summary>
	public static string Current
	{
		get
		{
			var os = OperatingSystem.IsWindows() ? "windows"
				: OperatingSystem.IsMacOS() ? "macos"
				: OperatingSystem.IsLinux() && !OperatingSystem.IsAndroid() ? "linux"
				: null;
			// This is the OS architecture rather than the process architecture, so an x64 process
			// on Arm64 Windows reports arm64.
			var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
			{
				System.Runtime.InteropServices.Architecture.X64 => "x64",
				System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
				System.Runtime.InteropServices.Architecture.X86 => "x86",
				_ => null,
			};
			// Some combinations, such as linux-x86, are not in Known.
			return os != null && arch != null ? os + "-" + arch : null;
		}
	}
}

public static class UpdateEnvironment
{
	/// <summary>Directory this process runs from, without a trailing separator.</summary>
	public static string ApplicationDirectory =>
		Path.GetFullPath(AppContext.BaseDirectory)
			.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

	/// <summary>
	/// Version of the running application, from its assembly metadata.
	/// Returns null when the assembly carries neither version.
	/// </summary>
	public static string EntryAssemblyVersion()
	{
		var assembly = System.Reflection.Assembly.GetEntryAssembly();
		return assembly?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
			?? assembly?.GetName().Version?.ToString(3);
	}

	/// <summary>
	/// True when this product is launched by RecompLauncher rather than directly.
	/// Detected by an environment variable or by a recompdata folder in the
	/// install directory.
	/// </summary>
	public static bool IsManagedByRecompLauncher(
		string installDirectory,
		Func<string, string> environment = null)
	{
		// The lookup can be injected so the variable check can run without touching the real
		// environment.
		environment ??= Environment.GetEnvironmentVariable;
		var variable = environment("RECOMPLAUNCHER");
		// Only "1" or "true" in any case counts, and any other value falls through to the folder
		// check.
		if (variable == "1" || string.Equals(variable, "true", StringComparison.OrdinalIgnoreCase))
			return true;
		try
		{
			// A null or malformed path throws an ArgumentException subtype here, so the method
			// reports false.
			return Directory.Exists(Path.Combine(Path.GetFullPath(installDirectory), "recompdata"));
		}
		catch (Exception err) when (err is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return false;
		}
	}
}

/// <summary>A downloadable file attached to a release.</summary>
/// <param name="Name">Asset file name, verbatim.</param>
/// <param name="Url">Direct download URL.</param>
/// <param name="Size">Byte count.</param>
/// <param name="Sha256">SHA-256 hash from the release.</param>
public sealed record UpdateAsset(string Name, Uri Url, long Size, string Sha256);

/// <summary>A parsed release of the game.</summary>
/// <param name="Tag">Verbatim tag name.</param>
/// <param name="Title">Release title.</param>
/// <param name="Notes">Release description.</param>
/// <param name="Package">Game archive for the requested platform.</param>
/// <param name="ChecksumFile">Checksum file attached to the release.</param>
/// <param name="Page">Human-readable release page.</param>
public sealed record UpdateRelease(
	ReleaseVersion Version,
	string Tag,
	string Title,
	string Notes,
	UpdateAsset Package,
	UpdateAsset ChecksumFile,
	Uri Page,
	bool IsPrerelease)
{
	/// <summary>
	/// Versioned folder name for this release.
	/// </summary>
	public string FolderName => "v" + Version;
}

/// <param name="Current">
/// Installed version, or null for a first install.
/// </param>
/// <param name="Latest">Newest release, or null when there is none.</param>
public sealed record UpdateCheck(ReleaseVersion Current, UpdateRelease Latest)
{
	/// <summary>True when there is something to install.</summary>
	public bool IsNewer => Latest != null && (Current == null || Latest.Version > Current);
}

/// <summary>Coarse progress for any download or install step.</summary>
/// <param name="Phase">What is happening, e.g. "Downloading" or "Verifying".</param>
/// <param name="Done">Units completed.</param>
/// <param name="Total">Units expected, or -1 when unknown.</param>
public sealed record UpdateProgress(string Phase, long Done, long Total)
{
	/// <summary>Completion in [0, 1], or null when the total is unknown.</summary>
	public double? Fraction => Total > 0
		? Math.Clamp((double)Done / Total, 0.0, 1.0)
		: null;
}

/// <summary>What <see cref="IUpdatableGame.MigrateInstall"/> gets to carry an install across.</summary>
/// <param name="OldDirectory">The install that is running now.</param>
/// <param name="NewDirectory">The freshly unpacked release folder.</param>
/// <param name="FromVersion">Running version, or null when it could not be read.</param>
/// <param name="ToVersion">Version being installed.</param>
/// <param name="DataDirectory">The game's update data folder, outside both installs.</param>
/// <param name="Carried">Files the package carried, relative and with '/' separators.</param>
/// <param name="Step">The install's step callback, for the hook to report its own steps.</param>
public sealed record UpdateMigrationContext(
	string OldDirectory,
	string NewDirectory,
	ReleaseVersion? FromVersion,
	ReleaseVersion ToVersion,
	string DataDirectory,
	IReadOnlyList<string> Carried,
	Action<string>? Step);

public sealed class UpdateInstallOptions
{
	/// <summary>Called with the name of each step as the install reaches it.</summary>
	public Action<string>? Step { get; init; }

	/// <summary>Folders searched for shortcuts to retarget; null means <see cref="Shortcuts.DefaultDirectories"/>.</summary>
	public IReadOnlyList<string>? ShortcutDirectories { get; init; }
}

/// <summary>A release installed beside the running one.</summary>
/// <param name="Launcher">Full path of the new release's launcher.</param>
/// <param name="Shortcuts">Shortcuts now pointing at the new release.</param>
/// <param name="Warnings">Problems after the switch that did not undo it.</param>
public sealed record UpdateInstallResult(
	ReleaseVersion Version,
	string OldDirectory,
	string NewDirectory,
	string Launcher,
	IReadOnlyList<string> Carried,
	IReadOnlyList<string> Shortcuts,
	IReadOnlyList<string> Warnings);

/// <summary>An update finished on this start, reported once.</summary>
/// <param name="FromVersion">Version updated from, or "" when it was unknown.</param>
/// <param name="OldDirectory">The folder that was updated from.</param>
/// <param name="OldDirectoryExists">Whether that folder is still on disk.</param>
public sealed record UpdateFinish(string Version, string FromVersion, string OldDirectory, bool OldDirectoryExists);
