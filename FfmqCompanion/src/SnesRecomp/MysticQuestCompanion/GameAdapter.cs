using System.Globalization;
using System.Text;
using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.Input;
using Companion.Launcher.RetroAchievements;

namespace SnesRecomp.MysticQuestCompanion;

// The Mystic Quest port, as the game-agnostic launcher's adapter.
//
// The executable folder is its whole library (its config.ini, mods and saves are in it), so the adapter is simply pointed at it.
// Launcher settings are saved in the Companion data root; the game's own config.ini and the mods state file in the game folder.
// The revision covers all of them.
public sealed class GameAdapter : JsonGameAdapterBase, IRetroAchievementsGame, IControllerAwareGame, IGameSaves, IGameTools, IGameDiagnostics
{
    public const string GameId = "final-fantasy-mystic-quest";
    // The game's own library, defaulted to the launcher's folder when it holds the game.
    public const string FolderId = "game.folder";
    // The ROM's full path. It is checked, never renamed or copied.
    public const string RomId = "rom.path";
    // Start the game directly, or open the game's own setup screen first.
    public const string ModeId = "launch.mode";
    public const string RomConfigFile = "rom.cfg";
    public const string TokenFile = "retroachievements.token";
    // The package's own command, preferred over the executable when it is present.
    public const string PlaytestScript = "FFMQ Playtest.cmd";

    // Kept so reads and writes inside this one launcher session reuse it.
    public ModCatalog Catalog { get; }

    // The game folder the launcher found at start-up.
    public string StartupFolder { get; }

    // Why the game's own files could not be read as settings, if they could not.
    // configProblem is config.ini's, stateProblem the state file's. Set in ReadSettings; a change to a file that could not be read is refused.
    private string configProblem;
    private string stateProblem;

    /// <summary>
    /// Chains through Prepare because the base constructor needs the definition, and the
    /// definition's options and mod fields depend on the folder and catalog found first.
    /// </summary>
    public GameAdapter(string dataRoot = null, string gameFolder = null) : this(Prepare(dataRoot, gameFolder)) { }

    private GameAdapter(Startup startup)
        : base(startup.Definition, new[] { Original }, startup.DataRoot)
    {
        StartupFolder = startup.Folder;
        Catalog = startup.Catalog;
    }

    private static Startup Prepare(string dataRoot, string gameFolder)
    {
        // An explicit data root wins, then COMPANION_DATA_ROOT, then the desktop default; the
        // result is made absolute so later Path.Combine calls never resolve against the working
        // directory.
        string root = Path.GetFullPath(dataRoot ?? Environment.GetEnvironmentVariable("COMPANION_DATA_ROOT") ?? CompanionDataPaths.DesktopRoot());

        string saved = null;
        try
        {
            // Reads the saved folder straight from the profile's settings.json before the adapter
            // exists. A missing or damaged file just means no saved folder, so start-up falls back
            // to searching.
            saved = Text(new JsonSettingsStore(Path.Combine(Identity.ProfileDirectory(root, GameId, Original), "settings.json")).Read().Values, FolderId);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) { }

        string folder = FindGameFolder(gameFolder, saved);
        // An unusable folder gets an empty catalog, so the form then has no mod or cheat fields.
        var catalog = Usable(folder) ? ModCatalog.Load(folder) : ModCatalog.Empty(folder);
        return new Startup(root, folder, catalog, BuildDefinition(folder, catalog));
    }

    // The requested folder, then the saved one if it still holds the game, then the launcher's folder and its ancestors,
    // then the saved folder as typed, else nothing.
    public static string FindGameFolder(string requested, string saved, string launcherFolder = null)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            return SetupPack.GameFolder(Path.GetFullPath(requested));
        }
        if (HoldsGame(saved))
        {
            return SetupPack.GameFolder(Path.GetFullPath(saved));
        }

        for (var directory = new DirectoryInfo(launcherFolder ?? AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (HoldsGame(directory.FullName))
            {
                return SetupPack.GameFolder(directory.FullName);
            }
        }

        // A saved full path is still returned, even without the executable, so the player sees
        // what they typed; a relative or empty value gives "".
        return saved is { Length: > 0 } && Path.IsPathFullyQualified(saved) ? saved : "";
    }

    // A folder holds the game when the port's executable is in it.
    public static bool HoldsGame(string folder) =>
        folder is { Length: > 0 } && Path.IsPathFullyQualified(folder) && File.Exists(Path.Combine(folder, "FinalFantasyMysticQuestSNESRecomp.exe"));

    private static bool Usable(string folder) => folder is { Length: > 0 } && Path.IsPathFullyQualified(folder) && Directory.Exists(folder);

    private static GameDefinition BuildDefinition(string folder, ModCatalog catalog)
    {
        var options = new List<OptionDefinition>
        {
            new(FolderId, "Game", "Game folder", OptionKind.FilePath, OptionValue.From(folder),
                "The folder holding FinalFantasyMysticQuestSNESRecomp.exe. Its config.ini, mods and saves are the ones changed here. " +
                "Already set when the launcher sits in that folder."),
            new(RomId, "Game", "Your ROM", OptionKind.FilePath, OptionValue.From(DefaultRom(folder)),
                "The full path to your own Final Fantasy - Mystic Quest (USA) (Rev 1) ROM. It is checked, never copied. " +
                "The first 1992 printing (v1.0) does not work with this port."),
            new(ModeId, "Game", "When you press Play", OptionKind.Choice, OptionValue.From("game"),
                "Start the game is the normal choice. The setup screen is the game's own launcher, with its own key and controller settings; " +
                "start the game from there afterwards.",
                Choices:
                [
                    new("game", "Start the game"),
                    new("toolkit", "Open the game's setup screen"),
                ]),
        };

        options.AddRange(NativeConfig.Options);
        options.AddRange(catalog.Fields.Select(field => field.Option));

        var notes = new StringBuilder("SNES recomp port · USA Rev 1");
        int count = catalog.Packages.Count;
        if (count > 0)
        {
            notes.Append(" · ").Append(count).Append(count == 1 ? " mod package" : " mod packages");
        }

        foreach (string warning in catalog.Warnings)
        {
            notes.Append(" · Not shown: ").Append(warning);
        }

        return new GameDefinition(
            GameId,
            "Final Fantasy Mystic Quest",
            notes.ToString(),
            options,
            false,
            false,
            false,
            new LauncherTheme("#0D1530", "#1A2650", "#F2C75C", "#F4F1E8", "#AAB3CC"));
    }

    // The ROM named in rom.cfg if there is one, else the usual file name beside the game; the first that checks as Rev 1 wins,
    // then the first that exists, then the last candidate. A rom.cfg that cannot be read or holds no full path is simply not used.
    public static string DefaultRom(string folder)
    {
        if (!Usable(folder))
        {
            return "";
        }

        var candidates = new List<string>();
        try
        {
            string cfg = Path.Combine(folder, RomConfigFile);
            // Only a rom.cfg under 8 KiB is read; a larger file is ignored rather than loaded.
            if (File.Exists(cfg) && new FileInfo(cfg).Length < 8 * 1024)
            {
                // The first non-blank line, with spaces and surrounding quotes removed, so
                // "C:\Roms\ffmq.sfc" in quotes is accepted.
                string first = File.ReadAllLines(cfg).Select(line => line.Trim().Trim('"')).FirstOrDefault(line => line.Length > 0);
                if (first is not null && Path.IsPathFullyQualified(first))
                {
                    candidates.Add(first);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }

        candidates.Add(Path.Combine(folder, "Final Fantasy - Mystic Quest (USA) (Rev 1).sfc"));
        // The default file name is always the last candidate, so with a usable folder the result
        // is never null, even when no file exists yet.
        return candidates.FirstOrDefault(path => RomCheck.Check(path).Kind is RomCheck.Kind.Rev1) ??
            candidates.FirstOrDefault(File.Exists) ??
            candidates[^1];
    }

    // Overrides the contract's reading.
    // The fingerprint covers the launcher settings' revision, the library folder, config.ini, the mod state and the mod packages, so revisions change with every
    // reason the form's values can change.
    public override SettingsSnapshot ReadSettings(ProfileDescriptor profile)
    {
        var stored = base.ReadSettings(profile);

        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // A stored package root reads as its build folder once that holds the game, as FindGameFolder maps it;
        // read as stored, it made Program's Activated handler restart the launcher on every start.
        string folder = Text(stored.Values, FolderId) is { } saved ? SetupPack.GameFolder(saved) : StartupFolder;
        values[FolderId] = OptionValue.From(folder);
        values[RomId] = OptionValue.From(Text(stored.Values, RomId) ?? DefaultRom(folder));
        // Any stored mode other than "toolkit", including a missing or misspelled one, reads as
        // "game".
        values[ModeId] = OptionValue.From(Text(stored.Values, ModeId) == "toolkit" ? "toolkit" : "game");

        string configRevision = "none";
        string stateRevision = "none";
        // Cleared on every read, so ReadProblem and the refusals in ApplySettings always reflect
        // the latest read only.
        configProblem = stateProblem = null;
        if (Usable(folder))
        {
            try
            {
                var (native, revision) = NativeConfig.Read(folder);
                // Values from config.ini replace anything of the same key in the launcher's stored
                // settings; the game file is the source for those options.
                foreach (var (key, value) in native) { values[key] = value; }
                configRevision = revision;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or DecoderFallbackException)
            {
                configProblem = "Cannot read config.ini: " + exception.Message;
                // "unreadable" differs from "none", so a file that breaks or recovers still
                // changes the revision.
                configRevision = "unreadable";
            }

            try
            {
                foreach (var (key, value) in Catalog.ReadValues(folder, out stateRevision)) { values[key] = value; }
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or DecoderFallbackException)
            {
                stateProblem = "Cannot read mods/preloaded/state.toml: " + exception.Message;
                stateRevision = "unreadable";
            }
        }

        foreach (var option in Definition.Options)
        {
            // Only options that neither the store nor the game files supplied get their default.
            // The clone keeps the snapshot independent of the definition's JSON document.
            values.TryAdd(option.Id, option.DefaultValue.Clone());
        }

        // A library that has disappeared since the last look still changes the revision.
        string packages = Usable(folder) ? ModCatalog.CurrentFingerprint(folder) : "none";
        // For example "r7|C:\FFMQ|a1b2|none|c3d4" is hashed; a change to any one part gives a
        // different revision.
        string material = string.Join("|", stored.Revision, folder, configRevision, stateRevision, packages);
        return new SettingsSnapshot(values, ModCatalog.Hash(Encoding.UTF8.GetBytes(material)));
    }

    // What the last ReadSettings could not read, if anything.
    public string ReadProblem => configProblem is null ? stateProblem : stateProblem is null ? configProblem : $"{configProblem} {stateProblem}";

    public override IReadOnlyList<string> ValidateCustom(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values)
    {
        var problems = new List<string>();

        if (!values.TryGetValue(FolderId, out var folder) || !Path.IsPathFullyQualified(folder.GetString() ?? ""))
        {
            problems.Add($"Game folder: enter the full path of the folder holding {GameProcess.Executable}.");
        }

        // The ROM field is checked for its name's shape only; whether the bytes are the right game is checked at Play (RomCheck).
        if (!values.TryGetValue(RomId, out var rom) || !Path.IsPathFullyQualified(rom.GetString() ?? ""))
        {
            problems.Add("Your ROM: enter the full path of your (USA) (Rev 1) ROM.");
        }

        problems.AddRange(Catalog.Validate(values));

        return problems;
    }

    // Validates, revalidates under a lock, detects external changes, rewrites only changed values and writes the files.
    // Keeps the launcher's own entries and everything unknown in the stored settings.
    public override void ApplySettings(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, string expectedRevision)
    {
        string[] problems = OptionValidation.Validate(Definition, values).Concat(ValidateCustom(profile, values)).ToArray();
        if (problems.Length > 0)
        {
            throw new SettingsValidationException(problems);
        }

        Directory.CreateDirectory(ProfileDirectory(profile));
        // An exclusive lock file in the profile directory serialises applies from several launcher
        // windows. It is held until the method returns, covering the re-read, the checks and
        // Commit.
        using var storeLock = new FileStream(
            Path.Combine(ProfileDirectory(profile), "game-files.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);

        // Re-read under the lock; any change by another writer since the form was filled makes
        // this a conflict instead of an overwrite.
        var current = ReadSettings(profile);
        if (current.Revision != expectedRevision)
        {
            throw new SettingsConflictException();
        }

        var stored = base.ReadSettings(profile);
        // Keeps unknown keys and the three launcher keys. Stored copies of game options are
        // dropped, because those values live in config.ini and the state file.
        var json = stored.Values
            .Where(pair => !Definition.Options.Any(option => option.Id == pair.Key) || LauncherKeys.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal);
        foreach (string key in LauncherKeys)
        {
            // A launcher key is written only when it was stored before or has changed. An
            // untouched default such as the derived ROM path stays unstored and keeps following
            // the folder.
            if (stored.Values.ContainsKey(key) || !Same(values[key], current.Values[key]))
            {
                json[key] = values[key].Clone();
            }
        }

        // The count check also catches stale game option entries that were dropped above.
        bool jsonChanged = json.Count != stored.Values.Count ||
            json.Any(pair => !stored.Values.TryGetValue(pair.Key, out var value) || !Same(value, pair.Value));
        void WriteJson()
        {
            if (jsonChanged)
            {
                Store(profile).Write(json, stored.Revision);
            }
        }

        string folder = values[FolderId].GetString()!;
        // When the folder changes, the game values on the form belong to the old folder, so only
        // the launcher settings are saved and nothing is written into either game folder.
        if (!SamePath(folder, current.Values[FolderId].GetString()))
        {
            WriteJson();
            return;
        }

        // Compared with the freshly read values, not the stored ones, so only options the player
        // actually changed cause a game file write.
        bool configChanged = NativeConfig.Options.Any(option => !Same(values[option.Id], current.Values[option.Id]));
        bool fieldChanged = Catalog.Fields.Any(field => !Same(values[field.Option.Id], current.Values[field.Option.Id]));
        if (configChanged || fieldChanged)
        {
            if (!HoldsGame(folder))
            {
                throw new InvalidOperationException($"There is no {GameProcess.Executable} in {folder}. Set the Game folder first.");
            }

            // A file that exists but could not be read as settings is never overwritten with a change.
            if (configChanged && configProblem is not null)
            {
                throw new InvalidOperationException(configProblem);
            }

            if (fieldChanged && stateProblem is not null)
            {
                throw new InvalidOperationException(stateProblem);
            }

            // Checked only when a game file would be written; a launcher-only change is allowed
            // while the game runs.
            if (GameProcess.IsRunning(folder))
            {
                throw new InvalidOperationException(
                    "Close the game before changing its settings, mods or cheats here. The game saves its own settings " +
                    "when it closes, which would undo these.");
            }
        }

        if (fieldChanged)
        {
            // The mod packages must not have changed since the controls were built from the catalog.
            if (!SamePath(folder, Catalog.Folder) || ModCatalog.CurrentFingerprint(folder) != Catalog.Fingerprint)
            {
                throw new InvalidOperationException(
                    "The game's mod packages changed since the launcher opened. Close and reopen the launcher, then change Mods or Cheats.");
            }
        }

        var edits = new List<FileEdit>();
        if (configChanged)
        {
            edits.AddRange(NativeConfig.Plan(folder, current.Values, values));
        }

        if (fieldChanged)
        {
            var state = new NativeFileStore(ModCatalog.StatePath(folder));
            var (before, revision) = state.Read();
            // A null result means the edit leaves the bytes unchanged, so no write is planned.
            byte[] updated = Catalog.Edit(before, current.Values, values);
            if (updated is not null)
            {
                edits.Add(new FileEdit(state.FilePath, before, revision, updated));
            }
        }

        // The launcher settings are written last, so they are never saved when a game file write
        // fails.
        Commit(edits, WriteJson);
    }

    // All game files, then the saved settings. Each file is rechecked against its revision at write time and the
    // earlier, already-written game files are restored if a later step fails.
    // The written revision is the writer's own bytes, so a later restore recognises them.
    internal static void Commit(IReadOnlyList<FileEdit> edits, Action last)
    {
        // Each entry pairs a written edit with the revision of the bytes this method wrote.
        var done = new List<(FileEdit Edit, string Revision)>();
        try
        {
            foreach (var edit in edits)
            {
                new NativeFileStore(edit.Path).Write(edit.Updated, edit.Revision);
                // Taken from the written bytes, so the restore below matches only while the file
                // still holds exactly this write.
                done.Add((edit, NativeFileStore.Revision(edit.Updated)));
            }
            last();
        }
        catch
        {
            // Undone newest first, the reverse of the write order.
            foreach (var (edit, revision) in done.AsEnumerable().Reverse())
            {
                try
                {
                    // A null Original means the file did not exist before; it is deleted only if
                    // it still holds this write's bytes.
                    if (edit.Original is not null)
                    {
                        new NativeFileStore(edit.Path).Write(edit.Original, revision);
                    }
                    else if (File.Exists(edit.Path) && NativeFileStore.Revision(File.ReadAllBytes(edit.Path)) == revision)
                    {
                        File.Delete(edit.Path);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
            throw;
        }
    }

    public override Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values)
    {
        string folder = values.TryGetValue(FolderId, out var value) ? value.GetString() ?? "" : "";
        if (!HoldsGame(folder))
        {
            return new Readiness(false, $"Set the Game folder on the Game page to the folder holding {GameProcess.Executable}, then Apply.");
        }

        // A missing RomId value is checked as an empty path and reported by RomCheck's message.
        var rom = RomCheck.Check(values.TryGetValue(RomId, out var romValue) ? romValue.GetString() ?? "" : "");
        if (rom.Kind is not RomCheck.Kind.Rev1)
        {
            return new Readiness(false, rom.Message);
        }

        var summary = new StringBuilder(rom.Message);
        // A changed package set or an unreadable file only adds a note; the game can still start.
        if (!SamePath(folder, Catalog.Folder) || ModCatalog.CurrentFingerprint(folder) != Catalog.Fingerprint)
        {
            summary.Append(" The game's mods changed: reopen the launcher to see them.");
        }

        if (ReadProblem is not null)
        {
            summary.Append(' ').Append(ReadProblem);
        }

        return new Readiness(true, summary.ToString());
    }

    // The folder's own command is preferred; otherwise a setup package that needs a rebuild runs its executable, else the game's executable runs.
    public override LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume)
    {
        if (resume)
        {
            throw new NotSupportedException("This game has no resume.");
        }

        var readiness = CheckReady(profile, values);
        if (!readiness.Ready)
        {
            throw new InvalidOperationException(readiness.Summary);
        }

        string folder = values[FolderId].GetString()!;
        // These arguments go to both the command and the executable, but not to a package rebuild.
        var arguments = new[]
        {
            values[ModeId].GetString() == "toolkit" ? "--launcher" : "--no-launcher",
            "--rom",
            values[RomId].GetString()!,
        };

        string command = Path.Combine(folder, PlaytestScript);
        if (File.Exists(command))
        {
            return new LaunchPlan(command, folder, arguments);
        }

        // The folder's enclosing package if any, else the folder itself when it is a package.
        string pack = SetupPack.PackOf(folder) ?? (SetupPack.IsPack(folder) ? folder : null);

        if (pack is not null && SetupPack.NeedsRebuild(pack))
        {
            // A rebuild runs the package's own executable with no arguments and the package as
            // working directory.
            return new LaunchPlan(Path.Combine(pack, "FinalFantasyMysticQuestSNESRecomp.exe"), pack, Array.Empty<string>());
        }

        return new LaunchPlan(Path.Combine(folder, "FinalFantasyMysticQuestSNESRecomp.exe"), folder, arguments);
    }

    public string CurrentFolder(ProfileDescriptor profile)
    {
        try
        {
            // A settings file that is missing the folder or cannot be read falls back to the
            // start-up folder.
            return Text(base.ReadSettings(profile).Values, FolderId) ?? StartupFolder;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            return StartupFolder;
        }
    }

    private static string Text(IReadOnlyDictionary<string, JsonElement> values, string key) =>
        values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Compares raw JSON text, so 1 and 1.0, or objects with reordered properties, count as
    /// different.
    /// </summary>
    private static bool Same(JsonElement a, JsonElement b) => a.GetRawText() == b.GetRawText();

    // Directory comparison that does not depend on a trailing separator the player may or may not have typed, and is
    // case-insensitive the way a Windows path is. Two empty folders count as the same.
    public static bool SamePath(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            // One empty and one not empty are never the same.
            return string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b);
        }

        try
        {
            return string.Equals(
                Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved never matches, even against an identical string.
            return false;
        }
    }

    // IRetroAchievementsGame.
    public string RaClientName => "FinalFantasyMysticQuestCompanion";

    public IRaCredentialStore CredentialStore(ProfileDescriptor profile)
    {
        string folder = CurrentFolder(profile);
        // The token lives in the game folder, or beside the launcher while no usable folder is
        // set.
        return new TokenFileStore(Path.Combine(Usable(folder) ? folder : AppContext.BaseDirectory, TokenFile));
    }

    // Only a ROM that checks as Rev 1 has a game reference.
    public RaGameReference GameFor(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values)
    {
        string rom = values.TryGetValue(RomId, out var value) ? value.GetString() ?? "" : "";
        var check = RomCheck.Check(rom);
        return check.Kind is not RomCheck.Kind.Rev1 ? null : new RaGameReference("Final Fantasy Mystic Quest", RomCheck.RetroAchievementsGameId, check.Identity.Md5);
    }

    // Any cheat that is switched on makes the session turn RetroAchievements off.
    public string BlockedReason(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values)
    {
        string reason = AchievementRules.Reason(
            Catalog.Fields.Where(field => field.Setting is null && values.TryGetValue(field.Option.Id, out var value) &&
                value.ValueKind == JsonValueKind.True)
            .Select(field => (field.Package.Id, field.Feature.Id, field.Feature.Name)));
        return reason is null ? null : reason + ", so the game turns RetroAchievements off for the session. Turn it off to earn achievements.";
    }

    public HttpMessageHandler RaHttpHandler { get; init; }
    public Uri RaEndpoint { get; init; }

    // IControllerAwareGame, through the game's config.ini gamepad map.
    public IReadOnlyList<InputActionDefinition> InputActions => Actions;

    /// <summary>
    /// Stored under the data root, not the game folder, so it survives a change of game folder.
    /// </summary>
    public string ControllerConfigurationPath(ProfileDescriptor profile) => Path.Combine(DataRoot, GameId, "controllers.json");

    /// <summary>
    /// Only the start-up folder is searched, even if the profile's folder was changed later.
    /// </summary>
    public IEnumerable<string> Sdl3SearchDirectories => Usable(StartupFolder) ? new[] { StartupFolder } : Array.Empty<string>();

    // ExportToRuntime writes only the default profile's map and its left-stick deadzone.
    public ControllerRuntimeFeatures RuntimeFeatures => new(
        Vibration: false,
        StickShaping: true,
        StickInversion: false,
        Sensitivity: false,
        SwapSticks: false,
        TriggerDeadzone: false,
        PerDeviceProfiles: false);

    public ControllerConfiguration ImportExisting(ProfileDescriptor profile)
    {
        string folder = CurrentFolder(profile);
        if (!Usable(folder))
        {
            return null;
        }

        try
        {
            var store = new NativeFileStore(Path.Combine(folder, "config.ini"));
            var (document, _) = store.ReadIni();
            if (document is null)
            {
                return null;
            }

            var configuration = ControllerConfiguration.CreateDefault(Actions);
            string binding = document.Get("GamepadMap", "Controls");
            if (binding is { Length: > 0 })
            {
                foreach (var (action, tokens) in SnesRecompGamepadMap.Read(StripComment(binding), SnesRecompGamepadMap.SnesActionIds("snes.")))
                {
                    configuration.DefaultProfile.Bindings[action] = tokens;
                }
            }

            double? deadzone = Deadzone(document);
            if (deadzone is not null)
            {
                // Profiles are records, so the edited default profile replaces its entry in the
                // list.
                int index = configuration.Profiles.IndexOf(configuration.DefaultProfile);
                configuration.Profiles[index] = configuration.DefaultProfile with
                {
                    LeftStick = configuration.DefaultProfile.LeftStick with { InnerDeadzone = deadzone.Value },
                };
            }
            return configuration;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or DecoderFallbackException or InvalidDataException)
        {
            return null;
        }
    }

    // The controller's percentage deadzone first, then the gamepad map's raw one.
    private static double? Deadzone(IniDocument document)
    {
        string value = document.Get("Controller", "DeadzoneP1");
        // NumberStyles.None rejects signs, so a negative value falls through to the raw deadzone.
        // 25 gives 0.25; 95 is capped at 0.9.
        if (value is not null && int.TryParse(StripComment(value), NumberStyles.None, CultureInfo.InvariantCulture, out int percent) && percent <= 100)
        {
            return Math.Min(percent / 100.0, 0.9);
        }

        value = document.Get("GamepadMap", "GamepadDeadzone");
        if (value is not null && int.TryParse(StripComment(value), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int raw))
        {
            // A stored 10000 is read as 3277, about 0.10.
            if (raw == 10000)
            {
                raw = 3277;
            }

            // Raw values are scaled to 32767, so 8192 gives about 0.25; negatives give 0 and
            // anything above about 29490 gives 0.9.
            return Math.Clamp(raw / 32767.0, 0, 0.9);
        }

        return null;
    }

    public void ExportToRuntime(ProfileDescriptor profile, ControllerConfiguration configuration)
    {
        string folder = CurrentFolder(profile);
        if (!HoldsGame(folder))
        {
            throw new InvalidOperationException($"There is no {GameProcess.Executable} in {folder}. Set the Game folder first.");
        }

        if (GameProcess.IsRunning(folder))
        {
            throw new InvalidOperationException(
                "Close the game before changing controller buttons here. The game saves its own settings when it closes, which would undo these.");
        }

        var store = new NativeFileStore(Path.Combine(folder, "config.ini"));
        var (bytes, revision) = store.Read();
        // A missing config.ini is never created here; the game must write it first.
        if (bytes is null)
        {
            throw new InvalidOperationException("Start the game once so it creates config.ini, then change controller buttons here.");
        }

        var document = IniDocument.FromBytes(bytes);
        string current = document.Get("GamepadMap", "Controls") ?? "";
        // Bumper buttons stay in the written map when the current map is empty or already uses Lb
        // or Rb.
        bool withBumpers = current.Length == 0 || current.Contains("Lb", StringComparison.OrdinalIgnoreCase) || current.Contains("Rb", StringComparison.OrdinalIgnoreCase);
        var profileEdited = configuration.DefaultProfile;

        document.Set("GamepadMap", "Controls", SnesRecompGamepadMap.Write(profileEdited, SnesRecompGamepadMap.SnesActionIds("snes."), withBumpers));
        document.Set("GamepadMap", "GamepadDeadzone", SnesRecompGamepadMap.Deadzone(profileEdited).ToString(CultureInfo.InvariantCulture));
        // Written as a whole percentage: 0.25 becomes 25 and anything above 0.9 becomes 90.
        document.Set("Controller", "DeadzoneP1", ((int)Math.Round(Math.Clamp(profileEdited.LeftStick.InnerDeadzone, 0, 0.9) * 100)).ToString(CultureInfo.InvariantCulture));
        // Written against the revision read above, so a change to config.ini in between is not
        // silently overwritten.
        store.Write(document.ToBytes(), revision);
    }

    // Everything after '#' or ';' is a comment.
    private static string StripComment(string value)
    {
        // "30 ; note" gives "30". A '#' or ';' inside a real value would also be cut.
        int comment = value.IndexOfAny(['#', ';']);
        return (comment < 0 ? value : value[..comment]).Trim();
    }

    // IGameSaves. The game keeps its progress in a "saves" folder inside the game folder.
    public IReadOnlyList<string> SaveSources(ProfileDescriptor profile) => [Path.Combine(CurrentFolder(profile), "saves")];

    /// <summary>
    /// Kept under the data root, outside the game folder whose saves it backs up.
    /// </summary>
    public string BackupDirectory(ProfileDescriptor profile) => Path.Combine(DataRoot, GameId, "save-backups");

    // IGameDiagnostics.
    public string LogDirectory(ProfileDescriptor profile) => Path.Combine(CurrentFolder(profile), "diagnostics");

    // IGameTools.
    public IReadOnlyList<LauncherTool> Tools => MusicPack.Tools(this);

    public static readonly ProfileDescriptor Original = new("original", "USA Rev 1", "original");

    private static readonly string[] LauncherKeys = [FolderId, RomId, ModeId];

    private static readonly IReadOnlyList<InputActionDefinition> Actions = SnesRecompGamepadMap.SnesActions("snes.");

    private sealed record Startup(string DataRoot, string Folder, ModCatalog Catalog, GameDefinition Definition);
}
