/*
 * Parses semantic version strings and orders them the way semver 2.0 precedence does. TryParse
 * validates the text with one anchored regex and splits any pre-release part into dot-separated
 * identifiers, and Parse is the throwing form of it. CompareTo is the single ordering rule.
 * Equality, the comparison operators and the hash all go through CompareTo or ToString, so any two
 * values that compare equal also format and hash the same.
 */
using System.Text.RegularExpressions;

namespace Companion.Launcher.Updates;

/// <summary>
/// A release version. A leading v is accepted and build metadata is ignored. Ordering follows semver 2.0:
/// a pre-release sorts below the release it precedes, and identifiers that are all digits compare as numbers.
/// </summary>
public sealed class ReleaseVersion : IComparable<ReleaseVersion>, IEquatable<ReleaseVersion>
{
	/// <summary>
	/// Groups 1 to 3 are the core numbers and group 4 is the pre-release. The build part after + is
	/// matched but not captured, so it is dropped. Each identifier needs at least one character, so
	/// Split never yields an empty one.
	/// </summary>
	private static readonly Regex Pattern = new(
		@"^v?(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z.-]+)?$",
		RegexOptions.CultureInvariant);

	public int Major { get; }
	public int Minor { get; }
	public int Patch { get; }
	public IReadOnlyList<string> Prerelease { get; }

	private ReleaseVersion(int major, int minor, int patch, string[] pre)
	{
		this.Major = major;
		this.Minor = minor;
		this.Patch = patch;
		this.Prerelease = pre;
	}

	/// <summary>
	/// On failure, version stays null. Null or whitespace input becomes an empty string, and the
	/// pattern rejects that. A core number too large for int also fails here, because int.TryParse
	/// rejects it.
	/// </summary>
	public static bool TryParse(string? text, out ReleaseVersion? version)
	{
		version = null;
		Match match = Pattern.Match(text?.Trim() ?? "");
		if (!match.Success
			|| !int.TryParse(match.Groups[1].Value, out int major)
			|| !int.TryParse(match.Groups[2].Value, out int minor)
			|| !int.TryParse(match.Groups[3].Value, out int patch))
		{
			return false;
		}
		string[] pre = match.Groups[4].Success ? match.Groups[4].Value.Split('.') : [];
		// Leading zeros are rejected for numeric identifiers (semver §9).
		if (pre.Any(id => id.Length > 1 && id[0] == '0' && id.All(char.IsAsciiDigit)))
		{
			return false;
		}
		version = new ReleaseVersion(major, minor, patch, pre);
		return true;
	}

	public static ReleaseVersion Parse(string text)
		=> TryParse(text, out ReleaseVersion? v) ? v! : throw new FormatException("Not a release version: " + text);

	/// <summary>
	/// Any version ranks above null. For example, 1.0.0-rc.10 against 1.0.0-rc.9 gives rc = rc,
	/// then 10 against 9, both numeric, and the longer one wins, so the result is 1.
	/// </summary>
	public int CompareTo(ReleaseVersion? other)
	{
		if (other is null) return 1;
		int core = this.Major != other.Major ? this.Major.CompareTo(other.Major)
			: this.Minor != other.Minor ? this.Minor.CompareTo(other.Minor)
			: this.Patch.CompareTo(other.Patch);
		if (core != 0) return core;
		// No pre-release outranks one with it.
		if (this.Prerelease.Count == 0 || other.Prerelease.Count == 0)
		{
			return this.Prerelease.Count == other.Prerelease.Count ? 0 : this.Prerelease.Count == 0 ? 1 : -1;
		}
		for (int i = 0; i < Math.Min(this.Prerelease.Count, other.Prerelease.Count); i++)
		{
			string a = this.Prerelease[i], b = other.Prerelease[i];
			bool an = a.All(char.IsAsciiDigit), bn = b.All(char.IsAsciiDigit);
			// Numeric identifiers compare by length first, which is correct only because TryParse
			// rejects leading zeros. A numeric identifier always sorts below an alphanumeric one.
			int c = an && bn ? a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b)
				: an ? -1 : bn ? 1 : string.CompareOrdinal(a, b);
			if (c != 0) return Math.Sign(c);
		}
		// If every shared identifier is equal, the longer list wins: 1.0.0-a.1 is greater than
		// 1.0.0-a.
		return this.Prerelease.Count.CompareTo(other.Prerelease.Count);
	}

	public bool Equals(ReleaseVersion? other) => this.CompareTo(other) == 0;
	public override bool Equals(object? obj) => obj is ReleaseVersion v && this.Equals(v);
	/// <summary>
	/// ToString leaves out build metadata, and so does CompareTo, so values that are equal hash
	/// alike.
	/// </summary>
	public override int GetHashCode() => this.ToString().GetHashCode();
	public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}" + (this.Prerelease.Count == 0 ? "" : "-" + string.Join('.', this.Prerelease));
	// For display only; ordering still uses the full Prerelease.
	public string ShortLabel => this.Prerelease.Count == 2 && this.Prerelease[1].All(char.IsAsciiDigit)
		? this.Prerelease[0] + " " + this.Prerelease[1]
		: this.ToString();

	public static bool operator >(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) > 0;
	public static bool operator <(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) < 0;
	public static bool operator >=(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) >= 0;
	public static bool operator <=(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) <= 0;
}
