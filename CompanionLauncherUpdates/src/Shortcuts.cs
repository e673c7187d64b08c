namespace Companion.Launcher.Updates;

using System.Reflection;

/// <summary>
/// Windows shortcuts (.lnk) that start the old install are pointed at the new one. Elsewhere there
/// is nothing to retarget.
/// </summary>
public static class Shortcuts
{
    /// <summary>The person's and everyone's desktop and Start menu folders on Windows; none elsewhere.</summary>
    public static IReadOnlyList<string> DefaultDirectories() => !OperatingSystem.IsWindows()
        ? Array.Empty<string>()
        : new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms }
            .Select(Environment.GetFolderPath).Where(path => path.Length > 0).ToList();

    /// <summary>
    /// Every shortcut under <paramref name="directories"/> whose target, working folder or icon lies
    /// inside <paramref name="oldDirectory"/> now names the same path inside <paramref name="newDirectory"/>.
    /// Returns the shortcuts changed.
    /// </summary>
    public static IReadOnlyList<string> Retarget(string oldDirectory, string newDirectory, IEnumerable<string> directories)
    {
        var changed = new List<string>();
        if (!OperatingSystem.IsWindows()) return changed;
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        foreach (var link in directories.Where(Directory.Exists).SelectMany(folder => Directory.EnumerateFiles(folder, "*.lnk", SearchOption.AllDirectories)))
        {
            var shortcut = Invoke(shell, "CreateShortcut", BindingFlags.InvokeMethod, link);
            var target = Moved((string)Invoke(shortcut, "TargetPath", BindingFlags.GetProperty), oldDirectory, newDirectory);
            // A shortcut to anything else is not this install's.
            if (target is null) continue;
            Invoke(shortcut, "TargetPath", BindingFlags.SetProperty, target);
            if (Moved((string)Invoke(shortcut, "WorkingDirectory", BindingFlags.GetProperty), oldDirectory, newDirectory) is { } folder)
                Invoke(shortcut, "WorkingDirectory", BindingFlags.SetProperty, folder);
            // The icon reads "path,index".
            var icon = (string)Invoke(shortcut, "IconLocation", BindingFlags.GetProperty);
            var comma = icon.LastIndexOf(',');
            if (comma > 0 && Moved(icon[..comma], oldDirectory, newDirectory) is { } iconPath)
                Invoke(shortcut, "IconLocation", BindingFlags.SetProperty, iconPath + icon[comma..]);
            Invoke(shortcut, "Save", BindingFlags.InvokeMethod);
            changed.Add(link);
        }
        return changed;
    }

    /// <summary>The same path under <paramref name="newDirectory"/>, or null for a path outside <paramref name="oldDirectory"/>.</summary>
    static string? Moved(string path, string oldDirectory, string newDirectory) =>
        Path.IsPathFullyQualified(path ?? "") && UpdatePaths.IsInside(path!, oldDirectory)
            ? Path.GetFullPath(Path.Combine(newDirectory, Path.GetRelativePath(oldDirectory, path!)))
            : null;

    static object Invoke(object target, string member, BindingFlags kind, params object[] arguments) =>
        target.GetType().InvokeMember(member, kind, null, target, arguments)!;
}
