/*
 * Drives the launcher window through its own buttons, text boxes and lists to test the tools,
 * save-backup, diagnostics, presets and achievements pages against PartsGame, an adapter that
 * implements every optional interface and keeps its data under a temporary root. Controls are
 * found by AccessibleName or Name and clicked, with Application.DoEvents pumping messages after
 * each step so the form updates synchronously. Modal message boxes and file dialogs are answered
 * by a Forms timer queued before the click that opens them. Background work is awaited by polling
 * with Until, and the launch service's Session task stays pending until a test completes or fails
 * it, which keeps the game running between steps.
 */
using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.RetroAchievements;
using Companion.Launcher.Windows;
using Xunit;

namespace Companion.Tests;

/// <summary>
/// The window's optional parts, each on its own page, driven through the form's own controls under
/// Xvfb.
/// </summary>
[Collection("Window")]
public sealed class PartsPageTests : IDisposable
{
    /// <summary>
    /// The descriptor every page and settings call uses, and the profile ReadSettings is checked
    /// with.
    /// </summary>
    private static readonly ProfileDescriptor Profile = new("main", "Main", "standard");

    /// <summary>
    /// Three options: a text name defaulting to "Ben", a volume from 0 to 100 defaulting to 80, and
    /// a boolean that turns on the achievements page.
    /// </summary>
    private static readonly GameDefinition Game = new(
        "parts-test",
        "Parts Test",
        "A game with every optional part.",
        [
            new("player.name", "Game", "Player name", OptionKind.Text, OptionValue.From("Ben")),
            new("audio.volume", "Game", "Volume", OptionKind.Integer, OptionValue.From(80), "", 0, 100),
            new("retroachievements.enabled", "Game", "Use RetroAchievements", OptionKind.Boolean, OptionValue.From(true)),
        ]);

    /// <summary>
    /// A new directory per test instance, removed in Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("parts-tests-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Always ready; its launch service records each plan and runs until Session ends.</summary>
    private sealed class PartsGame(string root) : JsonGameAdapterBase(Game, [Profile], root),
        IGameTools, IGameSaves, IGameDiagnostics, IGamePresets, IGameLaunchService, IRetroAchievementsGame
    {
        public string Saves => Path.Combine(DataRoot, "saves");
        public string Backups => Path.Combine(DataRoot, "backups");
        public string Logs => Path.Combine(DataRoot, "logs");
        public string TokenPath => Path.Combine(DataRoot, "ra.token");
        /// <summary>
        /// One plan per RunAsync call, in order, with the volume as its only argument.
        /// </summary>
        public List<LaunchPlan> Launched { get; } = [];
        /// <summary>
        /// Shared by every run, so one SetResult or SetException ends all sessions the test
        /// started.
        /// </summary>
        public TaskCompletionSource<bool> Session { get; } = new();
        public IReadOnlyList<LauncherTool> Tools { get; init; } = [];
        public IReadOnlyList<OptionPreset> Presets { get; } =
            [new("quiet", "Quiet", "Turns the volume down.", new Dictionary<string, JsonElement> { ["audio.volume"] = OptionValue.From(10) })];
        public Uri? RaEndpoint { get; init; }
        /// <summary>
        /// Automatic backups beyond two are pruned, which the Play test checks after three
        /// launches.
        /// </summary>
        public int KeepBackups => 2;
        public string RaClientName => "CompanionTests";

        public override Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) => new(true, "Ready.");
        public override LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume) =>
            new("/bin/true", DataRoot, [values["audio.volume"].GetRawText()]);
        public IReadOnlyList<string> SaveSources(ProfileDescriptor profile) => [Saves];
        public string BackupDirectory(ProfileDescriptor profile) => Backups;
        public string LogDirectory(ProfileDescriptor profile) => Logs;
        /// <summary>
        /// Records the plan synchronously, then returns the shared pending task, so the window
        /// treats the game as running until Session completes.
        /// </summary>
        public Task RunAsync(LaunchPlan plan, CancellationToken cancellationToken)
        {
            Launched.Add(plan);
            return Session.Task;
        }
        public IRaCredentialStore CredentialStore(ProfileDescriptor profile) => new TokenFileStore(TokenPath);
        public RaGameReference? GameFor(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) =>
            new("Sample Quest", null, "0123456789abcdef0123456789abcdef");
    }

    /// <summary>
    /// Pages are opened through their "&lt;name&gt; page" buttons; DoEvents first lets the shown
    /// form finish laying out.
    /// </summary>
    internal static LauncherForm Open(IGameAdapter game, string? page = null)
    {
        var form = new LauncherForm(new LauncherController(game));
        form.Show();
        Application.DoEvents();
        if (page is not null)
            Click(form, page + " page");
        return form;
    }

    /// <summary>
    /// Depth-first, each child before its own descendants; used both on the main form and on open
    /// dialogs.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Single throws on no match or several matches, so every name a test uses must be unique on
    /// the form.
    /// </summary>
    internal static T Find<T>(Form form, string name) where T : Control =>
        All(form).OfType<T>().Single(control => control.AccessibleName == name || control.Name == name);

    internal static void Click(Form form, string name)
    {
        // PerformClick runs the handler at once; a modal dialog it opens keeps pumping messages,
        // which is what lets an Answer timer reach it.
        Find<Button>(form, name).PerformClick();
        Application.DoEvents();
    }

    internal static string Shown(Form form, string name) => Find<Label>(form, name).Text;

    /// <summary>Pumps the window's messages until the condition holds, for up to ten seconds.</summary>
    internal static void Until(Func<bool> condition)
    {
        // 400 tries 25 ms apart make the ten-second limit; the final assert reports a timeout as a
        // failure.
        for (var wait = 0; wait < 400 && !condition(); wait++)
        {
            Application.DoEvents();
            Thread.Sleep(25);
        }
        Assert.True(condition());
    }

    /// <summary>
    /// Answers the next message box by pressing its button with that text; a file dialog gets the
    /// path typed as its file name first.
    /// </summary>
    private static void Answer(string answer, string? path = null)
    {
        // A Forms timer ticks on the UI thread, including inside a modal dialog's message loop, so
        // it can click buttons there.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Only buttons on modal forms qualify, and "&" is removed so mnemonic text such as
            // "&Yes" matches "Yes".
            var button = Application.OpenForms.Cast<Form>().SelectMany(All).OfType<Button>()
                .FirstOrDefault(candidate => candidate.FindForm()?.Modal == true && candidate.Text.Replace("&", "") == answer);
            // Nothing to answer yet; the timer keeps ticking, so two queued answers each wait for
            // their own dialog.
            if (button is null)
                return;
            // Disposed before clicking, so each Answer call presses exactly one button.
            timer.Dispose();
            if (path is not null)
                All(button.FindForm()!).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            button.PerformClick();
        };
        timer.Start();
    }

    [Fact]
    public void ToolsRunOnTheAppliedSettingsAndAreRefusedOtherwise()
    {
        IReadOnlyDictionary<string, JsonElement>? seen = null;
        // Declared first because the rename tool's lambda refers to game while the object
        // initializer is still building it.
        PartsGame? game = null;
        game = new PartsGame(root)
        {
            Tools =
            [
                // Changes the settings, as the music tools do, so the window reloads them.
                new("rename", "Rename", "Renames the player.", async context =>
                {
                    // Records the values the tool was handed, to show it saw the applied settings
                    // rather than the draft.
                    seen = context.Values;
                    context.Progress.Report(new("Renamed the player."));
                    await Task.Yield();
                    // Copies the values into a mutable dictionary, changes the name, and applies
                    // it, so the window must reload settings changed outside it.
                    var values = context.Values.ToDictionary(pair => pair.Key, pair => pair.Value);
                    values["player.name"] = OptionValue.From("Kaeli");
                    game!.ApplySettings(context.Profile, values, null);
                }),
                new("music", "Music", "Needs PowerShell.", _ => throw new InvalidOperationException("PowerShell is not installed."),
                    RequiresCleanDraft: false, RequiresIdleGame: true),
                new("pick", "Pick", "The player cancels its dialog.", _ => Task.FromException(new OperationCanceledException())),
            ],
        };
        using var form = Open(game, "Tools");
        var name = Find<TextBox>(form, "player.name");

        name.Text = "Phoebe";
        Click(form, "Rename");
        // Rename needs a clean draft, so it is refused while "Phoebe" is unapplied, and the tool
        // body never runs.
        Assert.Equal("Apply or revert your changes before “Rename”.", Shown(form, "Status"));
        Assert.Null(seen);

        Click(form, "Revert");
        Click(form, "Rename");
        Until(() => Shown(form, "Status") == "Renamed the player.");
        // Revert dropped "Phoebe", so the tool saw the applied "Ben", and the text box shows the
        // name the tool applied.
        Assert.Equal("Ben", seen!["player.name"].GetString());
        Assert.Equal("Kaeli", name.Text);

        Click(form, "Pick");
        // A tool that ends in cancellation leaves the previous status instead of reporting an
        // error.
        Assert.Equal("Renamed the player.", Shown(form, "Status"));

        // Refused while the game Play started runs; afterwards its own failure shows.
        Click(form, "Play");
        // Music needs an idle game, and Play's session is still pending.
        Click(form, "Music");
        Assert.Equal("Close the game before “Music”.", Shown(form, "Status"));
        // Ending the session lets Music run; the window notices asynchronously, so Music is
        // clicked again on each poll until its own error appears.
        game.Session.SetResult(true);
        Until(() =>
        {
            Click(form, "Music");
            return Shown(form, "Status") == "PowerShell is not installed.";
        });
    }

    [Fact]
    public void SaveBackupsBackUpAndRestoreAfterConfirmation()
    {
        var game = new PartsGame(root);
        var save = Path.Combine(game.Saves, "slot1.sav");
        using var form = Open(game, "Save backups");
        var list = Find<ListBox>(form, "Save backups");

        // With no save directory yet, nothing is backed up and no entry is added.
        Click(form, "Back up now");
        Assert.Equal("There are no save files to back up yet.", Shown(form, "Status"));
        Directory.CreateDirectory(game.Saves);
        File.WriteAllText(save, "first");
        Click(form, "Back up now");
        Assert.StartsWith("Backed up 1 file(s) as manual-", Shown(form, "Status"));
        Assert.Single(list.Items);

        File.WriteAllText(save, "second");
        list.SelectedIndex = 0;
        // The queued answer declines the confirmation, so the save keeps "second".
        Answer("No");
        Click(form, "Restore");
        Assert.Equal("second", File.ReadAllText(save));

        Answer("Yes");
        Click(form, "Restore");
        // Restoring first takes a safety backup of the current "second", so the list grows to two.
        Assert.Equal("first", File.ReadAllText(save));
        Assert.StartsWith("Restored manual-", Shown(form, "Status"));
        // The safety backup of "second" is listed too.
        Assert.Equal(2, list.Items.Count);

        // With the saves gone there is nothing to back up first.
        Directory.Delete(game.Saves, true);
        // Index 1 is the original "first" backup, so the newer safety backup is listed above it.
        list.SelectedIndex = 1;
        Answer("Yes");
        Click(form, "Restore");
        Assert.Equal("first", File.ReadAllText(save));
        // With no saves to protect, no safety backup is made and the status omits the
        // replaced-saves note; the list stays at two.
        Assert.Matches(@"^Restored manual-[0-9-]+\.zip\.$", Shown(form, "Status"));
        Assert.Equal(2, list.Items.Count);
    }

    [Fact]
    public void SaveBackupsExportAndImportVerifiedBackups()
    {
        var game = new PartsGame(root);
        var save = Path.Combine(game.Saves, "slot1.sav");
        Directory.CreateDirectory(game.Saves);
        File.WriteAllText(save, "first");
        using var form = Open(game, "Save backups");
        var list = Find<ListBox>(form, "Save backups");

        // Play's backup shows at once.
        Click(form, "Play");
        Assert.Single(list.Items);
        var exported = Path.Combine(root, "exported.zip");
        list.SelectedIndex = 0;
        Answer("Save", exported);
        Click(form, "Export");
        // The status names the backup's file name and the chosen export path.
        Assert.Equal($"Exported {SaveBackups.List(game.Backups)[0].Name} to {exported}.", Shown(form, "Status"));

        File.WriteAllText(save, "second");
        // Two answers are queued: the file dialog's Open, then the confirmation.
        Answer("Open", exported);
        Answer("Yes");
        Click(form, "Import");
        Assert.Equal("first", File.ReadAllText(save));
        // The replaced saves go into a new manual backup, making two entries.
        Assert.StartsWith("Restored exported.zip. The saves it replaced are in manual-", Shown(form, "Status"));
        Assert.Equal(2, list.Items.Count);

        // A damaged file is refused with nothing written, not even a safety backup.
        using (var archive = System.IO.Compression.ZipFile.Open(exported, System.IO.Compression.ZipArchiveMode.Update))
        {
            // The entry's content is swapped for different text, which the import detects as
            // damage.
            archive.GetEntry("000/slot1.sav")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("000/slot1.sav").Open());
            writer.Write("tampered");
        }
        Answer("Open", exported);
        Answer("Yes");
        Click(form, "Import");
        Assert.Equal("This backup is damaged; nothing was restored.", Shown(form, "Status"));
        Assert.Equal("first", File.ReadAllText(save));
        // The damaged import left the save unchanged and added no safety backup, so the count is
        // still two.
        Assert.Equal(2, list.Items.Count);
    }

    [Fact]
    public void PlayBacksUpTheSavesAndRunsThePlanThroughTheLaunchService()
    {
        var game = new PartsGame(root);
        Directory.CreateDirectory(game.Saves);
        File.WriteAllText(Path.Combine(game.Saves, "slot1.sav"), "save");
        using var form = Open(game);

        // Each click launches again, since RunAsync returns at once and the pending session does
        // not block another Play.
        for (var play = 0; play < 3; play++)
        {
            Click(form, "Play");
            Thread.Sleep(5);
        }
        Assert.Equal(["80", "80", "80"], game.Launched.Select(plan => plan.Arguments.Single()));
        // KeepBackups is 2, so the oldest automatic backup is pruned.
        Assert.Equal(2, SaveBackups.List(game.Backups).Count(entry => entry.Automatic));

        // A session that fails later is shown like one that fails at once.
        game.Session.SetException(new IOException("The game stopped unexpectedly."));
        // The failure reaches the window through the pending session task, so the status is polled
        // until it shows.
        Until(() => Shown(form, "Status") == "The game stopped unexpectedly.");
    }

    [Fact]
    public void DiagnosticsShowsTheLogFolderAndOpensItWithXdgOpen()
    {
        var game = new PartsGame(root);
        using var form = Open(game, "Diagnostics");
        // The log path is shown even while the folder does not exist.
        Assert.Equal(game.Logs, Shown(form, "Log folder"));
        Click(form, "Open the log folder");
        // A missing folder is reported without trying to open it.
        Assert.Equal($"There are no logs yet: {game.Logs} does not exist.", Shown(form, "Status"));

        Directory.CreateDirectory(game.Logs);
        WithXdgOpen(root, record =>
        {
            Click(form, "Open the log folder");
            // The script writes its first argument, so the record holds exactly the folder the
            // window asked to open.
            Until(() => File.Exists(record) && File.ReadAllText(record) == game.Logs);

            // Without one the window reports it.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "empty"));
            Click(form, "Open the log folder");
            Assert.StartsWith("The folder could not be opened", Shown(form, "Status"));
        });
    }

    /// <summary>
    /// Runs the test with a stand-in xdg-open first on PATH, which writes what it is asked to open
    /// into the file the test is given.
    /// </summary>
    internal static void WithXdgOpen(string root, Action<string> test)
    {
        var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        var record = Path.Combine(root, "opened.txt");
        // The record path is quoted inside the script, and printf writes the argument with no
        // trailing newline, so it compares equal to the folder path.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{record}'\n");
        // The script must be executable to be found and run through PATH.
        System.Diagnostics.Process.Start("chmod", $"+x \"{Path.Combine(bin, "xdg-open")}\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // Put first on PATH so this script is found before any system xdg-open.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            test(record);
        }
        finally
        {
            // Restored in finally so a failing assertion cannot leave later tests with the changed
            // PATH.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void PresetStagesItsValuesForReview()
    {
        var game = new PartsGame(root);
        // The controller is created directly so the test can read its draft state and applied
        // snapshot.
        var controller = new LauncherController(game);
        using var form = new LauncherForm(controller);
        form.Show();
        Click(form, "Presets page");

        Click(form, "Quiet");
        Assert.Equal(10, Find<NumericUpDown>(form, "audio.volume").Value);
        // Choosing a preset only stages its values in the draft; the applied snapshot keeps 80
        // until Apply.
        Assert.True(controller.HasChanges);
        Assert.Equal(80, controller.Snapshot.Values["audio.volume"].GetInt32());

        Click(form, "Apply");
        // After Apply the adapter's stored settings hold the preset value.
        Assert.Equal(10, game.ReadSettings(Profile).Values["audio.volume"].GetInt32());
    }

    [Fact]
    public void AchievementsPageSignsInRefreshesAndSignsOut()
    {
        // A local server; its endpoint goes to the adapter through RaEndpoint.
        using var server = new AchievementsServer();
        var game = new PartsGame(root) { RaEndpoint = server.Endpoint };
        using var form = Open(game, "Achievements");
        const string signedOut = "RetroAchievements is on, but you are not signed in. The game will run without it.";
        Assert.Equal("Not signed in.", Shown(form, "Account"));
        Assert.Equal(signedOut, Shown(form, "Session summary"));

        Find<TextBox>(form, "User").Text = "Tester";
        Find<TextBox>(form, "Password").Text = "wrong";
        Click(form, "Sign in");
        // The server's rejection text is shown as the status, and no token file is written.
        Until(() => Shown(form, "Status") == "Invalid user/password combination. Please try again.");

        Find<TextBox>(form, "Password").Text = "secret pass";
        Click(form, "Sign in");
        Until(() => Shown(form, "Account") == "Signed in as Tester.");
        // A successful sign-in stores the token in the adapter's TokenPath.
        Assert.True(File.Exists(game.TokenPath));
        Assert.Equal("Casual mode: unlocks count as softcore.", Shown(form, "Session summary"));

        var progress = Find<ListBox>(form, "Progress");
        Click(form, "Refresh progress");
        // Refresh runs in the background, so the list is polled until all four entries arrive.
        Until(() => progress.Items.Count == 4);
        Assert.Equal("Hardcore   First Steps (5): Leave the first town.", progress.Items[0]);
        Assert.Equal("Locked   Work in Progress (1) unofficial: Not yet reviewed.", progress.Items[3]);
        // The summary counts two of the four achievements as unlocked.
        Assert.Equal("Sample Quest: 2 of 4 unlocked.", Shown(form, "Status"));

        Click(form, "Sign out");
        // Signing out deletes the token file and restores the signed-out summary.
        Assert.False(File.Exists(game.TokenPath));
        Assert.Equal(signedOut, Shown(form, "Session summary"));
    }
}
