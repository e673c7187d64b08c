/*
 * Adds an Update button to the launcher row that holds Play and drives self-update around it. When
 * the window is shown, it first finishes any pending update, which includes moving saved paths
 * into the new folder. Then it either runs the unattended test-feed flow or, if the install allows
 * it, checks for a new release at startup. That startup result is kept in a shared static field
 * and handed to the update dialog when the button is clicked. When FFMQ_UPDATE_LOG is set, the
 * whole process writes a JSON-lines trace to that path.
 */
using System.Diagnostics;
using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.Windows;

internal static class UpdateFeature
{
	/// <summary>
	/// This stays null until the startup check finishes. A click before then, or a check that
	/// fails, passes null to UpdateForm.
	/// </summary>
	private static UpdateCheck? startupCheck;

	internal static void Attach(LauncherForm form, LauncherController controller)
	{
		string install = UpdateService.InstallDirectory;

		// Single throws unless exactly one panel has a button named Play. The first button in that
		// row supplies the size, margin and font.
		FlowLayoutPanel row = form.Descendants().OfType<FlowLayoutPanel>()
			.Single(panel => panel.Controls.OfType<Button>().Any(button => button.AccessibleName == "Play"));
		Button template = row.Controls.OfType<Button>().First();
		Color muted = ColorTranslator.FromHtml(controller.Definition.Theme.Muted);

		Button button = new()
		{
			Text = "Update",
			Name = "ffmq.update",
			// Windows reads the name out verbatim, so it has to be a sentence rather than a control id.
			AccessibleName = "Check for updates",
			Width = template.Width,
			Height = template.Height,
			Margin = template.Margin,
			Font = template.Font,
			FlatStyle = FlatStyle.Flat,
			BackColor = row.BackColor,
			ForeColor = muted,
			Cursor = Cursors.Hand,
			UseMnemonic = false,
			AutoEllipsis = true,
		};
		button.FlatAppearance.BorderColor = row.BackColor;
		button.FlatAppearance.MouseOverBackColor = ColorTranslator.FromHtml(controller.Definition.Theme.Surface);

		// A managed copy gets only an information button and returns here. Neither the click
		// handler nor the Shown handler is wired, so no finish step and no update check happen.
		if (UpdateService.ManagedByRecompLauncher)
		{
			button.AccessibleName = "RecompLauncher keeps this copy up to date.";
			button.Click += (_, _) => MessageBox.Show(form, "RecompLauncher keeps this copy up to date.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
			row.Controls.Add(button);
			return;
		}

		button.Click += (_, _) =>
		{
			if (controller.HasChanges)
			{
				MessageBox.Show(form, "Apply or Revert your settings before updating.", "Unapplied settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			if (!UpdateService.IsInstalledRelease(install))
			{
				// An extracted copy has nothing to replace itself with.
				MessageBox.Show(form, "This launcher is not running from an installed release folder, so it cannot update itself.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			using UpdateForm dialog = new(install, startupCheck)
			{
				Icon = form.Icon,
			};
			DialogResult result = dialog.ShowDialog(form);
			if (result == DialogResult.OK && dialog.InstalledLauncher is not null)
			{
				Restart(form, dialog.InstalledLauncher);
			}
		};

		row.Controls.Add(button);

		// Unattended mode needs both the test feed and the command-line flag.
		bool unattended = UpdateService.UsingTestFeed
			&& Environment.GetCommandLineArgs().Contains("--update-unattended");

		if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FFMQ_UPDATE_LOG")))
		{
			UpdateService.Trace = (requested, final, status) => Log(new
			{
				kind = "http",
				requested = requested.ToString(),
				final = final?.ToString(),
				status,
			});
		}

		// The order matters here: a pending finish runs first, then either the unattended flow or
		// the normal startup check, never both.
		form.Shown += async (_, _) =>
		{
			// Runs once the window is up, so a pending update is finished before anything else happens.
			if (UpdateService.HasPendingFinish(install))
			{
				await FinishAsync(form, controller, install, unattended);
			}

			if (unattended)
			{
				await RunUnattendedAsync(form, install);
				return;
			}
			if (!UpdateService.IsInstalledRelease(install) || !UpdateService.ReadCheckOnStart(install))
			{
				return;
			}
			try
			{
				startupCheck = await UpdateService.CheckAsync(install);
				// The form may close during the await, so the button could already be disposed.
				if (startupCheck.IsNewer && !button.IsDisposed)
				{
					button.Text = "Update available\n" + startupCheck.Latest!.Version.ShortLabel;
					// The font shrinks to 85% so the two-line label fits the copied button size.
					button.Font = new Font(button.Font.FontFamily, button.Font.Size * 0.85f, button.Font.Style);
					button.ForeColor = ColorTranslator.FromHtml(controller.Definition.Theme.Accent);
					button.AccessibleName = $"Update available: {startupCheck.Latest.Version}";
				}
			}
			catch (Exception)
			{
				// Offline, rate limited, or the feed is unreachable. The game launches either way.
			}
		};
	}

	/// <summary>
	/// The new launcher is started before this form closes, with its working directory set to its
	/// own folder.
	/// </summary>
	private static void Restart(Form form, string launcher)
	{
		Process.Start(new ProcessStartInfo(launcher)
		{
			WorkingDirectory = Path.GetDirectoryName(launcher)!,
			UseShellExecute = false,
		});
		form.Close();
		Application.Exit();
	}

	private static async Task FinishAsync(LauncherForm form, LauncherController controller, string install, bool unattended)
	{
		// The settings were saved when the old folder was the install, so paths into it
		// point at the old folder. Retarget them before anything changes.
		string? oldRoot = UpdateService.PendingSource(install);
		List<string> retargeted = [];
		// Paths are retargeted only if the old folder differs from the install, compared as full
		// paths, without a trailing separator and ignoring case. There must also be no unapplied
		// edits, because Apply below would commit them too.
		if (oldRoot is not null
			&& !string.Equals(Path.GetFullPath(oldRoot).TrimEnd(Path.DirectorySeparatorChar), install, StringComparison.OrdinalIgnoreCase)
			&& !controller.HasChanges)
		{
			try
			{
				foreach (string key in new[] { "engine.path", "rom.path" })
				{
					if (controller.Snapshot.Values.TryGetValue(key, out JsonElement value) && value.ValueKind == JsonValueKind.String)
					{
						string? moved = UpdateService.Retarget(value.GetString(), oldRoot, install);
						// A key changes only if its moved path names a file that exists.
						if (moved is not null && File.Exists(moved))
						{
							controller.SetOption(key, OptionValue.From(moved));
							retargeted.Add(key);
						}
					}
				}
				if (retargeted.Count > 0)
				{
					controller.Apply();
					// Not public, so it is looked up by name.
					System.Reflection.MethodInfo? revert = typeof(LauncherForm).GetMethod("Revert", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
					try
					{
						revert?.Invoke(form, null);
					}
					catch (Exception)
					{
						// The settings are already applied. A restart is all that is left for this to matter.
					}
				}
			}
			catch (Exception ex)
			{
				// A failure while retargeting is only logged, and the pending finish still runs.
				Log(new { kind = "preferences", message = ex.Message });
			}
		}

		// This runs on the thread pool so the window stays responsive while the folder work
		// happens.
		FinishResult result = await Task.Run(() => UpdateService.FinishPending(install));
		Log(new
		{
			kind = "finish",
			state = result.State,
			oldDirectory = result.OldDirectory,
			kept = result.Kept,
			retargeted,
			version = UpdateService.CurrentVersion(install)?.ToString(),
			process = Environment.ProcessPath,
		});

		// In unattended mode without the exit variable, this returns with the form still open, so
		// RunUnattendedAsync can run next in the Shown handler.
		if (unattended || Environment.GetEnvironmentVariable("FFMQ_UPDATE_EXIT_AFTER_FINISH") == "1")
		{
			// The result is already in the log; nobody is there to dismiss a message box.
			if (Environment.GetEnvironmentVariable("FFMQ_UPDATE_EXIT_AFTER_FINISH") == "1")
			{
				form.Close();
			}
			return;
		}

		ReleaseVersion? version = UpdateService.CurrentVersion(install);
		// Any state other than updated, removed or gone shows a message only if it carries text.
		if (result.State == "updated")
		{
			MessageBox.Show(form, $"Updated to {version}. Your saves and settings stayed where they were.", "Update complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		else if (result.State is "removed" or "gone")
		{
			// Trim removes the trailing space when Message is empty.
			MessageBox.Show(form, $"Updated to {version}. Your saves and settings came along. {result.Message}".Trim(), "Update complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		else if (result.Message.Length > 0)
		{
			MessageBox.Show(form, $"Updated to {version}. {result.Message}", "Update complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}

	/// <summary>
	/// The form closes when nothing newer is found or any step throws. Otherwise the launcher
	/// restarts from the new folder's executable.
	/// </summary>
	private static async Task RunUnattendedAsync(Form form, string install)
	{
		try
		{
			UpdateCheck check = await UpdateService.CheckAsync(install);
			Log(new { kind = "check", current = check.Current?.ToString(), latest = check.Latest?.Version.ToString(), newer = check.IsNewer });
			if (!check.IsNewer)
			{
				form.Close();
				return;
			}
			InstallResult installed = await UpdateService.DownloadAndInstallAsync(install, check.Latest!);
			Log(new { kind = "install", installed.NewDirectory, installed.FilesReplaced, installed.Removed, installed.Warnings });
			Restart(form, Path.Combine(installed.NewDirectory, "final-fantasy-mystic-quest.Companion.exe"));
		}
		catch (Exception ex)
		{
			Log(new { kind = "error", message = ex.Message });
			form.Close();
		}
	}

	/// <summary>
	/// Each entry becomes one line of serialized JSON. Write errors are swallowed so that logging
	/// never breaks an update.
	/// </summary>
	private static void Log(object entry)
	{
		string? path = Environment.GetEnvironmentVariable("FFMQ_UPDATE_LOG");
		if (string.IsNullOrEmpty(path))
		{
			return;
		}
		try
		{
			File.AppendAllText(path, JsonSerializer.Serialize(entry) + Environment.NewLine);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Yields every nested control depth-first, each parent before its own children.
	/// </summary>
	private static IEnumerable<Control> Descendants(this Control root)
	{
		foreach (Control child in root.Controls)
		{
			yield return child;
			foreach (Control grandchild in child.Descendants())
			{
				yield return grandchild;
			}
		}
	}
}
