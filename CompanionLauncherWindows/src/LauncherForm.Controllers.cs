/*
 * Builds the controllers page around one ControllerSession and keeps every field in step with that
 * session's draft. Each field is built with a matching "show" action that copies a session value
 * into it. Show runs all of those with the loading flag set, so the change events those
 * assignments raise are dropped by Edit instead of being written back. Show runs when the session
 * raises Changed and when the form runs its loaders. Player edits, binding captures and diagram
 * clicks go into the session, and the session's Changed event then refreshes the fields. A 50 ms
 * timer polls the pad while the page is visible, and redraws only when the pressed controls or the
 * rounded axes change.
 */
using Companion.Launcher.Input;

namespace Companion.Launcher.Windows;

public sealed partial class LauncherForm
{
    /// <summary>
    /// The controllers page: the device list, test and remap modes, layout and prompt style, the
    /// diagram, the bindings with capture, and the sticks, triggers and vibration. Its edits go into
    /// a ControllerSession, which Apply, Revert and HasChanges cover as a draft extension. The
    /// backend is polled while the page is visible.
    /// </summary>
    private void AddControllersPage(IControllerAwareGame game)
    {
        var page = Page();
        ControllerSession session;
        try
        {
            // The first open with no stored file imports the game's own settings.
            session = new ControllerSession(game, controller.Profile, backend!);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // An unreadable controllers.json leaves the page with its message rather than the
            // window unable to open.
            page.Controls.Add(Wrapped(palette.Label(exception.Message, 11, palette.Error)));
            // The tab is still added so the page exists, but nothing else is built: no extension
            // is registered and no timer polls.
            AddPage("Controllers", page);
            return;
        }
        // From here the session also follows the controller's SwitchProfile, through
        // ProfileChanged.
        controller.Extensions.Add(session);
        var features = session.Features;
        // Each one shows the session's draft in one field.
        List<Action> shows = [];

        // Runs the shows in the order the fields were built. Because loading is set, each value
        // they assign reaches Edit and is ignored, so refreshing a field never counts as an edit.
        void Show()
        {
            // The page's own refresh can run inside ShowValues, so the flag is restored, not cleared.
            var was = loading;
            loading = true;
            try
            {
                foreach (var show in shows)
                    show();
            }
            finally
            {
                loading = was;
            }
        }
        // Every control's change handler goes through here, so an edit reaches the session only
        // while loading is false.
        void Edit(Action edit)
        {
            if (!loading)
                edit();
        }
        // A zero height in MaximumSize sets no height limit, so a row wraps its controls past 760
        // pixels and grows downward.
        FlowLayoutPanel Row() => new() { AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(0, 0, 0, 10) };
        Label Caption(string text)
        {
            var label = palette.Label(text, 10);
            label.Margin = new Padding(0, 6, 6, 0);
            return label;
        }
        // The chosen index, not the item text, is passed on. An index of -1, such as the one left
        // after Items.Clear, is ignored.
        ComboBox Choice(string name, int width, IEnumerable<string> items, Action<int> chosen)
        {
            var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width, BackColor = palette.Surface, ForeColor = palette.Text, AccessibleName = name, Margin = new Padding(0, 2, 16, 0) };
            list.Items.AddRange(items.ToArray<object>());
            list.SelectedIndexChanged += (_, _) =>
            {
                if (list.SelectedIndex >= 0)
                    Edit(() => chosen(list.SelectedIndex));
            };
            return list;
        }
        // The field shows value × scale: a 0.1 deadzone at scale 100 reads 10. Its name is the
        // label after the row's subject, such as "Left stick deadzone %".
        void Number(FlowLayoutPanel row, string subject, string label, int min, int max, double scale, bool enabled, Func<ControllerProfile, double> get, Action<double> set)
        {
            // TrimStart removes the leading space when the subject is empty.
            var box = new NumericUpDown { Minimum = min, Maximum = max, Width = 70, Enabled = enabled, BackColor = palette.Surface, ForeColor = palette.Text, AccessibleName = (subject + " " + label.ToLowerInvariant()).TrimStart(), Margin = new Padding(0, 2, 16, 0) };
            // Typed values are divided back by the scale: 25 at scale 100 is stored as 0.25.
            box.ValueChanged += (_, _) => Edit(() => set((double)box.Value / scale));
            // The shown value is rounded and clamped. A sensitivity of 4.0 at scale 100 becomes
            // 400 and shows as 300, while the stored 4.0 stays until the player edits the box,
            // because Edit drops the change this assignment raises.
            shows.Add(() => box.Value = Math.Max(min, Math.Min(max, (decimal)Math.Round(get(session.Profile) * scale))));
            row.Controls.AddRange([Caption(label), box]);
        }
        void Check(FlowLayoutPanel row, string text, bool enabled, Func<ControllerProfile, bool> get, Action<bool> set)
        {
            // UseMnemonic is off, so an ampersand in the text shows as written and does not become
            // an access key.
            var box = new CheckBox { Text = text, AutoSize = true, Enabled = enabled, UseMnemonic = false, ForeColor = palette.Text, Margin = new Padding(0, 4, 16, 0) };
            box.CheckedChanged += (_, _) => Edit(() => set(box.Checked));
            shows.Add(() => box.Checked = get(session.Profile));
            row.Controls.Add(box);
        }
        // A chord reads as the held control's label, " + ", and then the control's label; a single
        // control is just its label.
        string Describe(PadBinding binding) =>
            binding.Modifier is { } held ? session.Label(held) + " + " + session.Label(binding.Control) : session.Label(binding.Control);

        // The device list, the mode, and what the chosen pad was identified as.
        var top = Row();
        // The list starts empty and is filled by the device show below. An index maps straight
        // into session.Devices because the items are added in that order.
        var devices = Choice("Controller", 360, [], index => session.SelectDevice(session.Devices[index].InstanceId));
        // The items come from Enum.GetNames, and the index is cast back to ControllerMode, just as
        // the show casts the mode to an index. Switching modes cancels any capture in progress.
        var mode = Choice("Mode", 140, Enum.GetNames(typeof(ControllerMode)), index =>
        {
            session.Mode = (ControllerMode)index;
            session.CancelCapture();
        });
        top.Controls.AddRange([Caption("Controller"), devices, Caption("Mode"), mode]);
        var note = Wrapped(palette.Label("", 10, palette.Muted));

        // Which pad each seat uses, for a game with more than one player.
        var seats = Row();
        seats.Visible = session.MaxPlayers > 1;
        // Seats are numbered from 1, so list index 0 is Player 1. Show is called directly so that
        // the seat's controller entry follows the newly chosen seat.
        var seat = Choice("Seat", 120, Enumerable.Range(1, session.MaxPlayers).Select(number => $"Player {number}"), index =>
        {
            session.Seat = index + 1;
            Show();
        });
        // Entry 0 is "Any controller" and clears the preference with a null key. Every later entry
        // is offset by one into session.Devices.
        var seatDevice = Choice("Seat controller", 360, [], index => session.AssignSeat(session.Seat, index == 0 ? null : session.Devices[index - 1].ProfileKey));
        seats.Controls.AddRange([Caption("Seat"), seat, Caption("uses"), seatDevice]);

        // Holds the joined instance ids from the last rebuild, so the two device lists are
        // refilled only when the set or order of devices changes, not on every show.
        string? shownDevices = null;
        shows.Add(() =>
        {
            var ids = string.Join("|", session.Devices.Select(device => device.InstanceId));
            if (ids != shownDevices)
            {
                shownDevices = ids;
                devices.Items.Clear();
                devices.Items.AddRange(session.Devices.Select(device => (object)device.Name).ToArray());
                seatDevice.Items.Clear();
                seatDevice.Items.AddRange(session.Devices.Select(device => (object)device.Name).Prepend("Any controller").ToArray());
            }
            // FindIndex gives -1 when the selected device is not in the list, which leaves no
            // entry selected.
            devices.SelectedIndex = session.Devices.ToList().FindIndex(device => device.InstanceId == session.SelectedDeviceId);
            seat.SelectedIndex = session.Seat - 1;
            // When a preferred key matches the device at position 2, the seat list selects index
            // 3, one past it because of "Any controller".
            var preferred = session.Draft.Players.FirstOrDefault(player => player.Seat == session.Seat)?.PreferredDeviceKey;
            // A preferred pad that is not connected shows no entry.
            seatDevice.SelectedIndex = preferred is null ? 0
                : session.Devices.ToList().FindIndex(device => device.ProfileKey == preferred) is var position and >= 0 ? position + 1 : -1;
            mode.SelectedIndex = (int)session.Mode;
            // Checked in this order: a backend that cannot read pads, then the identified layout
            // and the reason for it, then the prompt to connect one.
            note.Text = !session.Backend.Available ? session.Backend.UnavailableReason ?? "Controllers cannot be read here."
                : session.Identification is { } found ? $"{found.Layout.Title}: {found.Reason}"
                : "No controller found. Connect one and it appears here.";
            // Migrated settings still need Apply, so the note says so after whichever message was
            // chosen.
            if (session.Migrated)
                note.Text += " These settings were read from the game; Apply saves them.";
        });

        // Layout and prompt style.
        var styles = (PromptStyle[])Enum.GetValues(typeof(PromptStyle));
        var looks = Row();
        // Layouts are picked by their position in ControllerLayouts.Menu and stored by Id. The
        // show looks the Id up again, so a layout missing from the menu selects nothing.
        var layout = Choice("Layout", 260, ControllerLayouts.Menu.Select(entry => entry.DisplayName), index => session.SetLayout(ControllerLayouts.Menu[index].Id));
        // Prompt styles are indexed through the values array rather than cast. Auto is labelled
        // "Automatic".
        var prompts = Choice("Prompt style", 160, styles.Select(style => style == PromptStyle.Auto ? "Automatic" : style.ToString()), index => session.SetPrompts(styles[index]));
        looks.Controls.AddRange([Caption("Layout"), layout, Caption("Prompt style"), prompts]);
        shows.Add(() =>
        {
            layout.SelectedIndex = ControllerLayouts.Menu.Select(entry => entry.Id).ToList().IndexOf(session.Profile.Layout);
            prompts.SelectedIndex = Array.IndexOf(styles, session.Profile.Prompts);
        });

        // The chosen pad's own profile, where the game keeps one for each pad.
        var own = Row();
        own.Visible = features.PerDeviceProfiles;
        var profileName = new TextBox { Width = 200, BackColor = palette.Surface, ForeColor = palette.Text, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Profile name", Margin = new Padding(0, 4, 8, 0) };
        var rename = palette.Button("Rename", () => session.Rename(profileName.Text), width: 110);
        var forget = palette.Button("Forget this controller", () => session.ForgetDeviceProfile(), width: 220);
        rename.AccessibleName = rename.Text;
        forget.AccessibleName = forget.Text;
        own.Controls.AddRange([Caption("This controller's profile"), profileName, rename, forget]);
        shows.Add(() =>
        {
            profileName.Text = session.Profile.Name;
            // The name and both buttons are usable only while a pad's own profile is being edited.
            profileName.Enabled = rename.Enabled = forget.Enabled = session.EditingDeviceProfile;
        });

        // The diagram is redrawn on every show and on each poll tick that sees new input.
        var diagram = new ControllerDiagramView(session, palette) { Size = new Size(740, 340), Margin = new Padding(0, 0, 0, 8) };
        shows.Add(diagram.Invalidate);
        var pressed = palette.Label("Pressed: nothing", 10.5f);
        pressed.AccessibleName = "Pressed";

        // The bindings, one row per action, and the capture buttons.
        var bindings = new ListBox { Size = new Size(740, 150), BackColor = palette.Surface, ForeColor = palette.Text, BorderStyle = BorderStyle.None, IntegralHeight = false, AccessibleName = "Bindings" };
        // The list is rebuilt whole, and the previous selection index is kept, clamped to the new
        // count. A selection of -1 stays -1, and an empty list gives -1.
        shows.Add(() =>
        {
            var selected = bindings.SelectedIndex;
            bindings.BeginUpdate();
            bindings.Items.Clear();
            foreach (var action in session.Actions)
            {
                string text;
                try
                {
                    // A binding that cannot be parsed shows its error on its own row instead of
                    // stopping the whole list.
                    var list = session.Profile.BindingsFor(action.Id);
                    text = list.Count == 0 ? "not bound" : string.Join(", ", list.Select(Describe));
                }
                catch (FormatException exception)
                {
                    text = exception.Message;
                }
                bindings.Items.Add($"{action.Label}: {text}" + (session.Capturing?.ActionId == action.Id ? "  (press a button…)" : ""));
            }
            bindings.SelectedIndex = Math.Min(selected, bindings.Items.Count - 1);
            bindings.EndUpdate();
        });
        // Rows line up with session.Actions by index because the show adds one row per action in
        // that order. With nothing selected the player is told, and the result is null.
        InputActionDefinition? Chosen()
        {
            if (bindings.SelectedIndex < 0)
                Report("Choose an action in the list first.", true);
            return bindings.SelectedIndex < 0 ? null : session.Actions[bindings.SelectedIndex];
        }
        void Capture(bool add)
        {
            if (Chosen() is not { } action)
                return;
            try
            {
                // Add fills the next slot, or the last one when the action has all it can hold.
                session.BeginCapture(action.Id, add ? Math.Min(session.Profile.BindingsFor(action.Id).Count, action.MaximumBindings - 1) : 0);
                Report($"Press a button{(action.AllowChord ? " or a combination" : "")} for {action.Label}.", false);
            }
            catch (InvalidOperationException exception)
            {
                // Errors from starting a capture show on the status line.
                Report(exception.Message, true);
            }
        }
        // What happens to the other action when a captured binding is already taken.
        var policy = Choice("When a button is taken", 230, ["Swap with the other action", "Take it from the other action", "Keep it on both"], _ => { });
        policy.SelectedIndex = 0;
        void Bind(string actionId, int slot, PadBinding binding)
        {
            var action = session.Actions.First(value => value.Id == actionId);
            try
            {
                // The policy decides what happens to another action that already uses the binding.
                var change = session.Assign(actionId, binding, slot, (ConflictPolicy)policy.SelectedIndex);
                var message = $"{action.Label} now uses {Describe(binding)}.";
                // DisplacedTo is binding text, so it is parsed again to describe where the other
                // action's binding moved.
                if (change.Conflict is { } taken)
                {
                    message += change.DisplacedTo is { } moved ? $" {taken.ActionLabel} now uses {Describe(PadBinding.Parse(moved))}."
                        : (ConflictPolicy)policy.SelectedIndex == ConflictPolicy.Allow ? $" {taken.ActionLabel} keeps it too."
                        : $" Taken from {taken.ActionLabel}.";
                }
                Report(message, false);
            }
            catch (InvalidOperationException exception)
            {
                Report(exception.Message, true);
            }
        }
        // A press captured by the session arrives with the action id and slot that BeginCapture
        // was given.
        session.Captured += Bind;
        // In Remap a control picked on the diagram is bound as a captured press would be: into the
        // slot being captured, else the chosen action's first. Otherwise it picks the first action
        // it is bound to.
        diagram.ControlActivated += control =>
        {
            // CancelCapture runs before binding, so a capture still pending does not also take the
            // pad's next press. With no capture and no chosen action, Chosen reports it and
            // nothing is bound.
            if (session.Mode == ControllerMode.Remap)
            {
                var (actionId, slot) = session.Capturing ?? (Chosen()?.Id, 0);
                session.CancelCapture();
                if (actionId is not null)
                    Bind(actionId, slot, new PadBinding(control));
                return;
            }
            // The default pair has a null Action when no action uses the control, and then the
            // selection is left as it is.
            var on = BindingEditor.ActionsOn(session.Profile, session.Actions, control).FirstOrDefault();
            if (on.Action is not null)
                bindings.SelectedIndex = session.Actions.ToList().IndexOf(on.Action);
        };
        var remap = Row();
        remap.Controls.AddRange(
        [
            palette.Button("Capture", () => Capture(false), width: 120),
            palette.Button("Add", () => Capture(true), width: 90),
            palette.Button("Clear", () =>
            {
                if (Chosen() is { } action)
                {
                    // The count is read once, and slots are cleared from the highest down to 0.
                    for (var slot = session.Profile.BindingsFor(action.Id).Count - 1; slot >= 0; slot--)
                        session.ClearBinding(action.Id, slot);
                }
            }, width: 90),
            palette.Button("Default", () =>
            {
                if (Chosen() is { } action)
                    session.RestoreBinding(action.Id);
            }, width: 110),
            palette.Button("Restore all", session.RestoreDefaults, width: 130),
            policy,
        ]);
        // Palette buttons get their text as their accessible name. The policy list keeps the name
        // it already has.
        foreach (Control button in remap.Controls)
            button.AccessibleName ??= button.Text;

        // Sticks, triggers and vibration; what the game's runtime cannot use stays disabled.
        var sticks = new List<FlowLayoutPanel>();
        // Each pass gets its own stick variable, so the local functions and handlers in a row act
        // on that row's stick only.
        foreach (var stick in new[] { AnalogStick.Left, AnalogStick.Right })
        {
            StickSettings Of(ControllerProfile profile) => stick == AnalogStick.Left ? profile.LeftStick : profile.RightStick;
            // The change is applied to the current profile's settings for this stick and sent to
            // the session's matching setter.
            void Set(Func<StickSettings, StickSettings> change)
            {
                if (stick == AnalogStick.Left)
                    session.SetLeftStick(change(Of(session.Profile)));
                else
                    session.SetRightStick(change(Of(session.Profile)));
            }
            var row = Row();
            var name = stick + " stick";
            row.Controls.Add(Caption(name + ":"));
            // Field ranges map to stored ranges: the inner deadzone 0–90 becomes 0–0.9, the outer
            // 0–50 becomes 0–0.5, and sensitivity 25–300 becomes 0.25–3.0.
            Number(row, name, "Deadzone %", 0, 90, 100, features.StickShaping, profile => Of(profile).InnerDeadzone, value => Set(settings => settings with { InnerDeadzone = value }));
            Number(row, name, "Outer deadzone %", 0, 50, 100, features.StickShaping, profile => Of(profile).OuterDeadzone, value => Set(settings => settings with { OuterDeadzone = value }));
            Number(row, name, "Sensitivity %", 25, 300, 100, features.Sensitivity, profile => Of(profile).Sensitivity, value => Set(settings => settings with { Sensitivity = value }));
            Check(row, "Invert X", features.StickInversion, profile => Of(profile).InvertX, value => Set(settings => settings with { InvertX = value }));
            Check(row, "Invert Y", features.StickInversion, profile => Of(profile).InvertY, value => Set(settings => settings with { InvertY = value }));
            sticks.Add(row);
        }
        var more = Row();
        Check(more, "Swap sticks", features.SwapSticks, profile => profile.SwapSticks, session.SetSwapSticks);
        more.Controls.Add(Caption("Triggers:"));
        // Both trigger fields share the TriggerDeadzone feature. The press point 5–95 is stored as
        // 0.05–0.95.
        Number(more, "Trigger", "Deadzone %", 0, 90, 100, features.TriggerDeadzone, profile => profile.Triggers.Deadzone, value => session.SetTriggers(session.Profile.Triggers with { Deadzone = value }));
        Number(more, "Trigger", "Press point %", 5, 95, 100, features.TriggerDeadzone, profile => profile.Triggers.PressThreshold, value => session.SetTriggers(session.Profile.Triggers with { PressThreshold = value }));
        var rumble = Row();
        Check(rumble, "Vibration", features.Vibration, profile => profile.Vibration.Enabled, value => session.SetVibration(session.Profile.Vibration with { Enabled = value }));
        // At scale 1 the strength is stored as the whole number shown, 0–100, and cast to int.
        Number(rumble, "Vibration", "Strength %", 0, 100, 1, features.Vibration, profile => profile.Vibration.Strength, value => session.SetVibration(session.Profile.Vibration with { Strength = (int)value }));
        var test = palette.Button("Test vibration", () =>
        {
            // TestVibration's result decides which message is shown.
            if (session.TestVibration())
                Report("The controller should vibrate now.", false);
            else
                Report("This controller cannot vibrate, or vibration is off.", true);
        }, width: 170);
        test.AccessibleName = "Test vibration";
        rumble.Controls.Add(test);

        page.Controls.AddRange([top, note, seats, looks, own, diagram, pressed, bindings, remap, .. sticks, more, rumble]);
        // Any change the session reports, including a captured binding or a profile switch,
        // refreshes every field.
        session.Changed += Show;
        loaders.Add(Show);

        // Polls while the page is visible; the diagram and the pressed line follow the pad.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // The last input text seen; the first tick that has a state always differs from this empty
        // value and draws.
        var last = "";
        timer.Tick += (_, _) =>
        {
            session.Poll();
            var state = session.State;
            var down = string.Join(" + ", session.Pressed.Select(session.Label));
            // Axes are formatted to two decimals, so movement that stays within the same rounded
            // value, such as 0.123 and 0.124 both giving 0.12, causes no redraw. With no state the
            // text is empty.
            var seen = state is null ? "" : $"{down}|{state.LeftX:F2} {state.LeftY:F2} {state.RightX:F2} {state.RightY:F2} {state.LeftTrigger:F2} {state.RightTrigger:F2}";
            if (seen == last)
                return;
            last = seen;
            pressed.Text = "Pressed: " + (down.Length > 0 ? down : "nothing");
            diagram.Invalidate();
        };
        // Polling stops while the page is hidden. The timer is disposed with the form.
        page.VisibleChanged += (_, _) => timer.Enabled = page.Visible;
        Disposed += (_, _) => timer.Dispose();
        AddPage("Controllers", page);
    }
}
