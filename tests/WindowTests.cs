/*
 * Drives the launcher window through its own controls against a small game adapter that stores
 * settings as JSON, checking that Apply saves, refuses bad or conflicting input, that Revert
 * restores, that Play starts the launch plan, and that the smoke test writes images. Each test
 * builds a TestGame in its own temporary root, wraps it in a LauncherController and opens a
 * LauncherForm. Option fields are found by their Name, which is the option id, and buttons and
 * labels by AccessibleName. Dispose removes the temporary root after each test.
 */
using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.Windows;
using Xunit;

// Some tests change process-wide state (PATH, environment variables, the console), so no two tests
// run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Companion.Tests;

/// <summary>
/// The launcher window, shown under Xvfb and driven through its own controls.
/// </summary>
[Collection("Window")]
public sealed class WindowTests : IDisposable
{
    /// <summary>
    /// The adapter's only profile; SettingsFile sits in this profile's directory.
    /// </summary>
    private static readonly ProfileDescriptor Profile = new("main", "Main", "standard");

    /// <summary>
    /// Five options in three groups (Game, Display, Audio), which the smoke test expects as three
    /// pages in that order; game.exe starts empty, so the game starts not ready.
    /// </summary>
    private static readonly GameDefinition Game = new(
        "window-test",
        "Window Test",
        "A game made for these tests.",
        [
            new("game.exe", "Game", "Game executable", OptionKind.FilePath, OptionValue.From(""), "The program Play starts."),
            new("player.name", "Game", "Player name", OptionKind.Text, OptionValue.From("Ben")),
            new("video.fullscreen", "Display", "Full screen", OptionKind.Boolean, OptionValue.From(false), "Fills the screen."),
            new("video.scale", "Display", "Scale", OptionKind.Choice, OptionValue.From("2"),
                Choices: [new("1", "1x"), new("2", "2x"), new("3", "3x")]),
            new("audio.volume", "Audio", "Volume", OptionKind.Integer, OptionValue.From(80), "Music and effects.", 0, 100),
        ]);

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own unique directory.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "window-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A test that writes nothing never creates the directory.
        if (Directory.Exists(root))
            Directory.Delete(root, true);
    }

    /// <summary>Ready once the applied executable exists; Play runs it with the volume.</summary>
    private sealed class TestGame(string root) : JsonGameAdapterBase(Game, [Profile], root)
    {
        /// <summary>
        /// Tests read this file back with JsonSettingsStore to see what Apply saved.
        /// </summary>
        public string SettingsFile => Path.Combine(ProfileDirectory(Profile), "settings.json");

        /// <summary>
        /// An empty path fails File.Exists, so the default values report not ready.
        /// </summary>
        public override Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) =>
            File.Exists(values["game.exe"].GetString())
                ? new(true, "Ready to play.")
                : new(false, "Choose the game executable, then Apply.");

        /// <summary>
        /// Only a non-empty relative path is refused; an empty path passes, which the conflict
        /// check relies on after it clears the field.
        /// </summary>
        public override IReadOnlyList<string> ValidateCustom(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) =>
            values["game.exe"].GetString() is { Length: > 0 } path && !Path.IsPathRooted(path) ? ["Game executable: enter its full path."] : [];

        /// <summary>
        /// GetRawText of the default volume gives "80", so the script records "--volume 80"; resume
        /// is not used.
        /// </summary>
        public override LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume) =>
            new(values["game.exe"].GetString()!, DataRoot, ["--volume", values["audio.volume"].GetRawText()]);
    }

    private static LauncherForm Open(LauncherController controller)
    {
        // Show and then DoEvents, so the form's pending messages are handled before tests query
        // its controls.
        var form = new LauncherForm(controller);
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// Recurses depth first, each child before its descendants, so nested controls are found too,
    /// not just direct children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Single throws on a missing or duplicated id, which fails the test.
    /// </summary>
    private static T Field<T>(Form form, string id) where T : Control => All(form).OfType<T>().Single(control => control.Name == id);

    private static void Click(Form form, string name)
    {
        All(form).OfType<Button>().Single(button => button.AccessibleName == name).PerformClick();
        // Lets messages posted by the click run before the test asserts.
        Application.DoEvents();
    }

    private static string Shown(Form form, string name) => All(form).OfType<Label>().Single(label => label.AccessibleName == name).Text;

    [Fact]
    public void ApplyWritesTheEditedFields()
    {
        var game = new TestGame(root);
        var controller = new LauncherController(game);
        using var form = Open(controller);
        Field<NumericUpDown>(form, "audio.volume").Value = 40;
        Field<CheckBox>(form, "video.fullscreen").Checked = true;
        // Index 2 is the third choice, stored as "3".
        Field<ComboBox>(form, "video.scale").SelectedIndex = 2;
        Field<TextBox>(form, "player.name").Text = "Kaeli";

        Click(form, "Apply");

        Assert.Equal("Settings applied.", Shown(form, "Status"));
        var saved = new JsonSettingsStore(game.SettingsFile).Read().Values;
        Assert.Equal(40, saved["audio.volume"].GetInt32());
        Assert.True(saved["video.fullscreen"].GetBoolean());
        Assert.Equal("3", saved["video.scale"].GetString());
        Assert.Equal("Kaeli", saved["player.name"].GetString());
        // A successful apply leaves nothing pending.
        Assert.False(controller.HasChanges);
    }

    [Fact]
    public void ApplyRefusalsShowTheirMessageAndWriteNothing()
    {
        var game = new TestGame(root);
        var controller = new LauncherController(game);
        using var form = Open(controller);

        // A path must be full: the game's own rule stops the apply, with its one message.
        Field<TextBox>(form, "game.exe").Text = "game.sh";
        Click(form, "Apply");
        Assert.Equal("Game executable: enter its full path.", Shown(form, "Status"));
        // The refusal stops the apply before the settings file is written, and the edit stays
        // pending.
        Assert.False(File.Exists(game.SettingsFile));
        Assert.True(controller.HasChanges);

        // Settings written elsewhere after the window read them are a conflict, not an overwrite.
        Field<TextBox>(form, "game.exe").Text = "";
        // A write through a separate store stands in for a change made outside the window after it
        // loaded.
        var elsewhere = new Dictionary<string, JsonElement> { ["audio.volume"] = OptionValue.From(5) };
        new JsonSettingsStore(game.SettingsFile).Write(elsewhere, null);
        Click(form, "Apply");
        Assert.Equal(new SettingsConflictException().Message, Shown(form, "Status"));
        // Only the one value written outside the window is left, so the window's edits did not
        // overwrite it.
        Assert.Single(new JsonSettingsStore(game.SettingsFile).Read().Values);
    }

    [Fact]
    public void RevertRestoresTheAppliedValues()
    {
        var game = new TestGame(root);
        using var form = Open(new LauncherController(game));
        var volume = Field<NumericUpDown>(form, "audio.volume");
        volume.Value = 40;
        Click(form, "Apply");
        volume.Value = 90;
        Field<CheckBox>(form, "video.fullscreen").Checked = true;

        Click(form, "Revert");

        // Revert returns to the applied 40, not the default 80.
        Assert.Equal(40, volume.Value);
        Assert.False(Field<CheckBox>(form, "video.fullscreen").Checked);
        Assert.Equal(40, new JsonSettingsStore(game.SettingsFile).Read().Values["audio.volume"].GetInt32());
    }

    [Fact]
    public void PlayIsEnabledOnlyWhenReadyAndRunsThePlan()
    {
        var game = new TestGame(root);
        var script = Path.Combine(root, "game.sh");
        var record = Path.Combine(root, "started.txt");
        Directory.CreateDirectory(root);
        // The script writes its arguments to the record file; chmod makes it executable.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$@\" > '{record}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{script}\"")!.WaitForExit();
        using var form = Open(new LauncherController(game));
        var play = All(form).OfType<Button>().Single(button => button.AccessibleName == "Play");
        Assert.False(play.Enabled);
        Assert.Equal("Choose the game executable, then Apply.", Shown(form, "Readiness"));

        // Readiness follows the applied values, so the edit alone does not enable Play.
        Field<TextBox>(form, "game.exe").Text = script;
        // Play stays disabled until Apply, because readiness is checked against applied values.
        Assert.False(play.Enabled);
        Click(form, "Apply");
        Assert.True(play.Enabled);
        Assert.Equal("Ready to play.", Shown(form, "Readiness"));

        Click(form, "Play");
        // The game runs as a separate process, so the test polls up to 100 times at 100 ms, about
        // ten seconds, for the record to appear.
        for (var wait = 0; wait < 100 && !File.Exists(record); wait++)
            Thread.Sleep(100);
        // The volume was never edited, so the default 80 is passed.
        Assert.Equal("--volume 80", File.ReadAllText(record).Trim());
    }

    [Fact]
    public void SmokeTestWritesOneImagePerPage()
    {
        var directory = Path.Combine(root, "smoke");
        var output = new StringWriter();
        var console = Console.Out;
        // The console is captured to read the result line, and the finally block restores it even
        // if Run throws.
        Console.SetOut(output);
        int exit;
        try
        {
            exit = CompanionApplication.Run(new TestGame(root), ["--smoke-test", directory]);
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal(0, exit);
        // The whole captured output must parse as a single JSON document.
        using var line = JsonDocument.Parse(output.ToString());
        Assert.True(line.RootElement.GetProperty("passed").GetBoolean());
        Assert.Equal(3, line.RootElement.GetProperty("screens").GetInt32());
        string[] files = ["01-game.png", "02-display.png", "03-audio.png"];
        // Ordinal sorting matches the numbered page order of the file names.
        Assert.Equal(files, Directory.GetFiles(directory).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        // Each page is drawn, so no two images are the same.
        var images = files.Select(file => File.ReadAllBytes(Path.Combine(directory, file))).ToArray();
        // Byte arrays compare by reference, so each image is turned into a base64 string before
        // Distinct counts the different ones.
        Assert.Equal(3, images.Select(Convert.ToBase64String).Distinct().Count());
    }
}
