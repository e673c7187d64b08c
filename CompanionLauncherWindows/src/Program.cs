/*
 * Starts the launcher for a game adapter: it builds a LauncherController and either runs the
 * launcher window or, with --smoke-test, renders screens driven by a simulated controller into a
 * directory and prints a JSON summary. Failures return exit code 1 after reporting the message.
 */
using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.Input;
using Companion.Launcher.RetroAchievements;
using Companion.Launcher.Updates;

namespace Companion.Launcher.Windows;

public static class CompanionApplication
{
    [STAThread]
    public static int Run(IGameAdapter adapter, string[]? args = null)
    {
        // Without explicit args, the process arguments are used minus the first, which is the
        // executable path.
        args ??= Environment.GetCommandLineArgs().Skip(1).ToArray();
        try
        {
            ApplicationConfiguration.Initialize();
            var controller = new LauncherController(adapter);
            var smoke = Array.IndexOf(args, "--smoke-test");
            using var form = new LauncherForm(
                controller,
                null,
                smoke >= 0 ? new SimulatedControllerBackend() : null);
            if (smoke >= 0)
            {
                // The directory is the argument after --smoke-test unless it is missing or is
                // another flag, in which case a fresh temp folder is named.
                var directory = smoke + 1 < args.Length && !args[smoke + 1].StartsWith("--", StringComparison.Ordinal)
                    ? args[smoke + 1]
                    : Path.Combine(Path.GetTempPath(), "CompanionLauncher-smoke-" + Guid.NewGuid().ToString("N"));
                var screens = form.RenderSmokeTest(directory);
                Console.WriteLine(JsonSerializer.Serialize(new { passed = true, directory = Path.GetFullPath(directory), screens = screens.Count }));
            }
            else
            {
                Application.Run(form);
            }
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            // A smoke run reports failure only on standard error, with no modal dialog to wait on.
            if (!args.Contains("--smoke-test", StringComparer.Ordinal))
            {
                MessageBox.Show(exception.Message, "Companion could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}
