using System.Text.Json;

/// <summary>
/// A file attached to a release, with its size and SHA-256 hash.
/// </summary>
public sealed record UpdateAsset(string Name, Uri Url, long Size, string Sha256);

/// <summary>
/// A release as the feed describes it: its package and the checksum file for that package.
/// </summary>
public sealed record UpdateRelease(
	ReleaseVersion Version, string Tag, string Title, string Notes, UpdateAsset Zip, UpdateAsset ChecksumFile, Uri Page)
{
	/// <summary>
	/// Drops the last four characters, which assumes a ".zip" name. A name shorter than four
	/// characters throws.
	/// </summary>
	public string TopFolder => this.Zip.Name[..^4];
}

public sealed record UpdateCheck(ReleaseVersion? Current, UpdateRelease? Latest)
{
	/// <summary>
	/// An unreadable current version counts as older than any release.
	/// </summary>
	public bool IsNewer => this.Latest is not null && (this.Current is null || this.Latest.Version > this.Current);
}
