using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.Windows;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // --game, or else FFMQ_GAME_DIR, lets a scripted launch point at a prepared game without the
            // folder dialog; it is not an end-user option, so there is no menu entry for it.
            int gameArg = Array.IndexOf(args, "--game");
            // A trailing "--game" with no value after it falls back to FFMQ_GAME_DIR; an empty or
            // blank result becomes null on the next line.
            string? gameDir = gameArg >= 0 && gameArg + 1 < args.Length ? args[gameArg + 1] : Environment.GetEnvironmentVariable("FFMQ_GAME_DIR");
            // FFMQ_RA_ENDPOINT points RetroAchievements at another server, such as a local stand-in.
            string? raEndpoint = Environment.GetEnvironmentVariable("FFMQ_RA_ENDPOINT");
            var backend = new GameAdapter(null, string.IsNullOrWhiteSpace(gameDir) ? null : gameDir)
            {
                RaEndpoint = string.IsNullOrWhiteSpace(raEndpoint) ? null : new Uri(raEndpoint),
            };

            // --check reports what the launcher sees and exits, for scripted use where a dialog would block.
            if (args.Contains("--check"))
                return Report(backend);

            // WinForms needs these calls before any window is created, so they come after the
            // --check return and before the form is built.
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Without this the window keeps the icon Windows gives any unbranded .exe.
            var controller = new LauncherController(backend);
            using var form = new LauncherForm(controller);
            try
            {
                form.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception)
            {
                // An icon the OS will not extract just leaves the default one in place. The form is the whole
                // launcher; losing a pretty icon must not stop it from opening.
            }

            UpdateFeature.Attach(form, controller);

            // Once a package's game has been built into its build folder, the launcher restarts when it is
            // activated with nothing unsaved and the game not running, so it picks up the built copy.
            bool restarted = false;
            form.Activated += (_, _) =>
            {
                // The flag stops a second Restart when Activated fires again before the process
                // exits. Unsaved changes block the restart so they are not thrown away.
                if (restarted || controller.HasChanges) return;

                // A missing or null "game.folder" becomes "", and IsPack("") is false, so no
                // restart happens.
                string folder = controller.Snapshot.Values.TryGetValue("game.folder", out JsonElement f) ? f.GetString() ?? "" : "";
                // GameFolder returns the folder unchanged until the build folder holds the
                // executable, so this inequality means a built copy exists.
                if (SetupPack.IsPack(folder) && SetupPack.GameFolder(folder) != folder && !GameProcess.IsRunning(SetupPack.GameFolder(folder)))
                {
                    restarted = true;
                    Application.Restart();
                }
            };

            Application.Run(form);
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            // Under --check the error goes only to stderr, since a dialog would block the script.
            if (!args.Contains("--check"))
                MessageBox.Show(error.Message, "The launcher could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static int Report(GameAdapter adapter)
    {
        // The indexers below throw if a key is absent; Main catches that and returns 1.
        SettingsSnapshot snapshot = adapter.ReadSettings(GameAdapter.Original);
        string folder = snapshot.Values["game.folder"].GetString() ?? "";
        string rom = snapshot.Values["rom.path"].GetString() ?? "";
        Console.WriteLine($"Launcher data: {adapter.DataRoot}");
        Console.WriteLine($"Game folder:   {(folder.Length == 0 ? "(not found)" : folder)}{(GameAdapter.HoldsGame(folder) ? "" : "  -- no FinalFantasyMysticQuestSNESRecomp.exe there")}");
        Console.WriteLine($"ROM:           {(rom.Length == 0 ? "(none)" : rom)}");
        Console.WriteLine($"               {RomCheck.Check(rom).Message}");
        Console.WriteLine($"Game files:    {adapter.ReadProblem ?? "config.ini, widescreen.txt and state.toml read"}");
        foreach (OptionDefinition definition in NativeConfig.Options)
            Console.WriteLine($"  {definition.Section,-17} {definition.Label,-26} {snapshot.Values[definition.Id].GetRawText()}");

        // The same fields the window shows, so a scripted check can catch a pack that has grown an option the
        // launcher has not been told how to respect.
        Console.WriteLine($"Mod packages:  {adapter.Catalog.Packages.Count}{(adapter.Catalog.Warnings.Count > 0 ? $" (not shown: {string.Join("; ", adapter.Catalog.Warnings)})" : "")}");
        foreach (ModField field in adapter.Catalog.Fields)
            Console.WriteLine($"  {field.Option.Section,-7} {field.Package.Id + "/" + field.Feature.Id + (field.Setting is null ? "" : "/" + field.Setting.Id),-46} {snapshot.Values[field.Option.Id].GetRawText()}");

        Readiness readiness = adapter.CheckReady(GameAdapter.Original, snapshot.Values);
        Console.WriteLine($"Play:          {(readiness.Ready ? "ready. " : "not ready. ")}{readiness.Summary}");
        // Exit codes are 0 for ready and 2 for not ready, kept apart from 1, which Main returns
        // when startup throws.
        return readiness.Ready ? 0 : 2;
    }
}
