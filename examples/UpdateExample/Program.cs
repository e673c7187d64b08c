using Companion.Launcher.Updates;

// Run from an installed release folder. Finishes an update that an earlier run installed, checks
// the feed that UPDATE_EXAMPLE_FEED names, installs a newer release beside this one and starts it.
IUpdatableGame game = new ExampleGame();
using var service = new UpdateService(game);
if (service.FinishPending() is { } finish)
    Console.WriteLine($"Finished the update from {finish.FromVersion} to {finish.Version}; the previous folder {finish.OldDirectory} is {(finish.OldDirectoryExists ? "still there" : "gone")}.");
Console.WriteLine($"UpdateExample {service.CurrentVersion} running from {game.InstallDirectory}");
if (service.CannotInstallReason is { } why)
{
    Console.WriteLine(why);
    return 1;
}

var check = await service.CheckAsync();
if (!check.IsNewer)
{
    Console.WriteLine("Up to date.");
    return 0;
}
Console.WriteLine($"Found {check.Latest!.Title}: {check.Latest.Package.Name}, {check.Latest.Package.Size} bytes.");
var result = await service.DownloadAndInstallAsync(check.Latest, new PhaseReport());
Console.WriteLine($"Installed {result.Version} in {result.NewDirectory}; starting {result.Launcher}.");
// A real launcher exits here so the old folder can go; this one waits to show the new one's output.
using var next = UpdateService.StartInstalledLauncher(result);
next.WaitForExit();
return next.ExitCode;

sealed class ExampleGame : IUpdatableGame
{
    public UpdateSource UpdateSource { get; } = new("example", "UpdateExample",
        UpdatePlatform.Known.ToDictionary(platform => platform, _ => "UpdateExample-{version}.zip"), "UpdateExample.exe")
    {
        FeedOverride = new Uri(Environment.GetEnvironmentVariable("UPDATE_EXAMPLE_FEED")
            ?? throw new InvalidOperationException("Set UPDATE_EXAMPLE_FEED to the release feed's address.")),
    };

    /// <summary>Beside the release folders, so it outlives each of them.</summary>
    public string UpdateDataDirectory =>
        Path.Combine(Path.GetDirectoryName(UpdateEnvironment.ApplicationDirectory)!, "UpdateExample-data");

    public void MigrateInstall(UpdateMigrationContext context) =>
        Console.WriteLine($"Migrating {context.FromVersion} to {context.ToVersion}: the package carried {context.Carried.Count} files.");
}

/// <summary>Prints each phase once, as it starts.</summary>
sealed class PhaseReport : IProgress<UpdateProgress>
{
    string? last;

    public void Report(UpdateProgress value)
    {
        if (value.Phase != last) Console.WriteLine($"  {value.Phase}...");
        last = value.Phase;
    }
}
