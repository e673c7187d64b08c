using System.Drawing.Imaging;
using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.Input;
using Companion.Launcher.RetroAchievements;

namespace Companion.Launcher.Windows;

/// <summary>
/// The shared launcher window: a rail with one page for each option section and for each part the
/// game offers, the game's description, the readiness summary and one row of buttons.
/// </summary>
public sealed partial class LauncherForm : Form
{
    private readonly LauncherController controller;
    private readonly LauncherPalette palette;
    /// <summary>For the game's optional parts.</summary>
    private readonly RetroAchievementsService? achievements;
    private readonly IControllerBackend? backend;
    /// <summary>The one row of buttons: Play, Apply, Revert, and any a part or program adds.</summary>
    private readonly FlowLayoutPanel buttons;
    private readonly Panel rail;
    private readonly Panel host = new() { Dock = DockStyle.Fill };
    private readonly Label readiness;
    private readonly Label status;
    private readonly Button play;
    private readonly List<(string Title, Control Page, Button Tab)> pages = [];
    /// <summary>Each one shows the draft's value in its field, or reloads a page.</summary>
    private readonly List<Action> loaders = [];
    /// <summary>True while the loaders run, so a value being shown is not taken for an edit.</summary>
    private bool loading;

    /// <summary>
    /// The achievements service and the controller backend are for the game's optional parts. A null
    /// one is made from the adapter when it offers that part; a null backend reads devices through
    /// SDL3. The form disposes both.
    /// </summary>
    public LauncherForm(LauncherController controller, RetroAchievementsService? achievements = null, IControllerBackend? backend = null)
    {
        this.controller = controller;
        var definition = controller.Definition;
        palette = new LauncherPalette(definition.Theme);
        this.achievements = achievements ?? (controller.Adapter is IRetroAchievementsGame game ? new RetroAchievementsService(game) : null);
        this.backend = backend ?? (controller.Adapter is IControllerAwareGame pad ? new Sdl3ControllerBackend(pad.Sdl3SearchDirectories) : null);

        Text = definition.Title;
        BackColor = palette.Background;
        ForeColor = palette.Text;
        Font = LauncherPalette.Font();
        ClientSize = new Size(1040, 720);
        StartPosition = FormStartPosition.CenterScreen;

        rail = new Panel { Dock = DockStyle.Left, Width = 220, BackColor = palette.Rail, AutoScroll = true };
        var header = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 0, 0, 12) };
        var title = palette.Label(definition.Title, 18);
        title.Font = LauncherPalette.Font(18, FontStyle.Bold);
        header.Controls.Add(title);
        header.Controls.Add(Wrapped(palette.Label(definition.Description, 10, palette.Muted)));
        if (controller.Adapter.Profiles.Count > 1)
        {
            var profileHeading = palette.Label("Profile", 10, palette.Muted);
            profileHeading.Margin = new Padding(0, 10, 0, 2);
            header.Controls.AddRange([profileHeading, ProfileChoice()]);
        }

        readiness = Wrapped(palette.Label("", 10.5f));
        readiness.AccessibleName = "Readiness";
        status = Wrapped(palette.Label("", 10));
        status.AccessibleName = "Status";
        play = palette.Button("Play", Play, primary: true);
        play.AccessibleName = "Play";
        var apply = palette.Button("Apply", Apply);
        apply.AccessibleName = "Apply";
        var revert = palette.Button("Revert", Revert);
        revert.AccessibleName = "Revert";
        buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        buttons.Controls.AddRange([play, apply, revert]);
        if (definition.HasSetup)
        {
            Button? setup = null;
            setup = palette.Button("Set up", () => Setup(setup!));
            setup.AccessibleName = "Set up";
            buttons.Controls.Add(setup);
        }
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 12, 0, 0) };
        footer.Controls.AddRange([readiness, status, buttons]);

        // Docking runs from the last control added to the first, so the fill goes in first.
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 12) };
        content.Controls.AddRange([host, footer, header]);
        Controls.AddRange([content, rail]);

        foreach (var section in definition.Options.GroupBy(option => option.Section))
            AddPage(section.Key, OptionsPage(section));
        if (definition.HasAchievements)
            AddPage("Achievements", AchievementsPage());
        if (controller.Adapter is IControllerAwareGame padGame && this.backend is not null)
            AddControllersPage(padGame);
        if (controller.Adapter is IGamePresets presets)
            AddPresetsPage(presets);
        if (controller.Adapter is IGameTools tools)
            AddToolsPage(tools);
        if (controller.Adapter is IGameSaves saves)
            AddSavesPage(saves);
        if (controller.Adapter is IGameDiagnostics diagnostics)
            AddDiagnosticsPage(diagnostics);
        if (this.achievements is { } service)
            AddAchievementsPage(service);
        if (pages.Count > 0)
            ShowPage(0);
        ShowValues();
    }

    /// <summary>Adds a page and its tab on the rail; the smoke test renders every page added.</summary>
    private void AddPage(string title, Control page)
    {
        var index = pages.Count;
        var tab = palette.Button(title, () => ShowPage(index), width: 188);
        tab.Height = 40;
        tab.Location = new Point(16, 20 + index * 46);
        tab.AccessibleName = title + " page";
        rail.Controls.Add(tab);
        page.Dock = DockStyle.Fill;
        page.Visible = false;
        host.Controls.Add(page);
        pages.Add((title, page, tab));
    }

    private void ShowPage(int index)
    {
        for (var i = 0; i < pages.Count; i++)
        {
            var (_, page, tab) = pages[i];
            page.Visible = i == index;
            tab.BackColor = i == index ? palette.Surface : palette.Rail;
            tab.ForeColor = i == index ? palette.Accent : palette.Text;
        }
    }

    /// <summary>
    /// The choice of profile, for a game with more than one: a switch reads the chosen profile into
    /// the pages, and the parts and Play act for it.
    /// </summary>
    private ComboBox ProfileChoice()
    {
        var list = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, DisplayMember = nameof(ProfileDescriptor.Title),
            BackColor = palette.Surface, ForeColor = palette.Text, AccessibleName = "Profile",
        };
        list.Items.AddRange(controller.Adapter.Profiles.ToArray<object>());
        list.SelectedIndex = 0;
        list.SelectedIndexChanged += (_, _) =>
        {
            if (list.SelectedItem is not ProfileDescriptor profile || profile == controller.Profile)
                return;
            try
            {
                controller.SwitchProfile(profile);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
            {
                Report(exception.Message, true);
                return;
            }
            ShowValues();
            Report($"Showing {profile.Title}.", false);
        };
        return list;
    }

    /// <summary>A page that stacks its controls and scrolls when they overflow.</summary>
    private static FlowLayoutPanel Page() =>
        new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

    /// <summary>The label wraps at the width the pages use.</summary>
    private static Label Wrapped(Label label)
    {
        label.MaximumSize = new Size(740, 0);
        return label;
    }

    private FlowLayoutPanel OptionsPage(IEnumerable<OptionDefinition> options)
    {
        var page = Page();
        foreach (var option in options)
        {
            // A check box carries its own label.
            if (option.Kind != OptionKind.Boolean)
            {
                var label = palette.Label(option.Label);
                label.Font = LauncherPalette.Font(11, FontStyle.Bold);
                label.Margin = new Padding(0, 0, 0, 4);
                page.Controls.Add(label);
            }
            var editor = Editor(option);
            editor.Margin = new Padding(0, 0, 0, option.Help.Length > 0 ? 4 : 18);
            page.Controls.Add(editor);
            if (option.Help.Length > 0)
            {
                var help = Wrapped(palette.Label(option.Help, 9.5f, palette.Muted));
                help.Margin = new Padding(0, 0, 0, 18);
                page.Controls.Add(help);
            }
        }
        return page;
    }

    /// <summary>
    /// One field by the option's kind, named by its ID. Its edits go straight into the draft.
    /// </summary>
    private Control Editor(OptionDefinition option)
    {
        JsonElement Value() => controller.Draft.TryGetValue(option.Id, out var value) ? value : option.DefaultValue;
        void Edit(JsonElement value)
        {
            if (!loading)
                controller.SetOption(option.Id, value);
        }
        Control editor;
        switch (option.Kind)
        {
            case OptionKind.Boolean:
                var check = new CheckBox { Text = option.Label, AutoSize = true, UseMnemonic = false, ForeColor = palette.Text };
                check.CheckedChanged += (_, _) => Edit(OptionValue.From(check.Checked));
                loaders.Add(() => check.Checked = Value().ValueKind == JsonValueKind.True);
                editor = check;
                break;
            case OptionKind.Integer:
                var number = new NumericUpDown
                {
                    Minimum = option.Minimum ?? int.MinValue, Maximum = option.Maximum ?? int.MaxValue, Width = 160,
                    BackColor = palette.Surface, ForeColor = palette.Text,
                };
                number.ValueChanged += (_, _) => Edit(OptionValue.From((int)number.Value));
                // A stored number outside the range shows at the nearer end; the draft keeps it until
                // the field is edited.
                loaders.Add(() => number.Value = Value() is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var stored)
                    ? Math.Max(number.Minimum, Math.Min(number.Maximum, stored)) : number.Minimum);
                editor = number;
                break;
            case OptionKind.Choice:
                var list = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, DisplayMember = nameof(ChoiceItem.Label),
                    BackColor = palette.Surface, ForeColor = palette.Text,
                };
                var choices = option.Choices ?? [];
                list.Items.AddRange(choices.ToArray<object>());
                list.SelectedIndexChanged += (_, _) =>
                {
                    if (list.SelectedItem is ChoiceItem item)
                        Edit(OptionValue.From(item.Value));
                };
                loaders.Add(() => list.SelectedIndex = Value() is { ValueKind: JsonValueKind.String } value
                    ? choices.Select(choice => choice.Value).ToList().IndexOf(value.GetString()!) : -1);
                editor = list;
                break;
            default:
                var text = new TextBox { Width = 520, BackColor = palette.Surface, ForeColor = palette.Text, BorderStyle = BorderStyle.FixedSingle };
                text.TextChanged += (_, _) => Edit(OptionValue.From(text.Text));
                loaders.Add(() => text.Text = Value() is { ValueKind: JsonValueKind.String } value ? value.GetString() : "");
                text.Name = option.Id;
                text.AccessibleName = option.Label;
                if (option.Kind != OptionKind.FilePath)
                    return text;
                var browse = palette.Button("Browse…", () => Browse(text), width: 110);
                browse.Height = 32;
                browse.AccessibleName = "Browse for " + option.Label;
                browse.Location = new Point(text.Width + 12, 0);
                text.Location = new Point(0, (browse.Height - text.Height) / 2);
                var row = new Panel { Size = new Size(browse.Right, browse.Height) };
                row.Controls.AddRange([text, browse]);
                return row;
        }
        editor.Name = option.Id;
        editor.AccessibleName = option.Label;
        return editor;
    }

    /// <summary>
    /// The option kind does not say file or folder, so a value naming an existing folder browses for
    /// a folder and any other value for a file.
    /// </summary>
    private void Browse(TextBox text)
    {
        if (Directory.Exists(text.Text))
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = text.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                text.Text = dialog.SelectedPath;
        }
        else
        {
            using var dialog = new OpenFileDialog { FileName = text.Text, CheckFileExists = true };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                text.Text = dialog.FileName;
        }
    }

    private Control AchievementsPage()
    {
        var page = Page();
        var list = new ListBox { Size = new Size(740, 420), BackColor = palette.Surface, ForeColor = palette.Text, BorderStyle = BorderStyle.None, IntegralHeight = false };
        page.Controls.Add(list);
        loaders.Add(() =>
        {
            list.Items.Clear();
            try
            {
                var snapshot = controller.ReadAchievements();
                list.Items.Add(snapshot.Title);
                foreach (var entry in snapshot.Entries)
                    list.Items.Add($"{entry.Title}: {entry.Description} ({(entry.UnlockedAt > 0 ? "unlocked" : $"{entry.Progress}/{entry.Target}")})");
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
            {
                list.Items.Add(exception.Message);
            }
        });
        return page;
    }

    /// <summary>Shows the draft in every field, and the readiness of the applied values.</summary>
    private void ShowValues()
    {
        loading = true;
        try
        {
            foreach (var load in loaders)
                load();
        }
        finally
        {
            loading = false;
        }
        var ready = controller.CheckReady();
        readiness.Text = ready.Summary;
        readiness.ForeColor = ready.Ready ? palette.Success : palette.Error;
        play.Enabled = ready.Ready;
    }

    private void Report(string message, bool error)
    {
        status.Text = message;
        status.ForeColor = error ? palette.Error : palette.Success;
    }

    /// <summary>A progress report as the status line shows it: its detail, and its fraction when it has one.</summary>
    private static string Describe(OperationProgress progress) =>
        progress.Fraction is { } fraction ? $"{progress.Detail} ({fraction:P0})" : progress.Detail;

    private void Apply()
    {
        try
        {
            controller.Apply();
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Invalid values, a conflict, or the game refusing (while it runs, say): the message says
            // which.
            Report(exception.Message, true);
            return;
        }
        ShowValues();
        Report("Settings applied.", false);
    }

    /// <summary>Drops unapplied edits and reloads. UpdateFeature finds this by name.</summary>
    private void Revert()
    {
        try
        {
            controller.Revert();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            Report(exception.Message, true);
            return;
        }
        ShowValues();
        Report("Settings reloaded.", false);
    }

    private void Play()
    {
        try
        {
            // The window does not wait for the game.
            Launch(controller.BuildLaunchPlan());
            Report($"{controller.Definition.Title} started.", false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Report(exception.Message, true);
        }
    }

    private async void Setup(Button button)
    {
        button.Enabled = false;
        try
        {
            await controller.SetupAsync(new Progress<OperationProgress>(progress => Report(Describe(progress), false)), CancellationToken.None);
            Revert();
            Report("Setup finished.", false);
        }
        catch (Exception exception)
        {
            // An exception leaving an async void handler would end the program, so every failure is
            // shown instead.
            Report(exception.Message, true);
        }
        finally
        {
            button.Enabled = true;
        }
    }

    /// <summary>
    /// Shows the window and saves each page as a PNG in the directory, numbered in rail order, and
    /// returns their paths. Throws when a page cannot be captured or comes out blank.
    /// </summary>
    public IReadOnlyList<string> RenderSmokeTest(string directory)
    {
        Directory.CreateDirectory(directory);
        Show();
        List<string> files = [];
        for (var i = 0; i < pages.Count; i++)
        {
            ShowPage(i);
            var name = new string(pages[i].Title.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray());
            var file = Path.GetFullPath(Path.Combine(directory, $"{i + 1:00}-{name}.png"));
            using var image = Screenshot();
            if (Blank(image))
                throw new InvalidOperationException($"The {pages[i].Title} page rendered blank.");
            image.Save(file, ImageFormat.Png);
            files.Add(file);
        }
        return files;
    }

    /// <summary>
    /// Control.DrawToBitmap leaves the window blank under Mono, so the client area is copied from the
    /// screen once the window has painted. Like the window itself, this needs a display.
    /// </summary>
    private Bitmap Screenshot()
    {
        Activate();
        Refresh();
        Application.DoEvents();
        var image = new Bitmap(ClientSize.Width, ClientSize.Height);
        using var graphics = Graphics.FromImage(image);
        graphics.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
        return image;
    }

    /// <summary>One colour everywhere (sampled every fourth pixel) means nothing was drawn.</summary>
    private static bool Blank(Bitmap image)
    {
        var first = image.GetPixel(0, 0).ToArgb();
        for (var y = 0; y < image.Height; y += 4)
        {
            for (var x = 0; x < image.Width; x += 4)
            {
                if (image.GetPixel(x, y).ToArgb() != first)
                    return false;
            }
        }
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            backend?.Dispose();
            achievements?.Dispose();
        }
        base.Dispose(disposing);
    }
}
