/*
 * Opens the real LauncherForm, switches to its controllers page and works it only through controls
 * found by AccessibleName, with simulated pads supplying the input. PadGame provides a two-seat,
 * two-action game. It keeps controllers.json in each profile's directory and records every export,
 * so tests can check both the saved file and what reached the runtime. The page reads pads on a
 * timer, so Until pumps the message loop until the expected label or list text appears. The Window
 * collection keeps these tests from running in parallel with other tests in that collection.
 */
using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.Input;
using Companion.Launcher.Windows;
using Xunit;
using static Companion.Launcher.Input.PhysicalControl;
using static Companion.Tests.PartsPageTests;

namespace Companion.Tests;

/// <summary>
/// The launcher window's controllers page, shown under Xvfb and driven through its own controls
/// with a simulated pad.
/// </summary>
[Collection("Window")]
public sealed class ControllersPageTests : IDisposable
{
    /// <summary>
    /// There are two profiles, so the profile-switch test can check that edits go to Second only.
    /// </summary>
    private static readonly ProfileDescriptor Profile = new("main", "Main", "standard");
    private static readonly ProfileDescriptor Second = new("second", "Second", "standard");

    /// <summary>
    /// A single text option with the default Ben makes a profile switch visible on the settings
    /// page.
    /// </summary>
    private static readonly GameDefinition PadDefinition = new(
        "pad-test", "Pad Test", "A game made for these tests.",
        [new("player.name", "Game", "Player name", OptionKind.Text, OptionValue.From("Ben"))]);

    /// <summary>
    /// A folder named by a new GUID under the temp path. Dispose removes it only if something
    /// created it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "controllers-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root))
            Directory.Delete(root, true);
    }

    /// <summary>
    /// Two profiles and two seats; stores controllers.json in each profile's directory and records
    /// each export.
    /// </summary>
    private sealed class PadGame(string root) : JsonGameAdapterBase(PadDefinition, [Profile, Second], root), IControllerAwareGame
    {
        /// <summary>
        /// Two seats give the seat list a second entry, which OwnProfileEditsAndSeatsReachTheFile
        /// assigns to the pad.
        /// </summary>
        public int MaxPlayers => 2;

        /// <summary>
        /// Jump starts on South and Run on West. Only Run allows a chord, which the capture test
        /// needs in order to bind LB + A.
        /// </summary>
        public IReadOnlyList<InputActionDefinition> InputActions { get; } =
        [
            new("jump", "Jump", "Buttons", [new PadBinding(South)]),
            new("run", "Run", "Buttons", [new PadBinding(West)], AllowChord: true),
        ];

        /// <summary>
        /// Each export appends one configuration, so Assert.Single after one Apply means exactly
        /// one export happened.
        /// </summary>
        public List<ControllerConfiguration> Exported { get; } = [];

        public string ControllerConfigurationPath(ProfileDescriptor profile) => Path.Combine(ProfileDirectory(profile), "controllers.json");

        public void ExportToRuntime(ProfileDescriptor profile, ControllerConfiguration configuration) => Exported.Add(configuration);

        /// <summary>
        /// Always ready and launching /bin/true, so Play can be clicked without a real game.
        /// </summary>
        public override Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) => new(true, "Ready to play.");

        public override LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume) =>
            new("/bin/true", DataRoot, []);
    }

    /// <summary>
    /// A depth-first walk that lists each child before its own descendants, so lookups search the
    /// whole control tree.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Single throws when no control, or more than one, of that type has the name, so a renamed or
    /// duplicated control fails the test at once.
    /// </summary>
    private static T Named<T>(Form form, string name) where T : Control => All(form).OfType<T>().Single(control => control.AccessibleName == name);

    private static void Click(Form form, string name)
    {
        Named<Button>(form, name).PerformClick();
        Application.DoEvents();
    }

    /// <summary>Runs the message loop, so the page's poll timer ticks, until the condition holds.</summary>
    private static bool Until(Func<bool> done)
    {
        // At most 150 passes of 20 ms each, about three seconds. A final check of the condition
        // decides the result.
        for (var wait = 0; wait < 150 && !done(); wait++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return done();
    }

    /// <summary>Counts the window's calls to Suspend.</summary>
    private sealed class SuspendCounter : IControllerBackend
    {
        /// <summary>
        /// All pad reads go to a simulated backend, and only Suspend calls are counted, so the Play
        /// test can see whether the window released the pads.
        /// </summary>
        private readonly SimulatedControllerBackend pads = new();
        public int Suspended { get; private set; }
        public string Name => pads.Name;
        public bool IsSimulated => true;
        public bool Available => true;
        public string? UnavailableReason => null;
        public IReadOnlyList<ControllerDeviceInfo> Poll() => pads.Poll();
        public ControllerState? State(string instanceId) => pads.State(instanceId);
        public bool Rumble(string instanceId, double low, double high, int milliseconds) => false;
        public void Suspend() => Suspended++;
        public void Dispose() => pads.Dispose();
    }

    /// <summary>
    /// Reads the file as the page wrote it on disk, not the adapter's copy in memory.
    /// </summary>
    private static ControllerConfiguration Saved(PadGame game, ProfileDescriptor profile) =>
        ControllerConfigurationJson.Parse(File.ReadAllText(game.ControllerConfigurationPath(profile)));

    /// <summary>Clicks the control where the diagram draws it.</summary>
    private static void ClickOnDiagram(Form form, PhysicalControl control)
    {
        // The diagram is found by its type name. Its private CenterOf and ClickAt methods are
        // called by reflection, so the click lands on the exact point the view works out for that
        // control. Renaming either method breaks these tests.
        var diagram = All(form).Single(candidate => candidate.GetType().Name == "ControllerDiagramView");
        var type = diagram.GetType();
        var point = type.GetMethod("CenterOf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(diagram, [control]);
        type.GetMethod("ClickAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(diagram, [point]);
        Application.DoEvents();
    }

    [Fact]
    public void PageShowsThePadItsPressesAndAppliesARemap()
    {
        var game = new PadGame(root);
        var backend = new SimulatedControllerBackend();
        // The same device info is used later to look up the saved profile by its ProfileKey.
        var device = new ControllerDeviceInfo("7", "Test Pad", 0x045E, 0x02EA, "", "XBOXONE");
        var pad = backend.Connect(device);
        var controller = new LauncherController(game);
        using var form = new LauncherForm(controller, null, backend);
        form.Show();
        Click(form, "Controllers page");

        var devices = Named<ComboBox>(form, "Controller");
        // The device list fills on a poll tick, so the test waits for it instead of reading it at
        // once.
        Assert.True(Until(() => devices.Items.Count == 1), "The pad is not listed.");
        Assert.Equal("Test Pad", devices.Text);
        // A press is made by setting the button in the simulated pad's array. South shows as A on
        // the Pressed label.
        pad.Buttons[(int)South] = true;
        var pressed = All(form).OfType<Label>().Single(label => label.AccessibleName == "Pressed");
        Assert.True(Until(() => pressed.Text == "Pressed: A"), pressed.Text);
        pad.Buttons[(int)South] = false;

        // Capture needs Remap. A lone press replaces Jump's binding; Run takes a held bumper and a
        // face button as a chord.
        Named<ComboBox>(form, "Mode").SelectedIndex = (int)ControllerMode.Remap;
        var bindings = Named<ListBox>(form, "Bindings");
        // Row 0 is Jump. After Capture, the next press, B, becomes its only binding.
        bindings.SelectedIndex = 0;
        Click(form, "Capture");
        pad.Buttons[(int)East] = true;
        Assert.True(Until(() => (string)bindings.Items[0] == "Jump: B"), (string)bindings.Items[0]);
        // East is released before moving on, so it is not still held when Run's capture starts.
        pad.Buttons[(int)East] = false;
        bindings.SelectedIndex = 1;
        Click(form, "Capture");
        // LB is held and shown on the Pressed label before A joins it, so the capture records the
        // chord in that order.
        pad.Buttons[(int)LeftShoulder] = true;
        Assert.True(Until(() => pressed.Text == "Pressed: LB"), pressed.Text);
        pad.Buttons[(int)South] = true;
        Assert.True(Until(() => (string)bindings.Items[1] == "Run: LB + A"), (string)bindings.Items[1]);
        // The captures are pending until Apply, which clears HasChanges.
        Assert.True(controller.HasChanges);

        Click(form, "Apply");

        Assert.Equal("Settings applied.", All(form).OfType<Label>().Single(label => label.AccessibleName == "Status").Text);
        var saved = ControllerConfigurationJson.Parse(File.ReadAllText(game.ControllerConfigurationPath(Profile))).ProfileFor(device.ProfileKey);
        // Saved ids are lower-case hyphenated names, and a chord joins them with a plus sign.
        Assert.Equal(["east"], saved.Bindings["jump"]);
        Assert.Equal(["left-shoulder+south"], saved.Bindings["run"]);
        Assert.Equal(["left-shoulder+south"], Assert.Single(game.Exported).ProfileFor(device.ProfileKey).Bindings["run"]);
        Assert.False(controller.HasChanges);
    }

    [Fact]
    public void PlayReleasesThePadsToTheGame()
    {
        var backend = new SuspendCounter();
        using var form = new LauncherForm(new LauncherController(new PadGame(root)), null, backend);
        form.Show();
        Click(form, "Controllers page");
        // Opening the page does not suspend the backend. One Play click suspends it exactly once.
        Assert.Equal(0, backend.Suspended);
        Click(form, "Play");
        Assert.Equal(1, backend.Suspended);
    }

    [Fact]
    public void ADiagramClickInRemapBindsLikeACapturedPress()
    {
        // No pad is connected here, so every binding change in this test comes from diagram
        // clicks.
        using var form = new LauncherForm(new LauncherController(new PadGame(root)), null, new SimulatedControllerBackend());
        form.Show();
        Click(form, "Controllers page");
        var bindings = Named<ListBox>(form, "Bindings");
        bindings.SelectedIndex = 0;

        // In Test a click only picks the action bound there.
        ClickOnDiagram(form, West);
        // West is Run's button, so the selection moves to row 1, and Run's binding is unchanged.
        Assert.Equal(1, bindings.SelectedIndex);
        Assert.Equal("Run: 3", (string)bindings.Items[1]);

        // In Remap, with no pad, Capture is refused and a click binds; Run gets Jump's old button.
        Named<ComboBox>(form, "Mode").SelectedIndex = (int)ControllerMode.Remap;
        bindings.SelectedIndex = 0;
        Click(form, "Capture");
        Assert.Equal("Connect a controller to capture a button, or pick one on the diagram.", Shown(form, "Status"));
        ClickOnDiagram(form, West);
        Assert.Equal(["Jump: 3", "Run: 1"], bindings.Items.Cast<string>());
        // The status line names both actions that changed.
        Assert.Equal("Jump now uses 3. Run now uses 1.", Shown(form, "Status"));
    }

    [Fact]
    public void OwnProfileEditsAndSeatsReachTheFile()
    {
        var game = new PadGame(root);
        var backend = new SimulatedControllerBackend();
        var device = new ControllerDeviceInfo("7", "Test Pad", 0x045E, 0x02EA, "", "XBOXONE");
        backend.Connect(device);
        using var form = new LauncherForm(new LauncherController(game), null, backend);
        form.Show();
        Click(form, "Controllers page");
        Assert.True(Until(() => Named<ComboBox>(form, "Controller").Items.Count == 1));
        var rename = Named<Button>(form, "Rename");
        // Rename stays disabled while the pad uses the shared default profile.
        Assert.False(rename.Enabled);

        // The first edit gives the pad its own profile, which can then be renamed.
        Named<ComboBox>(form, "Mode").SelectedIndex = (int)ControllerMode.Remap;
        Named<ListBox>(form, "Bindings").SelectedIndex = 0;
        ClickOnDiagram(form, East);
        Assert.True(rename.Enabled);
        Named<TextBox>(form, "Profile name").Text = "Couch pad";
        Click(form, "Rename");
        // Restore all resets the bindings but keeps the pad's own profile and its new name: the
        // saved file has that name, with jump back on south.
        Click(form, "Restore all");
        Named<ComboBox>(form, "Seat").SelectedIndex = 1;
        // Giving the pad to the second seat leaves the first seat's preference null in the saved
        // file.
        Named<ComboBox>(form, "Seat controller").SelectedIndex = 1;
        Click(form, "Apply");

        var saved = Saved(game, Profile);
        var own = saved.Profiles.Single(profile => profile.DeviceKey == device.ProfileKey);
        Assert.Equal("Couch pad", own.Name);
        Assert.Equal(["south"], own.Bindings["jump"]);
        Assert.Equal([null, device.ProfileKey], saved.Players.Select(player => player.PreferredDeviceKey));

        // Forgetting the pad drops its own profile. After Apply, the saved file has no profile
        // with a device key.
        Click(form, "Forget this controller");
        Assert.False(rename.Enabled);
        Click(form, "Apply");
        Assert.DoesNotContain(Saved(game, Profile).Profiles, profile => profile.DeviceKey is not null);
    }

    [Fact]
    public void AProfileSwitchShowsAndSavesThatProfile()
    {
        var game = new PadGame(root);
        // Second gets its own stored name before the form opens, while Profile keeps the default
        // Ben.
        game.ApplySettings(Second, new Dictionary<string, JsonElement> { ["player.name"] = OptionValue.From("Kaeli") }, null);
        using var form = new LauncherForm(new LauncherController(game), null, new SimulatedControllerBackend());
        form.Show();
        var name = All(form).OfType<TextBox>().Single(box => box.Name == "player.name");
        Assert.Equal("Ben", name.Text);

        Named<ComboBox>(form, "Profile").SelectedIndex = 1;
        Assert.Equal("Kaeli", name.Text);
        // The edit is made before leaving the settings page, and the Apply below must still save
        // it to Second.
        name.Text = "Phoebe";
        Click(form, "Controllers page");
        Named<ComboBox>(form, "Mode").SelectedIndex = (int)ControllerMode.Remap;
        Named<ListBox>(form, "Bindings").SelectedIndex = 0;
        ClickOnDiagram(form, North);
        Click(form, "Apply");

        Assert.Equal("Phoebe", game.ReadSettings(Second).Values["player.name"].GetString());
        Assert.Equal(["north"], Saved(game, Second).DefaultProfile.Bindings["jump"]);
        // Nothing was written for the first profile: it has neither a controller file nor a
        // settings file.
        Assert.False(File.Exists(game.ControllerConfigurationPath(Profile)));
        Assert.False(File.Exists(Path.Combine(game.ProfileDirectory(Profile), "settings.json")));
    }
}
