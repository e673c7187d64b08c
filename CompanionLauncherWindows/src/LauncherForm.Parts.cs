using System.ComponentModel;
using System.Diagnostics;
using Companion.Launcher.Core;
using Companion.Launcher.RetroAchievements;

namespace Companion.Launcher.Windows;

/// <summary>
/// The pages of the game's optional parts: tools, save backups, diagnostics, presets and
/// achievements, and Play's use of the save backups and the launch service.
/// </summary>
public sealed partial class LauncherForm
{
    /// <summary>
    /// Ends when the game Play started last has exited; until then a tool that needs an idle game
    /// is refused. A game started outside the window is the tool's own check.
    /// </summary>
    private Task running = Task.CompletedTask;

    /// <summary>Shows the save backups again, after Play has made one.</summary>
    private Action? showBackups;

    private Label Heading(string text)
    {
        var label = palette.Label(text);
        label.Font = LauncherPalette.Font(11, FontStyle.Bold);
        label.Margin = new Padding(0, 0, 0, 4);
        return label;
    }

    /// <summary>A heading, its description and the button that acts on it, named by the heading.</summary>
    private void AddItem(FlowLayoutPanel page, string title, string description, Button button)
    {
        page.Controls.Add(Heading(title));
        if (description.Length > 0)
            page.Controls.Add(Wrapped(palette.Label(description, 9.5f, palette.Muted)));
        button.AccessibleName = title;
        button.Margin = new Padding(0, 4, 12, 18);
        page.Controls.Add(button);
    }

    private FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(controls);
        return row;
    }

    private ListBox List() =>
        new() { Size = new Size(740, 300), BackColor = palette.Surface, ForeColor = palette.Text, BorderStyle = BorderStyle.None, IntegralHeight = false };

    private Button Named(string text, Action action, string name)
    {
        var button = palette.Button(text, action);
        button.AccessibleName = name;
        return button;
    }

    private void AddToolsPage(IGameTools tools)
    {
        var page = Page();
        foreach (var tool in tools.Tools)
        {
            Button? run = null;
            run = palette.Button("Run", () => RunTool(tool, run!));
            AddItem(page, tool.Title, tool.Description, run);
        }
        AddPage("Tools", page);
    }

    /// <summary>
    /// Runs the tool on the applied settings and reloads them afterwards, since a tool may change
    /// them. Its progress shows on the status line.
    /// </summary>
    private async void RunTool(LauncherTool tool, Button button)
    {
        if (tool.RequiresCleanDraft && controller.HasChanges)
        {
            Report($"Apply or revert your changes before “{tool.Title}”.", true);
            return;
        }
        if (tool.RequiresIdleGame && !running.IsCompleted)
        {
            Report($"Close the game before “{tool.Title}”.", true);
            return;
        }
        button.Enabled = false;
        string? last = null;
        var ended = false;
        try
        {
            var progress = new Progress<OperationProgress>(report =>
            {
                // A report that arrives once the tool has ended would hide how it ended.
                if (!ended)
                    Report(last = Describe(report), false);
            });
            await tool.RunAsync(new LauncherToolContext(controller.Profile, controller.Snapshot.Values, this, progress, CancellationToken.None));
            Revert();
            Report(last ?? $"“{tool.Title}” finished.", false);
        }
        catch (OperationCanceledException)
        {
            // The player cancelled, in a dialog of the tool's, say: nothing to report.
        }
        catch (Exception exception)
        {
            // As in Setup, an exception leaving an async void handler would end the program.
            Report(exception.Message, true);
        }
        finally
        {
            ended = true;
            button.Enabled = true;
        }
    }

    private void AddSavesPage(IGameSaves saves)
    {
        var page = Page();
        var list = List();
        list.AccessibleName = "Save backups";
        IReadOnlyList<SaveBackupEntry> shown = [];
        void Load()
        {
            shown = SaveBackups.List(saves.BackupDirectory(controller.Profile));
            list.Items.Clear();
            foreach (var entry in shown)
                list.Items.Add($"{entry.Created.LocalDateTime:yyyy-MM-dd HH:mm:ss}   {(entry.Automatic ? "before play" : "manual")}, {entry.FileCount} file(s)");
        }
        void Run(Func<string> action)
        {
            try
            {
                Report(action(), false);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException
                or System.Text.Json.JsonException or KeyNotFoundException)
            {
                Report(exception.Message, true);
            }
            Load();
        }
        // Import restores a file the player picks just as Restore restores a listed backup.
        void Restore(SaveBackupEntry backup)
        {
            if (MessageBox.Show(this, $"Replace the saves with the backup {backup.Name}? The current saves are backed up first.", "Restore saves",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            Run(() => SaveBackups.Restore(backup, saves.SaveSources(controller.Profile), saves.BackupDirectory(controller.Profile)) is { } safety
                ? $"Restored {backup.Name}. The saves it replaced are in {safety.Name}." : $"Restored {backup.Name}.");
        }
        SaveBackupEntry? Chosen()
        {
            if (list.SelectedIndex < 0)
                Report("Choose a backup first.", true);
            return list.SelectedIndex < 0 ? null : shown[list.SelectedIndex];
        }
        var backUp = Named("Back up now", () => Run(() =>
            SaveBackups.Create(saves.SaveSources(controller.Profile), saves.BackupDirectory(controller.Profile), automatic: false) is { } entry
                ? $"Backed up {entry.FileCount} file(s) as {entry.Name}." : "There are no save files to back up yet."), "Back up now");
        var restore = Named("Restore", () =>
        {
            if (Chosen() is { } backup)
                Restore(backup);
        }, "Restore");
        var export = Named("Export…", () =>
        {
            if (Chosen() is not { } backup)
                return;
            using var dialog = new SaveFileDialog { Title = "Export a save backup", FileName = backup.Name, Filter = "Save backups (*.zip)|*.zip" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                Run(() =>
                {
                    File.Copy(backup.Path, dialog.FileName, overwrite: true);
                    return $"Exported {backup.Name} to {dialog.FileName}.";
                });
        }, "Export");
        var import = Named("Import…", () =>
        {
            using var dialog = new OpenFileDialog { Title = "Import a save backup", Filter = "Save backups (*.zip)|*.zip", CheckFileExists = true };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                Restore(new SaveBackupEntry(dialog.FileName, Path.GetFileName(dialog.FileName), DateTimeOffset.Now, false, 0, 0));
        }, "Import");
        page.Controls.Add(Wrapped(palette.Label($"Backups of your saves, newest first. One is made before each Play{(saves.BackupBeforePlay ? "" : " when switched on")}; the newest {saves.KeepBackups} of those are kept.", 10, palette.Muted)));
        page.Controls.AddRange([list, Row(backUp, restore, export, import)]);
        loaders.Add(Load);
        showBackups = Load;
        AddPage("Save backups", page);
    }

    private void AddDiagnosticsPage(IGameDiagnostics diagnostics)
    {
        var page = Page();
        var folder = Wrapped(palette.Label(""));
        folder.AccessibleName = "Log folder";
        loaders.Add(() => folder.Text = diagnostics.LogDirectory(controller.Profile));
        page.Controls.AddRange([Heading("Log folder"), Wrapped(palette.Label("The game writes its diagnostics logs here.", 9.5f, palette.Muted)), folder,
            Named("Open", () => OpenFolder(folder.Text), "Open the log folder")]);
        AddPage("Diagnostics", page);
    }

    /// <summary>Opens the folder in the file manager: through the shell on Windows, xdg-open elsewhere.</summary>
    private void OpenFolder(string folder)
    {
        if (!Directory.Exists(folder))
        {
            Report($"There are no logs yet: {folder} does not exist.", true);
            return;
        }
        var start = Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + folder.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }
            : new ProcessStartInfo(folder) { UseShellExecute = true };
        try
        {
            Process.Start(start)?.Dispose();
        }
        catch (Win32Exception exception)
        {
            Report($"The folder could not be opened ({exception.Message}).", true);
        }
    }

    private void AddPresetsPage(IGamePresets presets)
    {
        var page = Page();
        foreach (var preset in presets.Presets)
            AddItem(page, preset.Title, preset.Description, palette.Button("Use", () => Stage(preset)));
        AddPage("Presets", page);
    }

    /// <summary>The preset's values go into the draft and its fields, for review before Apply.</summary>
    private void Stage(OptionPreset preset)
    {
        foreach (var pair in preset.Values)
            controller.SetOption(pair.Key, pair.Value);
        ShowValues();
        Report($"“{preset.Title}” is in the fields: review them, then Apply.", false);
    }

    /// <summary>
    /// Backs up the saves when the game asks for it, then runs the plan through the game's launch
    /// service, or else as a process the window does not wait for.
    /// </summary>
    private void Launch(LaunchPlan plan)
    {
        if (controller.Adapter is IGameSaves saves && saves.BackupBeforePlay)
        {
            SaveBackups.Create(saves.SaveSources(controller.Profile), saves.BackupDirectory(controller.Profile), automatic: true, keepAutomatic: saves.KeepBackups);
            showBackups?.Invoke();
        }
        // The game gets the pads: the controllers page opens them again when it next polls.
        backend?.Suspend();
        if (controller.Adapter is IGameLaunchService service)
        {
            running = Watch(service.RunAsync(plan));
            return;
        }
        var game = ProcessGameRuntime.Start(plan);
        // Disposing lets go of the process, not the game.
        running = game.WaitForExitAsync().ContinueWith(_ => game.Dispose(), TaskScheduler.Default);
    }

    /// <summary>A launch service that fails later shows its message like one that fails at once.</summary>
    private async Task Watch(Task game)
    {
        try
        {
            await game;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Report(exception.Message, true);
        }
    }

    private void AddAchievementsPage(RetroAchievementsService service)
    {
        var page = Page();
        var account = Wrapped(palette.Label(""));
        account.AccessibleName = "Account";
        var summary = Wrapped(palette.Label("", 10, palette.Muted));
        summary.AccessibleName = "Session summary";
        TextBox Box(string name, bool secret) =>
            new() { Width = 300, BackColor = palette.Surface, ForeColor = palette.Text, BorderStyle = BorderStyle.FixedSingle, AccessibleName = name, UseSystemPasswordChar = secret };
        var user = Box("User", false);
        var password = Box("Password", true);
        var list = List();
        list.Height = 220;
        list.AccessibleName = "Progress";
        void Load()
        {
            account.Text = service.Account(controller.Profile) is { } signedIn ? $"Signed in as {signedIn.User}." : "Not signed in.";
            summary.Text = service.SessionSummary(controller.Profile, controller.Snapshot.Values);
        }
        // Each runs in an async void handler, so every failure is shown rather than thrown.
        async void SignIn()
        {
            try
            {
                var signedIn = await service.SignInAsync(controller.Profile, user.Text, password.Text);
                password.Text = "";
                Load();
                Report($"Signed in as {signedIn.User}.", false);
            }
            catch (Exception exception)
            {
                Report(exception.Message, true);
            }
        }
        void SignOut()
        {
            try
            {
                service.SignOut(controller.Profile);
                list.Items.Clear();
                Load();
                Report("Signed out.", false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Report(exception.Message, true);
            }
        }
        async void Refresh()
        {
            try
            {
                var progress = await service.RefreshAsync(controller.Profile, controller.Snapshot.Values);
                list.Items.Clear();
                foreach (var item in progress?.Achievements ?? [])
                    list.Items.Add($"{(item.UnlockedHardcore ? "Hardcore" : item.UnlockedSoftcore ? "Softcore" : "Locked")}   {item.Title} ({item.Points}){(item.Official ? "" : " unofficial")}: {item.Description}");
                Report(progress is null ? "This content has no RetroAchievements set."
                    : $"{progress.Title}: {progress.Achievements.Count(item => item.UnlockedSoftcore || item.UnlockedHardcore)} of {progress.Achievements.Count} unlocked.", false);
            }
            catch (Exception exception)
            {
                Report(exception.Message, true);
            }
        }
        page.Controls.AddRange([account, summary, Heading("User name"), user, Heading("Password"), password,
            Row(Named("Sign in", SignIn, "Sign in"), Named("Sign out", SignOut, "Sign out"), Named("Refresh progress", Refresh, "Refresh progress")), list]);
        user.Margin = password.Margin = new Padding(0, 0, 0, 12);
        loaders.Add(Load);
        AddPage("Achievements", page);
    }
}
