using System.Diagnostics;

/// <summary>
/// The game's executable, and whether a copy of it is running from a given folder.
/// </summary>
public static class GameProcess
{
    public const string Executable = "FinalFantasyMysticQuestSNESRecomp.exe";

    public static bool IsRunning(string folder) => RunningImage.IsRunning(Path.Combine(folder, Executable));
}

/// <summary>
/// Whether a process runs from an exact image path. A process whose image cannot be read (another
/// user's, or one that has just exited) does not count.
/// </summary>
public static class RunningImage
{
    public static bool IsRunning(string image)
    {
        string full = Path.GetFullPath(image);
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(full)))
        {
            using (process)
            {
                try
                {
                    // Compared without case, as Windows paths are.
                    if (string.Equals(process.MainModule?.FileName, full, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }
        // On Linux a script image runs under its interpreter, so the image is its first or second argument.
        if (OperatingSystem.IsLinux())
        {
            foreach (string directory in Directory.EnumerateDirectories("/proc"))
            {
                try
                {
                    string[] arguments = File.ReadAllText(Path.Combine(directory, "cmdline")).Split('\0');
                    if (arguments.Take(2).Contains(full, StringComparer.Ordinal)) return true;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
        return false;
    }
}
