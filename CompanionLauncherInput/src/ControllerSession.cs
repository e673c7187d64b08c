namespace Companion.Launcher.Input;

using Companion.Launcher.Core;

// A controller settings section: edits one game's controller configuration for a
// profile, kept in its own store, with device polling, binding capture and a
// vibration test. Every edit lands in a draft until it is applied.
public sealed class ControllerSession : IDraftExtension, IDisposable
{
    private readonly IControllerAwareGame game;
    private ProfileDescriptor profile;
    private ControllerConfiguration saved;
    private string savedJson;
    private string revision;
    private ControllerConfigurationStore store;
    /// <summary>
    /// The modifier candidate held during a chord capture; null while nothing is held.
    /// </summary>
    private PhysicalControl? captureHeld;
    /// <summary>
    /// Controls already down when capture began. It only shrinks as they are released, so they
    /// never count as new presses.
    /// </summary>
    private HashSet<PhysicalControl> captureBaseline = new();

    public ControllerSession(IControllerAwareGame game, ProfileDescriptor profile, IControllerBackend backend)
    {
        this.game = game;
        this.profile = profile;
        Backend = backend;
        store = new ControllerConfigurationStore(game.ControllerConfigurationPath(profile));
        (saved, revision) = Load();
        savedJson = ControllerConfigurationJson.Serialize(saved);
        // Edits go to a separate copy, so the saved snapshot stays the base that HasChanges and
        // Reload compare against.
        Draft = saved.DeepCopy();
    }

    public string Name => "controllers";

    public IReadOnlyList<InputActionDefinition> Actions => game.InputActions;

    public ControllerRuntimeFeatures Features => game.RuntimeFeatures;

    // How many players the game supports; every seat up to it gets an assignment.
    public int MaxPlayers => Math.Clamp(game.MaxPlayers, 1, 8);

    public int Seat { get; set; } = 1;

    public IControllerBackend Backend { get; }

    public ControllerConfiguration Draft { get; private set; }

    /// <summary>
    /// Compares serialized JSON rather than references, so an edit undone by hand reports no
    /// changes again.
    /// </summary>
    public bool HasChanges => ControllerConfigurationJson.Serialize(Draft) != savedJson;

    // True when nothing was stored yet and the game's own settings, or the
    // defaults, were read instead.
    public bool Migrated { get; private set; }

    public string StorePath => store.FilePath;

    public ControllerMode Mode { get; set; } = ControllerMode.Test;

    public IReadOnlyList<ControllerDeviceInfo> Devices { get; private set; } = Array.Empty<ControllerDeviceInfo>();

    // Which pad the picture and its buttons describe. Null follows the seat's
    // preference, and failing that the first device.
    public string? SelectedDeviceId { get; private set; }

    public ControllerDeviceInfo? SelectedDevice => Devices.FirstOrDefault(device => device.InstanceId == SelectedDeviceId);

    public ControllerState? State { get; private set; }

    public PhysicalControl? Selected { get; set; }

    // (action, slot) while the next press will be assigned.
    public (string ActionId, int Slot)? Capturing { get; private set; }

    public event Action? Changed;

    private (ControllerConfiguration Configuration, string Revision) Load()
    {
        var (configuration, revision) = store.Read();
        if (configuration is not null)
        {
            Migrated = false;
            return (Normalize(configuration), revision);
        }

        Migrated = true;
        // Migrated is set before Normalize, so it records only whether the store held anything.
        return (Normalize(game.ImportExisting(profile) ?? ControllerConfiguration.CreateDefault(Actions)), revision);
    }

    private ControllerConfiguration Normalize(ControllerConfiguration configuration)
    {
        // An action missing from a profile's bindings gets its defaults, so a
        // newly added action is never silently unbound.
        var profiles = configuration.Profiles.Select(value =>
        {
            // The lists are copied, so added defaults never alter the loaded configuration's own
            // lists.
            var bindings = value.Bindings.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.ToList(),
                StringComparer.Ordinal);
            foreach (var action in Actions)
            {
                if (!bindings.ContainsKey(action.Id))
                {
                    bindings[action.Id] = action.Defaults.Select(binding => binding.ToString()).ToList();
                }
            }
            return value with { Bindings = bindings };
        }).ToList();
        // Seats are appended from Count+1. With 2 stored seats and MaxPlayers 4, seats 3 and 4 are
        // added. Stored seats beyond MaxPlayers are kept.
        var players = configuration.Players.Count == 0
            ? new List<PlayerAssignment> { new(1, null, null) }
            : configuration.Players.ToList();
        for (var seat = players.Count + 1; seat <= MaxPlayers; seat++)
        {
            players.Add(new PlayerAssignment(seat, null, null));
        }
        return configuration with { Profiles = profiles, Players = players };
    }

    public IReadOnlyList<string> Validate() =>
        Draft.Profiles.SelectMany(value => BindingEditor.Validate(value, Actions).Select(error =>
            (value.DeviceKey is null ? "" : value.Name + ": ") + error)).ToArray();

    public void Apply()
    {
        var errors = Validate();
        if (errors.Count > 0)
        {
            throw new SettingsValidationException(errors);
        }

        // Compared before anything is exported or written, so a conflict leaves both the game and
        // the store untouched.
        if (store.Read().Revision != revision)
        {
            // Another session wrote the file after this one loaded it. Writing
            // now would erase that data.
            throw new SettingsConflictException();
        }

        // Saved gets its own copy, so later draft edits cannot alter it.
        var final = Draft.DeepCopy();
        game.ExportToRuntime(profile, final);
        // Write takes the revision this session loaded and returns the new one that later checks
        // compare against.
        revision = store.Write(final, revision);
        saved = final;
        savedJson = ControllerConfigurationJson.Serialize(saved);
        Migrated = false;
        Changed?.Invoke();
    }

    public void Reload() => Reload(false);

    private void Reload(bool force)
    {
        // Skips only when there are no local edits and the file is unchanged. Otherwise the draft
        // is discarded and replaced.
        if (!force && !HasChanges && store.Read().Revision == revision)
        {
            return;
        }

        // Cancelled first, so a pending capture cannot land in the replaced draft.
        CancelCapture();
        (saved, revision) = Load();
        savedJson = ControllerConfigurationJson.Serialize(saved);
        Draft = saved.DeepCopy();
        Changed?.Invoke();
    }

    public void ProfileChanged(ProfileDescriptor next)
    {
        profile = next;
        store = new ControllerConfigurationStore(game.ControllerConfigurationPath(next));
        // Forced, because the new profile's file is unrelated to the current revision. Unapplied
        // edits are dropped.
        Reload(force: true);
    }

    // Call this repeatedly. Devices come and go while a dialog is open, and a
    // controller test is exactly where someone plugs one in.
    public void Poll()
    {
        if (Backend is null || !Backend.Available)
        {
            Devices = Array.Empty<ControllerDeviceInfo>();
            State = null;
            return;
        }

        // Joined instance ids detect additions, removals and reordering between polls.
        var before = string.Join("|", Devices.Select(device => device.InstanceId));
        Devices = Backend.Poll();
        var changed = before != string.Join("|", Devices.Select(device => device.InstanceId));
        // A new pick happens only when there is no selection or the selected pad disappeared. It
        // prefers the current seat's preferred device key.
        if (SelectedDeviceId is null || SelectedDevice is null)
        {
            var preferred = Draft.Players.FirstOrDefault(player => player.Seat == Seat)?.PreferredDeviceKey;
            var next = Devices.FirstOrDefault(device => device.ProfileKey == preferred) ?? Devices.FirstOrDefault();
            if (next?.InstanceId != SelectedDeviceId)
            {
                SelectedDeviceId = next?.InstanceId;
                changed = true;
            }
        }
        State = SelectedDeviceId is null ? null : Backend.State(SelectedDeviceId);
        // Capture advances only here, one state reading per poll.
        if (Capturing is not null && State is not null)
        {
            ProcessCapture(State);
        }
        if (changed)
        {
            Changed?.Invoke();
        }
    }

    // An unknown device clears the selection, so the next poll picks one again.
    public void SelectDevice(string instanceId)
    {
        SelectedDeviceId = Devices.Any(device => device.InstanceId == instanceId) ? instanceId : null;
        CancelCapture();
        Changed?.Invoke();
    }

    public ControllerIdentification? Identification =>
        SelectedDevice is { } device ? ControllerIdentifier.Identify(device, OwnProfile(device)?.Layout) : null;

    private ControllerProfile? OwnProfile(ControllerDeviceInfo device) =>
        Draft.Profiles.FirstOrDefault(value => value.DeviceKey == device.ProfileKey);

    // What the picture draws and what editing changes. A game that assigns players
    // by index has no per-device profiles, so a pad being present is not enough:
    // those games must not grow one on the first press of a bind or rename.
    public ControllerProfile Profile => SelectedDevice is { } device && Features.PerDeviceProfiles
        ? OwnProfile(device) ?? Draft.DefaultProfile
        : Draft.DefaultProfile;

    public bool EditingDeviceProfile => SelectedDevice is { } device && Features.PerDeviceProfiles && OwnProfile(device) is not null;

    public ControllerLayout Layout
    {
        get
        {
            // A custom layout draws a chosen diagram, generic when none was recorded.
            if (Profile.Layout == "custom")
            {
                return ControllerLayouts.Get(Profile.CustomDiagramLayout ?? "generic");
            }
            // An unknown stored layout id falls back to detection, like "auto".
            if (Profile.Layout != "auto" && ControllerLayouts.Exists(Profile.Layout))
            {
                return ControllerLayouts.Get(Profile.Layout);
            }
            return Identification?.Layout ?? ControllerLayouts.Get("generic");
        }
    }

    public PromptStyle Prompts => Profile.Prompts == PromptStyle.Auto ? Layout.Prompts : Profile.Prompts;

    public ControllerDiagram Diagram => ControllerDiagrams.Get(Layout.DiagramId);

    // With a detected layout, the lesser of what the layout offers and what the
    // device reports.
    public ControllerCapabilities Capabilities
    {
        get
        {
            var design = Layout.Capabilities;
            var device = SelectedDevice?.Reported;
            // A manually chosen layout is trusted as designed, even where the device reports less.
            if (device is null || Profile.Layout != "auto")
            {
                return design;
            }
            // Digital triggers come from the layout alone.
            return new ControllerCapabilities(
                design.LeftStick && device.LeftStick,
                design.RightStick && device.RightStick,
                design.AnalogTriggers && device.AnalogTriggers,
                design.DigitalTriggers,
                design.Guide && device.Guide,
                design.Misc1 && device.Misc1,
                design.Touchpad && device.Touchpad,
                design.Paddles && device.Paddles,
                design.StickPress && device.StickPress,
                design.LowerPaddles && device.LowerPaddles);
        }
    }

    public string Label(PhysicalControl control) => Profile.Prompts == PromptStyle.Auto ? Layout.Label(control) : PromptSets.Label(Profile.Prompts, control);

    // ---- Profile edits: every one lands in the draft, not on disk.

    public void SetLayout(string layoutId, string? customDiagramLayout = null)
    {
        if (layoutId != "auto" && layoutId != "custom" && !ControllerLayouts.Exists(layoutId))
        {
            throw new ArgumentException("Unknown layout.");
        }

        // Layout here still reflects the profile before this edit, because Mutate calls the change
        // before replacing the draft.
        Mutate(value => value with
        {
            Layout = layoutId,
            CustomDiagramLayout = layoutId == "custom" ? customDiagramLayout ?? value.CustomDiagramLayout ?? Layout.Id : null,
        });
    }

    public void SetPrompts(PromptStyle style) => Mutate(value => value with { Prompts = style });

    public void SetLeftStick(StickSettings settings) => Mutate(value => value with { LeftStick = settings });

    public void SetRightStick(StickSettings settings) => Mutate(value => value with { RightStick = settings });

    public void SetSwapSticks(bool swap) => Mutate(value => value with { SwapSticks = swap });

    public void SetTriggers(TriggerSettings settings) => Mutate(value => value with { Triggers = settings });

    public void SetVibration(VibrationSettings settings) => Mutate(value => value with { Vibration = settings });

    public BindingChange Assign(string actionId, PadBinding binding, int slot, ConflictPolicy policy)
    {
        BindingChange? change = null;
        Mutate(value =>
        {
            var (next, result) = BindingEditor.Assign(value, Actions, actionId, binding, slot, policy, Capabilities);
            change = result;
            return next;
        });
        // Mutate runs the change synchronously, so change is set by the time it returns.
        return change!;
    }

    public void ClearBinding(string actionId, int slot) =>
        Mutate(value => BindingEditor.Clear(value, actionId, slot));

    // Only the action under this key. Every other row keeps whatever the player
    // changed, which is the point: restoring one thing must not erase the rest.
    public void RestoreBinding(string actionId) =>
        Mutate(value => BindingEditor.RestoreDefault(value, Actions.First(action => action.Id == actionId)));

    // Restores the defaults but keeps the layout, the prompt style and the name.
    public void RestoreDefaults() => Mutate(value =>
        BindingEditor.RestoreAll(value, Actions) with { Layout = value.Layout, Prompts = value.Prompts, Name = value.Name });

    public void Rename(string name) =>
        Mutate(value => value with { Name = string.IsNullOrWhiteSpace(name) ? value.Name : name.Trim()[..Math.Min(60, name.Trim().Length)] });

    // Drops this pad's own profile so it follows the shared one again. Its name
    // and picture go with it.
    public void ForgetDeviceProfile()
    {
        var device = SelectedDevice;
        if (device is null)
        {
            return;
        }
        // Raises Changed even when the pad had no profile of its own.
        Draft = Draft with { Profiles = Draft.Profiles.Where(value => value.DeviceKey != device.ProfileKey).ToList() };
        Changed?.Invoke();
    }

    public void AssignSeat(int seat, string? deviceKey)
    {
        if (seat < 1 || seat > MaxPlayers)
        {
            throw new ArgumentOutOfRangeException(nameof(seat));
        }
        Draft = Draft with
        {
            Players = Draft.Players.Select(player => player.Seat == seat ? player with { PreferredDeviceKey = deviceKey } : player).ToList(),
        };
        Changed?.Invoke();
    }

    private void Mutate(Func<ControllerProfile, ControllerProfile> change)
    {
        var current = Profile;
        var device = SelectedDevice;
        // The first edit on a pad without its own profile copies the shared one into a new device
        // profile. Key "a:b" gives id "device-a-b".
        if (device is not null && Features.PerDeviceProfiles && current.DeviceKey is null)
        {
            current = current with { Id = "device-" + device.ProfileKey.Replace(':', '-'), DeviceKey = device.ProfileKey, Name = device.Name };
        }
        var next = change(current);
        // Replaces by id and keeps the shared profile first, then device profiles by ordinal name.
        var profiles = Draft.Profiles.Where(value => value.Id != next.Id).Append(next)
            .OrderBy(value => value.DeviceKey is null ? 0 : 1).ThenBy(value => value.Name, StringComparer.Ordinal).ToList();
        Draft = Draft with { Profiles = profiles };
        Changed?.Invoke();
    }

    // ---- Capture. Driven by Poll; the host performs the actual assignment when
    // Captured is raised.

    public ISet<PhysicalControl> Pressed => State?.Pressed(Profile.Triggers) is { } pressed
        ? pressed.ToHashSet()
        : new HashSet<PhysicalControl>();

    public void BeginCapture(string actionId, int slot)
    {
        if (Mode != ControllerMode.Remap)
        {
            throw new InvalidOperationException("Switch to Remap to change bindings.");
        }
        if (SelectedDevice is null)
        {
            throw new InvalidOperationException("Connect a controller to capture a button, or pick one on the diagram.");
        }
        Capturing = (actionId, slot);
        // Taken from the current state so that presses already held are not captured.
        captureBaseline = Pressed.ToHashSet();
        captureHeld = null;
        Changed?.Invoke();
    }

    public void CancelCapture()
    {
        if (Capturing is null)
        {
            return;
        }
        Capturing = null;
        captureHeld = null;
        Changed?.Invoke();
    }

    public event Action<string, int, PadBinding>? Captured;

    public void ProcessCapture(ControllerState state)
    {
        if (Capturing is not var (actionId, slot))
        {
            return;
        }
        // Only controls the current capabilities include can be captured.
        var pressed = state.Pressed(Profile.Triggers).Where(Capabilities.Has).ToHashSet();
        // A binding that was already down when capture began is ignored until it
        // is released, so confirming the listener cannot capture its own press.
        captureBaseline.IntersectWith(pressed);
        var newlyPressed = pressed.Except(captureBaseline)
            .Where(control => !PhysicalControls.IsStickDirection(control) || !pressed.Contains(StickPress(control)))
            .ToList();
        if (newlyPressed.Count == 0)
        {
            // Nothing new is down but a modifier was held, so the modifier was released and is
            // captured alone.
            if (captureHeld is not null)
            {
                ReleaseCaptureModifier();
            }
            return;
        }
        var action = Actions.First(value => value.Id == actionId);
        // A lone modifier press on a chord-capable action waits to see whether a second control
        // follows.
        if (action.AllowChord && newlyPressed.Count == 1)
        {
            if (captureHeld is null && IsModifierCandidate(newlyPressed[0]))
            {
                captureHeld = newlyPressed[0];
                return;
            }
        }
        PadBinding binding;
        if (action.AllowChord && captureHeld is { } held && newlyPressed.Count >= 2)
        {
            // With three or more controls down, which non-modifier is taken follows the set's
            // enumeration order.
            binding = new PadBinding(newlyPressed.First(control => control != held), held);
        }
        else if (captureHeld is not null && newlyPressed.Count == 1 && newlyPressed[0] == captureHeld)
        {
            // Only the held modifier is still down, so capture keeps waiting.
            return;
        }
        else
        {
            binding = new PadBinding(newlyPressed[0]);
        }
        // Cleared before Captured is raised, so a handler that begins a new capture is not undone
        // afterwards.
        Capturing = null;
        captureHeld = null;
        Captured?.Invoke(actionId, slot, binding);
        Changed?.Invoke();
    }

    // The modifier alone is never a complete binding while another control may
    // follow: trigger+A waits for A. A held modifier by itself is captured when
    // released; pressing A first still captures A directly.
    public void ReleaseCaptureModifier()
    {
        if (Capturing is not var (actionId, slot) || captureHeld is not { } held)
        {
            return;
        }
        Capturing = null;
        captureHeld = null;
        Captured?.Invoke(actionId, slot, new PadBinding(held));
        Changed?.Invoke();
    }

    private static bool IsModifierCandidate(PhysicalControl control) =>
        PhysicalControls.IsTrigger(control) ||
        control is PhysicalControl.LeftStickPress or PhysicalControl.RightStickPress or
            PhysicalControl.LeftShoulder or PhysicalControl.RightShoulder;

    private static PhysicalControl StickPress(PhysicalControl direction) =>
        PhysicalControls.StickOf(direction) == AnalogStick.Left ? PhysicalControl.LeftStickPress : PhysicalControl.RightStickPress;

    // Vibration test. Returns false when the pad cannot rumble, which is an
    // ordinary state rather than an error to raise.
    public bool TestVibration()
    {
        var device = SelectedDevice;
        if (device is null || !device.Rumble || Backend is null || !Profile.Vibration.Enabled)
        {
            return false;
        }
        // Strength is 0..100. At 80 the low motor gets 0.8 and the high motor 0.48 for 450 ms.
        var strength = Profile.Vibration.Strength / 100.0;
        return Backend.Rumble(device.InstanceId, strength, strength * 0.6, 450);
    }

    // The selected pad's stick after its settings are applied, honouring the
    // stick swap.
    public (double X, double Y) ProcessedStick(AnalogStick stick)
    {
        if (State is null)
        {
            return (0, 0);
        }
        // Swapping reads the other stick's raw values but applies the requested stick's settings.
        var (x, y) = (Profile.SwapSticks ? stick == AnalogStick.Left ? AnalogStick.Right : AnalogStick.Left : stick) == AnalogStick.Left
            ? (State.LeftX, State.LeftY) : (State.RightX, State.RightY);
        return (stick == AnalogStick.Left ? Profile.LeftStick : Profile.RightStick).Apply(x, y);
    }

    /// <summary>
    /// The session disposes the backend it was given, so the caller must not reuse it.
    /// </summary>
    public void Dispose() => Backend?.Dispose();
}
