using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.Input;
using Companion.Launcher.Windows;
using Xunit;
using static Companion.Launcher.Input.PhysicalControl;

namespace Companion.Tests;

/// <summary>
/// The launcher window's controllers page, shown under Xvfb and driven through its own controls
/// with a simulated pad.
/// </summary>
[Collection("Window")]
public sealed class ControllersPageTests : IDisposable
{
    private static readonly ProfileDescriptor Profile = new("main", "Main", "standard");

    private static readonly GameDefinition PadDefinition = new(
        "pad-test", "Pad Test", "A game made for these tests.",
        [new("player.name", "Game", "Player name", OptionKind.Text, OptionValue.From("Ben"))]);

    private readonly string root = Path.Combine(Path.GetTempPath(), "controllers-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root))
            Directory.Delete(root, true);
    }

    /// <summary>Stores controllers.json under the data root and records each export.</summary>
    private sealed class PadGame(string root) : JsonGameAdapterBase(PadDefinition, [Profile], root), IControllerAwareGame
    {
        public IReadOnlyList<InputActionDefinition> InputActions { get; } =
        [
            new("jump", "Jump", "Buttons", [new PadBinding(South)]),
            new("run", "Run", "Buttons", [new PadBinding(West)], AllowChord: true),
        ];

        public List<ControllerConfiguration> Exported { get; } = [];

        public string ControllerConfigurationPath(ProfileDescriptor profile) => Path.Combine(DataRoot, "controllers.json");

        public void ExportToRuntime(ProfileDescriptor profile, ControllerConfiguration configuration) => Exported.Add(configuration);

        public override Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) => new(true, "Ready to play.");

        public override LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume) =>
            new("/bin/true", DataRoot, []);
    }

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    private static T Named<T>(Form form, string name) where T : Control => All(form).OfType<T>().Single(control => control.AccessibleName == name);

    private static void Click(Form form, string name)
    {
        Named<Button>(form, name).PerformClick();
        Application.DoEvents();
    }

    /// <summary>Runs the message loop, so the page's poll timer ticks, until the condition holds.</summary>
    private static bool Until(Func<bool> done)
    {
        for (var wait = 0; wait < 150 && !done(); wait++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return done();
    }

    [Fact]
    public void PageShowsThePadItsPressesAndAppliesARemap()
    {
        var game = new PadGame(root);
        var backend = new SimulatedControllerBackend();
        var device = new ControllerDeviceInfo("7", "Test Pad", 0x045E, 0x02EA, "", "XBOXONE");
        var pad = backend.Connect(device);
        var controller = new LauncherController(game);
        using var form = new LauncherForm(controller, null, backend);
        form.Show();
        Click(form, "Controllers page");

        var devices = Named<ComboBox>(form, "Controller");
        Assert.True(Until(() => devices.Items.Count == 1), "The pad is not listed.");
        Assert.Equal("Test Pad", devices.Text);
        pad.Buttons[(int)South] = true;
        var pressed = All(form).OfType<Label>().Single(label => label.AccessibleName == "Pressed");
        Assert.True(Until(() => pressed.Text == "Pressed: A"), pressed.Text);
        pad.Buttons[(int)South] = false;

        // Capture needs Remap. A lone press replaces Jump's binding; Run takes a held bumper and a
        // face button as a chord.
        Named<ComboBox>(form, "Mode").SelectedIndex = (int)ControllerMode.Remap;
        var bindings = Named<ListBox>(form, "Bindings");
        bindings.SelectedIndex = 0;
        Click(form, "Capture");
        pad.Buttons[(int)East] = true;
        Assert.True(Until(() => (string)bindings.Items[0] == "Jump: B"), (string)bindings.Items[0]);
        pad.Buttons[(int)East] = false;
        bindings.SelectedIndex = 1;
        Click(form, "Capture");
        pad.Buttons[(int)LeftShoulder] = true;
        Assert.True(Until(() => pressed.Text == "Pressed: LB"), pressed.Text);
        pad.Buttons[(int)South] = true;
        Assert.True(Until(() => (string)bindings.Items[1] == "Run: LB + A"), (string)bindings.Items[1]);
        Assert.True(controller.HasChanges);

        Click(form, "Apply");

        Assert.Equal("Settings applied.", All(form).OfType<Label>().Single(label => label.AccessibleName == "Status").Text);
        var saved = ControllerConfigurationJson.Parse(File.ReadAllText(game.ControllerConfigurationPath(Profile))).ProfileFor(device.ProfileKey);
        Assert.Equal(["east"], saved.Bindings["jump"]);
        Assert.Equal(["left-shoulder+south"], saved.Bindings["run"]);
        Assert.Equal(["left-shoulder+south"], Assert.Single(game.Exported).ProfileFor(device.ProfileKey).Bindings["run"]);
        Assert.False(controller.HasChanges);
    }
}
