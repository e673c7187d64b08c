/// <summary>
/// Checks whether a newer release exists for the install at installDirectory, shows its notes, and
/// downloads and installs it with progress and cancellation. The constructor builds a seven-row
/// layout and either reuses a check result passed in or starts a fresh check once the form is
/// shown. Every background task goes through RunAsync, which owns the single
/// CancellationTokenSource in operation, so only one check or install runs at a time.
/// RefreshButtons derives every button's state from operation, result and InstalledLauncher.
/// Closing while work runs cancels the work first and closes once it has unwound; a successful
/// install stores the new launcher path, sets DialogResult to OK and closes.
/// </summary>
internal sealed class UpdateForm : Form
{
    static readonly Color Background = ColorTranslator.FromHtml("#101A23");
    static readonly Color Surface = ColorTranslator.FromHtml("#1B2B37");
    static readonly Color Accent = ColorTranslator.FromHtml("#D7B46A");
    static readonly Color TextColor = ColorTranslator.FromHtml("#F2EBDD");
    static readonly Color Muted = ColorTranslator.FromHtml("#A7B5BD");
    static readonly Color Success = Color.FromArgb(158, 219, 179);
    static readonly Color Error = Color.FromArgb(255, 166, 162);

    readonly string installDirectory;
    readonly Label summary = new();
    readonly TextBox notes = new();
    readonly ProgressBar progress = new();
    readonly Label status = new();
    readonly CheckBox checkOnStart = new();
    readonly Button update;
    readonly Button check;
    readonly Button cancel;
    readonly Button close;
    /// <summary>
    /// Non-null exactly while a check or install is running; only RunAsync creates and disposes it.
    /// </summary>
    CancellationTokenSource operation;
    /// <summary>
    /// Set when the user tries to close mid-operation, so RunAsync's cleanup closes the form after
    /// the cancelled work has finished.
    /// </summary>
    bool closeAfterCancel;
    /// <summary>
    /// Latest check result; null until the first check completes when no known result was passed
    /// in.
    /// </summary>
    UpdateCheck result;

    /// <summary>
    /// Full path to the launcher inside the newly installed folder; stays null until an install
    /// succeeds, and once set it keeps Update and Check again disabled.
    /// </summary>
    internal string InstalledLauncher { get; private set; }

    /// <summary>
    /// known may be null, in which case a check starts when the form is first shown.
    /// </summary>
    internal UpdateForm(string installDirectory, UpdateCheck known)
    {
        this.installDirectory = installDirectory;
        result = known;
        Text = "Final Fantasy Mystic Quest · Update";
        BackColor = Background;
        ForeColor = TextColor;
        Font = new("Segoe UI", 11F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(780, 640);
        MinimumSize = new(700, 560);
        StartPosition = FormStartPosition.CenterParent;

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new(30, 24, 30, 22)
        };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 74));
        layout.RowStyles.Add(new(SizeType.Absolute, 70));
        // Only this row is percentage-sized, so the release notes box takes whatever height the
        // fixed rows leave.
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 30));
        layout.RowStyles.Add(new(SizeType.Absolute, 52));
        layout.RowStyles.Add(new(SizeType.Absolute, 36));
        layout.RowStyles.Add(new(SizeType.Absolute, 54));
        Controls.Add(layout);

        TableLayoutPanel header = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        header.RowStyles.Add(new(SizeType.Absolute, 43));
        header.RowStyles.Add(new(SizeType.Percent, 100));
        header.Controls.Add(Label("Updates", 23, Accent, FontStyle.Bold), 0, 0);
        // A null version is shown as "unknown".
        ReleaseVersion version = UpdateService.CurrentVersion(installDirectory, null);
        Label folder = Label($"This build: {version?.ToString() ?? "unknown"} · {installDirectory}", 10, Muted);
        folder.AutoEllipsis = true;
        header.Controls.Add(folder, 0, 1);
        layout.Controls.Add(header, 0, 0);

        summary.Dock = DockStyle.Fill;
        summary.Font = new("Segoe UI", 11, FontStyle.Bold);
        // Mnemonic processing is off so an ampersand in version text or messages is drawn
        // literally instead of becoming an underline.
        summary.UseMnemonic = false;
        summary.Margin = Padding.Empty;
        layout.Controls.Add(summary, 0, 1);

        notes.Dock = DockStyle.Fill;
        notes.Multiline = true;
        notes.ReadOnly = true;
        notes.ScrollBars = ScrollBars.Vertical;
        notes.WordWrap = true;
        notes.BackColor = Surface;
        notes.ForeColor = TextColor;
        notes.BorderStyle = BorderStyle.None;
        notes.Font = new("Segoe UI", 10F);
        notes.AccessibleName = "What's new in this release";
        notes.Margin = new(0, 0, 0, 10);
        layout.Controls.Add(notes, 0, 2);

        progress.Dock = DockStyle.Fill;
        progress.Margin = new(0, 4, 0, 4);
        progress.AccessibleName = "Update progress";
        layout.Controls.Add(progress, 0, 3);

        status.Dock = DockStyle.Fill;
        status.ForeColor = Muted;
        status.Font = new("Segoe UI", 10F);
        status.UseMnemonic = false;
        status.Margin = Padding.Empty;
        status.Text = "Updates install beside this folder. Your saves, settings, screenshots and soundtrack come along; this build stays usable until the new one is ready.";
        layout.Controls.Add(status, 0, 4);

        checkOnStart.Text = "Check for updates when the launcher starts";
        checkOnStart.AutoSize = true;
        checkOnStart.ForeColor = Muted;
        // The saved value is loaded before the handler below is attached, so setting it here does
        // not write the preference straight back.
        checkOnStart.Checked = UpdateService.ReadCheckOnStart(installDirectory);
        checkOnStart.Margin = new(0, 6, 0, 0);
        checkOnStart.CheckedChanged += (_, _) =>
        {
            // A failed save only reports; the box keeps its new state even though it was not
            // persisted.
            try { UpdateService.WriteCheckOnStart(installDirectory, checkOnStart.Checked); }
            catch (Exception exception) { Report("Could not save that choice: " + exception.Message, error: true); }
        };
        layout.Controls.Add(checkOnStart, 0, 5);

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = Padding.Empty
        };
        // The panel flows right to left, so the first control added sits at the right edge: Close
        // rightmost, then Cancel, Update and Check again; the 12-pixel left margins space them
        // apart.
        close = Button("Close", Close, 100);
        close.Margin = new(12, 0, 0, 0);
        // Only enabled while an operation runs, so operation is normally non-null here.
        cancel = Button("Cancel", () => operation?.Cancel(), 110);
        cancel.Margin = new(12, 0, 0, 0);
        update = Button("Update", StartUpdate, 150, primary: true);
        update.Margin = new(12, 0, 0, 0);
        check = Button("Check again", () => _ = CheckAsync(), 150);
        check.Margin = new(0);
        close.Name = "update.close";
        cancel.Name = "update.cancel";
        update.Name = "update.install";
        check.Name = "update.check";
        buttons.Controls.AddRange(new Control[] { close, cancel, update, check });
        layout.Controls.Add(buttons, 0, 6);

        // Enter maps to Update, which does nothing unless a newer release is known.
        AcceptButton = update;
        Shown += async (_, _) =>
        {
            // Awaiting here keeps a first-display check inside RunAsync's error handling.
            if (result == null)
                await CheckAsync();
            else
                Show(result);
        };
        FormClosing += (_, eventArguments) =>
        {
            // Closing during work is refused once: the close is cancelled, the token signalled,
            // and RunAsync calls Close after the work unwinds; by then operation is null, so that
            // second close goes through.
            if (operation != null)
            {
                closeAfterCancel = true;
                operation.Cancel();
                eventArguments.Cancel = true;
                Report("Cancelling safely…");
            }
        };
        RefreshButtons();
    }

    static Label Label(string text, float size, Color color, FontStyle style = FontStyle.Regular)
        => new()
        {
            Text = text,
            Font = new("Segoe UI", size, style),
            ForeColor = color,
            Dock = DockStyle.Fill,
            AutoSize = false,
            UseMnemonic = false,
            Margin = Padding.Empty
        };

    /// <summary>
    /// Each button runs the given action on click; primary ones use the accent color for fill and
    /// border, the rest the surface color.
    /// </summary>
    static Button Button(string text, Action action, int width, bool primary = false)
    {
        Button button = new()
        {
            Text = text,
            Width = width,
            Height = 43,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Surface,
            ForeColor = primary ? Background : TextColor,
            Font = new("Segoe UI", 10F, FontStyle.Bold),
            Cursor = Cursors.Hand,
            UseMnemonic = false
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(64, 81, 92);
        button.FlatAppearance.MouseOverBackColor = primary
            ? Color.FromArgb(227, 194, 121)
            : Color.FromArgb(38, 57, 70);
        button.Click += (_, _) => action();
        return button;
    }

    void Report(string message, bool error = false)
    {
        status.Text = message;
        status.ForeColor = error ? Error : Muted;
    }

    /// <summary>
    /// Recomputes all buttons from shared state; called after any change to operation, result or
    /// InstalledLauncher. The progress bar is visible only while something runs.
    /// </summary>
    void RefreshButtons()
    {
        bool idle = operation == null;
        // Update needs an idle form, a release newer than this build, and no install already done
        // in this session; comparing IsNewer to true also covers a null result.
        update.Enabled = idle && result?.IsNewer == true && InstalledLauncher == null;
        check.Enabled = idle && InstalledLauncher == null;
        cancel.Enabled = !idle;
        progress.Visible = !idle;
    }

    /// <summary>
    /// Binary megabytes to one decimal, e.g. 1572864 bytes gives "1.5 MB".
    /// </summary>
    static string Megabytes(long bytes) => $"{bytes / 1024D / 1024D:0.0} MB";

    /// <summary>
    /// Stores found as the current result and picks one of three summaries: nothing downloadable,
    /// update available with its size and notes, or already latest.
    /// </summary>
    void Show(UpdateCheck found)
    {
        result = found;
        UpdateRelease latest = found.Latest;
        if (latest == null)
        {
            summary.Text = "No downloadable build was found.";
            summary.ForeColor = Muted;
            notes.Text = "";
        }
        else if (found.IsNewer)
        {
            summary.Text = $"Update available: {latest.Version} · {Megabytes(latest.Zip.Size)} download\r\nUpdates this folder in place. Your saves and settings stay where they are.";
            summary.ForeColor = Success;
            notes.Text = latest.Notes;
        }
        else
        {
            summary.Text = $"You have the latest build ({found.Current}).";
            summary.ForeColor = TextColor;
            notes.Text = latest.Notes;
        }
        RefreshButtons();
    }

    /// <summary>
    /// Runs one cancellable task at a time; a call while busy returns at once without running its
    /// work. Cancellation, update errors and other errors each end as a status message instead of
    /// propagating.
    /// </summary>
    async Task RunAsync(Func<CancellationToken, Task> work)
    {
        // Guards against overlapping runs from the Shown handler, Check again and Update.
        if (operation != null)
            return;
        operation = new();
        RefreshButtons();
        try { await work(operation.Token); }
        catch (OperationCanceledException)
        {
            Report("Cancelled. Nothing was changed; this build is exactly as it was.");
        }
        catch (UpdateException exception) { Report(exception.Message, error: true); }
        catch (Exception exception) { Report("The update stopped: " + exception.Message, error: true); }
        finally
        {
            // Cleanup always runs, so the token source is released and buttons return to idle even
            // after a failure; the progress style is reset to blocks for the next run.
            operation.Dispose();
            operation = null;
            progress.Style = ProgressBarStyle.Blocks;
            RefreshButtons();
            if (closeAfterCancel)
                Close();
        }
    }

    /// <summary>
    /// Show must run before Report, because Report reads the result that Show just stored.
    /// </summary>
    Task CheckAsync() => RunAsync(async token =>
    {
        progress.Style = ProgressBarStyle.Marquee;
        summary.Text = "Checking GitHub for a newer build…";
        summary.ForeColor = Muted;
        Show(await UpdateService.CheckAsync(installDirectory, cancel: token));
        Report(result.IsNewer
            ? "Read what's new, then press Update. The launcher restarts when it is done."
            : "Nothing to do. You can close this window.");
    });

    /// <summary>
    /// async void because it is invoked from a button click; failures during the install itself are
    /// caught by RunAsync and end up in the status line.
    /// </summary>
    async void StartUpdate()
    {
        UpdateRelease latest = result?.Latest;
        // Nothing to install unless the stored check found a newer release.
        if (latest == null || !result.IsNewer)
            return;
        // Checked before any work starts, so refusing leaves the form idle with no operation
        // created.
        if (UpdateService.IsGameRunning(installDirectory))
        {
            Report("Close the game first. It must not be running while it is updated.", error: true);
            return;
        }
        await RunAsync(async token =>
        {
            progress.Style = ProgressBarStyle.Blocks;
            progress.Value = 0;
            // Created on the UI thread inside the work delegate, so Progress posts each report
            // back there and the callback can touch controls directly.
            Progress<UpdateProgress> reporter = new(value =>
            {
                // A report arriving after the form is disposed is dropped.
                if (IsDisposed)
                    return;
                // Percent uses integer division on the byte counts: 30 MB done of 120 MB gives
                // 3000 / 120 = 25; a zero total shows 0.
                progress.Value = value.Total > 0
                    ? (int)Math.Clamp(value.Done * 100 / value.Total, 0, 100)
                    : 0;
                Report(value.Phase == "Downloading"
                    ? $"Downloading and verifying · {Megabytes(value.Done)} of {Megabytes(value.Total)}"
                    : $"{value.Phase}…");
            });
            InstallResult installed = await UpdateService.DownloadAndInstallAsync(
                installDirectory, latest, reporter, cancel: token);
            // Setting this marks success for the code after RunAsync and, through RefreshButtons,
            // disables further checks and updates.
            InstalledLauncher = Path.Combine(installed.NewDirectory, "final-fantasy-mystic-quest.Companion.exe");
            progress.Value = 100;
            // Each warning is appended after a space; with none the message gains no extra text.
            string warning = installed.Warnings.Count == 0 ? "" : " " + string.Join(" ", installed.Warnings);
            Report($"Installed {latest.Version}.{warning} Restarting the launcher…");
            summary.Text = "Update installed.";
            summary.ForeColor = Success;
        });
        // Null here means the install was cancelled or failed, so the form stays open showing the
        // status message.
        if (InstalledLauncher != null)
        {
            // Short pause so the installed message is visible before the form closes with
            // DialogResult OK.
            await Task.Delay(900);
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Disposing signals any running operation to stop; RunAsync still owns disposing its token
    /// source.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            operation?.Cancel();
        }
        base.Dispose(disposing);
    }
}
