namespace Companion.Launcher.Updates;

/// <summary>
/// Release-relative paths use '/' separators and never leave the folder they are relative to.
/// </summary>
public static class UpdatePaths
{
    static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// The path with '/' separators. Empty, rooted, drive-qualified paths and "." or ".." or empty
    /// segments are refused with an <see cref="ArgumentException"/> naming <paramref name="parameter"/>.
    /// </summary>
    public static string NormaliseRelative(string path, string parameter)
    {
        var name = (path ?? "").Replace('\\', '/');
        if (name.Length == 0 || name.Contains(':') || name.Contains('\0') || Path.IsPathRooted(name)
            || name.Split('/').Any(part => part.Length == 0 || part == "." || part == ".."))
            throw new ArgumentException("Must be a relative path inside the release, such as \"Game/Launcher.exe\".", parameter);
        return name;
    }

    /// <summary>Full path of <paramref name="relative"/> under <paramref name="root"/>; one that resolves outside it is refused.</summary>
    public static string Combine(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!IsInside(full, root) || string.Equals(Trim(full), Trim(root), Comparison))
            throw new UpdateException($"The path {relative} leaves its folder. It was refused.");
        return full;
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="directory"/> or lies beneath it.</summary>
    public static bool IsInside(string path, string directory)
    {
        var inner = Trim(path);
        var outer = Trim(directory);
        return string.Equals(inner, outer, Comparison)
            || inner.StartsWith(outer + Path.DirectorySeparatorChar, Comparison);
    }

    static string Trim(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
