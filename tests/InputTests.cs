/*
 * Exercises the controller input code end to end: device identification, layout labels and
 * capabilities, the binding editor's conflict rules, the INI, JSON and gamepad-map formats, the
 * editing session, and the SDL3 backend driven by a virtual joystick. Every test shares the
 * three-action Actions list, so expected strings such as "jump=south run=west menu=start" follow
 * from those actions' default bindings, in that order. Tests that touch disk work under a
 * temporary directory made per test instance and deleted in Dispose. The Game class keeps each
 * profile's store file under root and records every exported configuration, so tests can count
 * applies.
 */
using System.Runtime.InteropServices;
using System.Text;
using Companion.Launcher.Core;
using Companion.Launcher.Input;
using Xunit;
using static Companion.Launcher.Input.PhysicalControl;

namespace Companion.Tests;

public sealed class InputTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty directory.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("input-tests-").FullName;

    /// <summary>
    /// Recursive delete, because the tests leave store files, INI files and subdirectories behind.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Jump allows no chords, run allows them, and menu is required, so clearing menu's only
    /// binding makes Validate report it.
    /// </summary>
    private static readonly IReadOnlyList<InputActionDefinition> Actions =
    [
        new("jump", "Jump", "Buttons", [new PadBinding(South)]),
        new("run", "Run", "Buttons", [new PadBinding(West)], AllowChord: true),
        new("menu", "Menu", "Buttons", [new PadBinding(Start)], Required: true),
    ];

    /// <summary>
    /// Joins each action's bindings with commas in Actions order, so an action with no bindings
    /// shows as "jump=" with nothing after the sign.
    /// </summary>
    private static string Show(ControllerProfile profile) =>
        string.Join(" ", Actions.Select(action => action.Id + "=" + string.Join(",", profile.Bindings[action.Id])));

    private static readonly ProfileDescriptor Main = new("main", "Main", "usa");

    /// <summary>
    /// Instance id "1" is the default and shows up as the rumble log id; tests set Serial and other
    /// fields afterwards with a with-expression.
    /// </summary>
    private static ControllerDeviceInfo Pad(ushort vendor, ushort product, string name, string type = "UNKNOWN", string id = "1") =>
        new(id, name, vendor, product, "", type);

    // Stores controllers.json per profile and records each export.
    private sealed class Game(string root) : IControllerAwareGame
    {
        public IReadOnlyList<InputActionDefinition> InputActions => Actions;
        public int MaxPlayers => 2;
        public List<ControllerConfiguration> Exported { get; } = [];
        /// <summary>
        /// Each profile id gets its own subdirectory, so two sessions on the same profile share one
        /// store file.
        /// </summary>
        public string ControllerConfigurationPath(ProfileDescriptor profile) => Path.Combine(root, profile.Id, "controllers.json");
        public void ExportToRuntime(ProfileDescriptor profile, ControllerConfiguration configuration) => Exported.Add(configuration);
    }

    [Fact]
    public void DevicesAreIdentifiedByIdAndName()
    {
        (string, IdentificationConfidence) Identify(ControllerDeviceInfo device, string? manual = null) =>
            ControllerIdentifier.Identify(device, manual) is var found ? (found.LayoutId, found.Confidence) : default;
        // An exact vendor and product match outranks the generic name "Wireless Controller".
        Assert.Equal(("dualsense", IdentificationConfidence.Exact), Identify(Pad(0x054C, 0x0CE6, "Wireless Controller")));
        // Microsoft's shared Xbox 360 id stays ambiguous unless the name names another pad.
        Assert.Equal(("xbox360", IdentificationConfidence.Ambiguous), Identify(Pad(0x045E, 0x028E, "Controller")));
        Assert.Equal(("8bitdo-sn30pro", IdentificationConfidence.Likely), Identify(Pad(0x045E, 0x028E, "8BitDo SN30 Pro")));
        // Steam's virtual pad follows the type Steam reports, unless its name is recognised.
        Assert.Equal(("playstation4", IdentificationConfidence.Ambiguous), Identify(Pad(0x28DE, 0x11FF, "Steam Virtual Gamepad", "PS4")));
        Assert.Equal("switch-pro", Identify(Pad(0x28DE, 0x11FF, "Switch Pro via Steam", "XBOXONE")).Item1);
        // A vendor with no product match still gets one of its layouts, but only as Ambiguous.
        Assert.Equal(("8bitdo-sn30pro", IdentificationConfidence.Ambiguous), Identify(Pad(0x2DC8, 0x9999, "Gamepad")));
        // With unmatched ids the reported type string decides, case-insensitively here, and gives
        // Likely; with neither, the generic layout is Unknown.
        Assert.Equal(("xbox", IdentificationConfidence.Likely), Identify(Pad(1, 2, "Pad", "xboxone")));
        Assert.Equal(("generic", IdentificationConfidence.Unknown), Identify(Pad(1, 2, "Pad")));
        // A saved manual choice wins.
        Assert.Equal(("snes", IdentificationConfidence.Manual), Identify(Pad(0x054C, 0x0CE6, "x"), "snes"));
        // The last name is a known brand with an unlisted model, so FromName returns null rather
        // than a guess.
        Assert.Equal(["dualsense-edge", "joycon-pair", "joycon-single", "switch2-pro", "xbox-elite", "8bitdo-sn30pro-usb", null],
            new[] { "DualSense Edge", "Joy-Con (L/R)", "Joy-Con (L)", "Switch 2 Pro Controller", "Xbox Elite Controller", "8BitDo SN30 Pro USB", "8BitDo Ultimate" }
                .Select(ControllerIdentifier.FromName));

        // Duplicates by instance id, or by serial on the same hardware, are dropped.
        var device = Pad(0x054C, 0x0CE6, "DualSense  Controller!") with { Serial = "s1" };
        // The key is the lowercase hex vendor and product, then the name lowercased with each run
        // of other characters turned into one hyphen and trailing ones dropped: "DualSense
        // Controller!" becomes "dualsense-controller".
        Assert.Equal("054c:0ce6:dualsense-controller", device.ProfileKey);
        // Of the five entries, the repeated "1" goes by instance id and "2" shares serial s1 on
        // the same hardware; "3" has a new serial and "4" a different product, so both stay.
        Assert.Equal(["1", "3", "4"], ControllerIdentifier.Deduplicate([device, device, device with { InstanceId = "2" },
            device with { InstanceId = "3", Serial = "s2" }, device with { InstanceId = "4", Product = 1 }]).Select(value => value.InstanceId));
    }

    [Fact]
    public void LayoutsLabelAndLimitTheirControls()
    {
        // Automatic is not a layout of its own and resolves to the generic one.
        Assert.Equal("generic", ControllerLayouts.Get(ControllerLayouts.Automatic).Id);
        // Overrides win over the style's set; the rest follows the style.
        Assert.Equal(["Back", "A", "LS↑"], new[] { Back, South, LeftStickUp }.Select(ControllerLayouts.Get("xbox360").Label));
        Assert.Equal(["Share", "Options", "L↑"], new[] { Back, Start, LeftStickUp }.Select(ControllerLayouts.Get("playstation4").Label));
        // The modifier is described first, so PadBinding(South, LeftShoulder) reads shoulder, then
        // face button.
        Assert.Equal("L1 + ✕", new PadBinding(South, LeftShoulder).Describe(ControllerLayouts.Get("dualsense")));
        // Auto has no set of its own and reads as generic.
        Assert.Equal(["1", "Pad", "P3"], new[] { South, Touchpad, LeftPaddle1 }.Select(control => PromptSets.Label(PromptStyle.Auto, control)));

        // The full layout's capabilities feed the diagram checks below.
        var pad = ControllerLayouts.Get("xbox").Capabilities;
        var joycon = ControllerLayouts.Get("joycon-single").Capabilities;
        // That layout has one stick and no triggers, which Assign uses further down to refuse a
        // right-stick binding.
        Assert.True(joycon.Has(LeftStickUp) && !joycon.Has(RightStickUp) && !joycon.Has(LeftTrigger));
        Assert.False(ControllerLayouts.Get("snes").Capabilities.Has(LeftStickPress));
        Assert.All(["snes", "8bitdo-sn30"], id => Assert.False(ControllerLayouts.Get(id).Capabilities.Has(RightStickUp)));

        // The diagram draws only what the layout has; a stick's circle is its press.
        var diagram = ControllerDiagrams.Get("xbox");
        // The point falls inside the left stick's circle, so the hit is the stick press, not a
        // direction.
        Assert.Equal(LeftStickPress, diagram.HitTest(290, 322, pad));
        // The diagram omits controls the capabilities lack, here the paddles.
        Assert.DoesNotContain(diagram.VisibleControls(pad), control => control.Control == RightPaddle1);
    }

    [Fact]
    public void BindingEditorRules()
    {
        // The default profile gives each action the first binding from its definition.
        var profile = ControllerConfiguration.CreateDefault(Actions).DefaultProfile;
        var south = new PadBinding(South);

        // Run takes south in slot 0; jump held south, so under Swap jump receives run's old west,
        // reported as DisplacedTo.
        var (swapped, change) = BindingEditor.Assign(profile, Actions, "run", south, 0, ConflictPolicy.Swap);
        Assert.Equal(("jump", "west"), (change.Conflict?.ActionId, change.DisplacedTo));
        Assert.Equal("jump=west run=south menu=start", Show(swapped));

        // Replace takes south from jump and gives it nothing in return, leaving jump empty.
        var (replaced, _) = BindingEditor.Assign(profile, Actions, "run", south, 0, ConflictPolicy.Replace);
        Assert.Equal("jump= run=south menu=start", Show(replaced));

        // Slot 1 is one past run's only binding, so the binding is appended; Allow leaves jump's
        // south in place and still reports the conflict.
        var (allowed, allowChange) = BindingEditor.Assign(profile, Actions, "run", south, 1, ConflictPolicy.Allow);
        Assert.NotNull(allowChange.Conflict);
        Assert.Equal("jump=south run=west,south menu=start", Show(allowed));
        // The shared binding is listed once, with both action ids.
        Assert.Equal([("jump", "run", south)], BindingEditor.AllConflicts(allowed, Actions));
        // The caller's profile is never changed.
        Assert.Equal("jump=south run=west menu=start", Show(profile));

        // Chords only where allowed; slots past the end append, out of range throw, and a binding moves rather than repeats.
        var chord = new PadBinding(South, LeftShoulder);
        // Jump has AllowChord false, so a chord there throws rather than being reduced to one
        // control.
        Assert.Throws<InvalidOperationException>(() => BindingEditor.Assign(profile, Actions, "jump", chord, 0, ConflictPolicy.Swap));
        var (withChord, _) = BindingEditor.Assign(profile, Actions, "run", chord, 1, ConflictPolicy.Swap);
        Assert.Equal("jump=south run=west,left-shoulder+south menu=start", Show(withChord));

        // Run holds two bindings after slot-1 appends, so slot 2 is the first out-of-range index
        // on the original profile, which has only one.
        Assert.Throws<ArgumentOutOfRangeException>(() => BindingEditor.Assign(profile, Actions, "run", chord, 2, ConflictPolicy.Swap));
        // The chord already sits in slot 1; assigning it to slot 0 replaces west and removes the
        // slot-1 copy rather than leaving a duplicate.
        Assert.Equal("jump=south run=left-shoulder+south menu=start", Show(BindingEditor.Assign(withChord, Actions, "run", chord, 0, ConflictPolicy.Swap).Profile));

        var joycon = ControllerLayouts.Get("joycon-single").Capabilities;
        // Passing that layout's capabilities makes Assign reject a control the layout lacks.
        Assert.Throws<InvalidOperationException>(() => BindingEditor.Assign(profile, Actions, "jump", new PadBinding(RightStickUp), 0, ConflictPolicy.Swap, joycon));

        // Clear returns a new profile, so the shared default profile is untouched when the
        // bindings below are overwritten.
        var broken = BindingEditor.Clear(profile, "menu", 0);
        (broken.Bindings["jump"], broken.Bindings["run"]) = (["south", "east", "north"], ["bogus"]);
        // Messages come out in Actions order; three bindings exceed jump's limit, an unparsable
        // string is named, and a required action with none is flagged.
        Assert.Equal(["Jump has too many bindings.", "Run: Unknown controller binding: bogus", "Menu needs a controller binding."], BindingEditor.Validate(broken, Actions));
        // RestoreAll puts back every action's default bindings, which clears all three problems.
        Assert.Empty(BindingEditor.Validate(BindingEditor.RestoreAll(broken, Actions), Actions));
    }

    private static ControllerConfiguration Sample()
    {
        var configuration = ControllerConfiguration.CreateDefault(Actions);
        // Bindings is copied into a new dictionary before run is changed, so the default profile
        // keeps run=west.
        var device = configuration.DefaultProfile with
        {
            Id = "pad", Name = "My\npad", DeviceKey = "054c:0ce6:dualsense", Layout = "custom",
            Vibration = new(false, 80), LeftStick = new(0.12345, 0.05, 1.5, InvertY: true),
            Bindings = new(configuration.DefaultProfile.Bindings) { ["run"] = ["left-shoulder+south"] },
        };
        // Players are listed seat 2 first; the INI test expects them written in seat order.
        return configuration with
        {
            Profiles = [configuration.DefaultProfile with { Layout = "playstation4" }, device],
            Players = [new(2, "054c:0ce6:dualsense", "pad"), new(1)],
        };
    }

    [Fact]
    public void InputIniIsWrittenWithProfilesAndSeats()
    {
        // The output uses "\n" line endings and blank lines between sections, which the Contains
        // checks depend on.
        var text = CompanionInputIni.Write(Sample(), Actions);
        // The prompt style follows from the layout: layout playstation4 gives prompts=playstation.
        Assert.Contains("\n[companion-input]\nversion=1\n\n[profile default]\nname=Default\ndevice=\nlayout=playstation4\nprompts=playstation\n", text);
        // A custom layout without a diagram is written as generic; the name loses its line break.
        Assert.Contains("\n[profile pad]\nname=Mypad\ndevice=054c:0ce6:dualsense\nlayout=generic\nprompts=generic\n" +
            "left_stick=0.123,0.05,1.5,0,1\nright_stick=0.1,0.02,1,0,0\nswap_sticks=0\ntriggers=0.05,0.5\nvibration=0\n" +
            "action.jump=south\naction.run=left-shoulder+south\naction.menu=start\n", text);
        // Player 1 has no device or profile and still gets both keys, written empty.
        Assert.EndsWith("\n[player 1]\ndevice=\nprofile=\n\n[player 2]\ndevice=054c:0ce6:dualsense\nprofile=pad\n", text);
        var path = Path.Combine(root, "game", "companion-input.ini");
        // WriteFile creates the missing "game" directory.
        CompanionInputIni.WriteFile(path, Sample(), Actions);
        CompanionInputIni.WriteFile(path, ControllerConfiguration.CreateDefault(Actions), Actions);
        // The second write replaces the first entirely, so nothing of Sample's larger text is left
        // in the file.
        Assert.Equal(CompanionInputIni.Write(ControllerConfiguration.CreateDefault(Actions), Actions), File.ReadAllText(path));
    }

    [Fact]
    public void SnesRecompMapRoundTrips()
    {
        var actions = SnesRecompGamepadMap.SnesActions();
        var ids = SnesRecompGamepadMap.SnesActionIds();
        var profile = ControllerConfiguration.CreateDefault(actions).DefaultProfile;
        // Written from the default bindings, the map equals DefaultControls, so the action
        // defaults and the map defaults agree.
        Assert.Equal(SnesRecompGamepadMap.DefaultControls, SnesRecompGamepadMap.Write(profile, ids));

        // Twelve comma-separated entries, one per SNES action id in order; "Lb+A" is a chord and
        // "None" means no binding.
        const string custom = "DpadUp, DpadDown, DpadLeft, DpadRight, Back, Start, Lb+A, B, None, X, Lb, Rb";
        var read = SnesRecompGamepadMap.Read(custom, ids);
        // "Lb+A" reads as a shoulder-modified south press.
        Assert.Equal(["left-shoulder+south"], read["snes.a"]);
        Assert.Empty(read["snes.x"]);
        // shoulderAsLb makes the shoulder write back as "Lb", so the text round-trips exactly.
        Assert.Equal(custom, SnesRecompGamepadMap.Write(profile with { Bindings = read }, ids, shoulderAsLb: true));
        // A token outside the map's vocabulary makes Read throw instead of skipping it.
        Assert.Throws<FormatException>(() => SnesRecompGamepadMap.Read(custom.Replace("Rb", "Touch"), ids));
        // A 0.25 deadzone maps to 8192, a quarter of 32768.
        Assert.Equal(8192, SnesRecompGamepadMap.Deadzone(profile with { LeftStick = new(0.25) }));
    }

    [Fact]
    public void ConfigurationStoreRefusesStaleWritesAndBadFiles()
    {
        var store = new ControllerConfigurationStore(Path.Combine(root, "controllers.json"));
        // A missing file yields no configuration but still a revision, which a first Write must
        // present.
        var (nothing, missing) = store.Read();
        Assert.Null(nothing);
        // Write returns the new revision; the old one is now stale, so the same write again
        // throws.
        var revision = store.Write(Sample(), missing);
        Assert.Throws<SettingsConflictException>(() => store.Write(Sample(), missing));
        var (read, current) = store.Read();
        Assert.Equal(revision, current);
        // A device key with its own profile gets it; any other key falls back to the default
        // profile.
        Assert.Equal(("pad", "default"), (read!.ProfileFor("054c:0ce6:dualsense").Id, read.ProfileFor("other").Id));

        // A byte order mark is skipped and unknown properties survive the next write.
        File.WriteAllBytes(store.FilePath, [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(ControllerConfigurationJson.Serialize(read).Replace("\"schemaVersion\"", "\"future\": 7, \"schemaVersion\""))]);
        // Reading twice keeps the configuration and revision consistent, since no write happens
        // between the two reads.
        store.Write(store.Read().Configuration!, store.Read().Revision);
        Assert.Contains("\"future\": 7", File.ReadAllText(store.FilePath));

        // Serialize accepts the extra copy of the default profile under id "two", but Parse
        // rejects it as invalid data.
        Assert.Throws<InvalidDataException>(() => ControllerConfigurationJson.Parse(ControllerConfigurationJson.Serialize(read with { Profiles = [.. read.Profiles, read.DefaultProfile with { Id = "two" }] })));
    }

    [Fact]
    public void SessionDraftsAppliesAndReloads()
    {
        // With no store file yet, the session starts from a migrated default draft with one player
        // per seat, two here.
        var game = new Game(root);
        var backend = new SimulatedControllerBackend();
        using var session = new ControllerSession(game, Main, backend);
        Assert.True(session.Migrated);
        Assert.Equal([1, 2], session.Draft.Players.Select(player => player.Seat));

        // Everything minus the touchpad: the second paddle also comes back false below, so that
        // limit comes from the layout and the touchpad limit from the report.
        backend.Connect(Pad(0x054C, 0x0DF2, "DualSense Edge") with { Reported = ControllerCapabilities.Everything with { Touchpad = false } });
        session.Poll();
        // Polling picks up the new device and switches the layout and labels to it.
        Assert.Equal(("dualsense-edge", "✕"), (session.Layout.Id, session.Label(South)));
        // Detected layouts are limited by what the device reports.
        var capabilities = session.Capabilities;
        Assert.Equal((true, false, false), (capabilities.Has(LeftPaddle1), capabilities.Has(LeftPaddle2), capabilities.Has(Touchpad)));

        // The first edit on a pad gives it its own profile, in the draft only.
        session.Assign("jump", new PadBinding(East), 0, ConflictPolicy.Swap);
        Assert.True(session.EditingDeviceProfile && session.HasChanges);
        Assert.False(File.Exists(session.StorePath));
        // Apply writes the store file, exports once, and clears both the change flag and Migrated.
        session.Apply();
        Assert.False(session.HasChanges || session.Migrated);
        Assert.Equal(["east"], Assert.Single(game.Exported).ProfileFor("054c:0df2:dualsense-edge").Bindings["jump"]);

        session.SetPrompts(PromptStyle.Nintendo);
        Assert.Equal("B", session.Label(South));
        // Reload discards the unapplied prompt change and rereads the file.
        session.Reload();
        Assert.False(session.HasChanges);
        Assert.Equal("✕", session.Label(South));

        // Another writer changes the file: this session's apply is refused and nothing is exported.
        using (var other = new ControllerSession(game, Main, new SimulatedControllerBackend()))
        {
            Assert.False(other.Migrated);
            other.Rename("Other");
            other.Apply();
        }
        session.Rename("Mine");
        // This session still holds the older revision, so Apply throws before exporting; the two
        // exports are the first session's and the other's.
        Assert.Throws<SettingsConflictException>(session.Apply);
        Assert.Equal(2, game.Exported.Count);
        session.ClearBinding("menu", 0);
        // The message is prefixed with the edited profile's name, which Rename set to "Mine".
        Assert.Equal(["Mine: Menu needs a controller binding."], session.Validate());
        // This draft is also stale, yet validation is reported, so Apply validates before checking
        // the revision.
        Assert.Throws<SettingsValidationException>(session.Apply);
    }

    [Fact]
    public void SessionCapturesPressesAndChords()
    {
        var backend = new SimulatedControllerBackend();
        using var session = new ControllerSession(new Game(root), Main, backend);
        // Connect returns the simulated pad whose buttons, axes and triggers the test sets before
        // each Poll.
        var pad = backend.Connect(Pad(0x045E, 0x0B12, "Xbox Wireless Controller") with { Rumble = true });
        session.Poll();
        // Capture is refused outside Remap mode.
        Assert.Throws<InvalidOperationException>(() => session.BeginCapture("run", 0));
        session.Mode = ControllerMode.Remap;
        var captured = new List<(string, int, PadBinding)>();
        // Captured receives the action id, slot and binding once capture finishes.
        session.Captured += (action, slot, binding) => captured.Add((action, slot, binding));

        // A control held when capture begins is ignored until released.
        pad.Buttons[(int)South] = true;
        session.Poll();
        session.BeginCapture("jump", 1);
        // South is still held from before capture began, so this poll captures nothing.
        session.Poll();
        pad.Buttons[(int)South] = false;
        // Past the stick threshold to the left, read as the LeftStickLeft direction.
        pad.LeftX = -0.8;
        session.Poll();
        Assert.Equal(("jump", 1, new PadBinding(LeftStickLeft)), Assert.Single(captured));

        // On a chord action a shoulder waits for a second control.
        pad.LeftX = 0;
        session.BeginCapture("run", 0);
        pad.Buttons[(int)LeftShoulder] = true;
        session.Poll();
        // A shoulder alone on a chord action leaves capture open, waiting for a second control.
        Assert.NotNull(session.Capturing);
        pad.RightTrigger = 0.9;
        session.Poll();
        // The shoulder becomes the modifier and the trigger the main control.
        Assert.Equal(new PadBinding(RightTrigger, LeftShoulder), captured[1].Item3);
        // Released alone, the shoulder is captured by itself.
        pad.RightTrigger = 0;
        pad.Buttons[(int)LeftShoulder] = false;
        session.Poll();
        session.BeginCapture("run", 0);
        pad.Buttons[(int)LeftShoulder] = true;
        session.Poll();
        pad.Buttons[(int)LeftShoulder] = false;
        session.Poll();
        Assert.Equal(new PadBinding(LeftShoulder), captured[2].Item3);

        // 80% strength with rumble on; the device reported Rumble = true, so TestVibration reports
        // success.
        session.SetVibration(new(true, 80));
        Assert.True(session.TestVibration());
        var log = Assert.Single(backend.RumbleLog);
        // The single test pulse sends 0.8 to the low motor, 0.48 to the high one, for 450 ms.
        Assert.Equal(("1", 0.8, 0.48, 450), (log.Id, log.Low, Math.Round(log.High, 2), log.Milliseconds));
    }

    /// <summary>
    /// Passed to SDL_AttachVirtualJoystick by pointer, so field order, sizes and padding must match
    /// the native structure exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct VirtualJoystickDesc
    {
        public uint Version;
        public ushort Type, Padding, Vendor, Product, Axes, Buttons, Balls, Hats, Touchpads, Sensors, Padding2, Padding3;
        public uint ButtonMask, AxisMask;
        /// <summary>
        /// Each callback and pointer field is pointer-sized; only Name and Rumble are filled, the
        /// rest stay zero.
        /// </summary>
        public IntPtr Name, TouchpadDescs, SensorDescs, UserData, Update, SetPlayerIndex, Rumble, RumbleTriggers, SetLed, SendEffect, SetSensorsEnabled, Cleanup;
    }

    /// <summary>
    /// Cdecl to match the native callback; the byte return reports whether the rumble was accepted.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte RumbleCallback(IntPtr userData, ushort low, ushort high);

    // libSDL3.so is opened by path, as the backend does: the runner may shadow-copy this assembly.
    [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string file, int mode);
    [DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr handle, string name);

    [Fact]
    public unsafe void Sdl3BackendReadsAVirtualGamepad()
    {
        // An empty argument list is passed; Available is false when SDL3 cannot be loaded, with
        // the reason as the failure message.
        using var backend = new Sdl3ControllerBackend([]);
        Assert.True(backend.Available, backend.UnavailableReason);
        // Same library file the backend uses, so the virtual joystick is attached in the SDL
        // instance the backend polls.
        var sdl = dlopen(Path.Combine(AppContext.BaseDirectory, "libSDL3.so"), 2);
        var attach = (delegate* unmanaged[Cdecl]<VirtualJoystickDesc*, uint>)dlsym(sdl, "SDL_AttachVirtualJoystick");
        var detach = (delegate* unmanaged[Cdecl]<uint, byte>)dlsym(sdl, "SDL_DetachVirtualJoystick");
        var openJoystick = (delegate* unmanaged[Cdecl]<uint, IntPtr>)dlsym(sdl, "SDL_OpenJoystick");
        var closeJoystick = (delegate* unmanaged[Cdecl]<IntPtr, void>)dlsym(sdl, "SDL_CloseJoystick");
        var setButton = (delegate* unmanaged[Cdecl]<IntPtr, int, byte, byte>)dlsym(sdl, "SDL_SetJoystickVirtualButton");
        var setAxis = (delegate* unmanaged[Cdecl]<IntPtr, int, short, byte>)dlsym(sdl, "SDL_SetJoystickVirtualAxis");
        var rumbles = new List<(ushort, ushort)>();
        // Returns 1 to tell SDL the rumble succeeded, recording the raw motor values.
        RumbleCallback rumble = (_, low, high) => { rumbles.Add((low, high)); return 1; };
        var name = Marshal.StringToHGlobalAnsi("Virtual DualSense");
        var desc = new VirtualJoystickDesc
        {
            Version = (uint)Marshal.SizeOf<VirtualJoystickDesc>(), Type = 1, Vendor = 0x054C, Product = 0x0CE6,
            Axes = 6, Buttons = 21, ButtonMask = (1u << 21) - 1, AxisMask = 0x3F, Name = name,
            Rumble = Marshal.GetFunctionPointerForDelegate(rumble),
        };
        // A zero id means the attach failed.
        var id = attach(&desc);
        Assert.NotEqual(0u, id);
        // Opening the joystick gives the handle that the virtual button and axis setters need.
        var joystick = openJoystick(id);
        try
        {
            // The backend lists every device; the one matching the attached id is picked out, and
            // its instance id is the SDL id as text.
            var device = Assert.Single(backend.Poll(), value => value.InstanceId == id.ToString());
            Assert.Equal(("Virtual DualSense", "054c:0ce6", 32, true), (device.Name, device.HardwareId, device.Guid.Length, device.Rumble));
            Assert.False(backend.State(device.InstanceId)!.Pressed().Any());

            // PhysicalControl values are used directly as virtual button indices, so East and
            // DpadUp must line up with the backend's button numbering.
            setButton(joystick, (int)East, 1);
            setButton(joystick, (int)DpadUp, 1);
            // Axis 0 fully negative reads as LeftX -1.0; axis 3 at half positive reads as
            // RightStickDown; axis 5 at maximum reads as RightTrigger 1.0.
            setAxis(joystick, 0, short.MinValue);
            setAxis(joystick, 3, 16384);
            setAxis(joystick, 5, short.MaxValue);
            backend.Poll();
            var state = backend.State(device.InstanceId)!;
            // Buttons come first, then the trigger, then stick directions; the left trigger stays
            // at 0.0.
            Assert.Equal([East, DpadUp, RightTrigger, LeftStickLeft, RightStickDown], state.Pressed());
            Assert.Equal((-1.0, 1.0, 0.0), (state.LeftX, state.RightTrigger, state.LeftTrigger));

            // Full low and half high for 100 ms, seen by the callback as ushort.MaxValue and
            // 32768.
            Assert.True(backend.Rumble(device.InstanceId, 1, 0.5, 100));
            Assert.Equal([(ushort.MaxValue, (ushort)32768)], rumbles);
            // Suspend drops device state, so State returns null for a device that is still
            // attached.
            backend.Suspend();
            Assert.Null(backend.State(device.InstanceId));
        }
        finally
        {
            // Close and detach come before the name is freed, so SDL never holds a pointer to
            // freed memory.
            closeJoystick(joystick);
            detach(id);
            Marshal.FreeHGlobal(name);
            // Keeps the delegate alive until after detach; otherwise the collector could free it
            // while SDL still holds its function pointer.
            GC.KeepAlive(rumble);
        }
    }
}
