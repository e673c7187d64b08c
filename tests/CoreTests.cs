/*
 * Covers the launcher core's parts one at a time: option and definition validation, id rules and
 * profile folder layout, ROM hashing with copier headers, save backups, process launching, XDG
 * data paths, revision-checked stores, INI round trips and the obsolete achievement JSON reader.
 * Each test instance gets its own temporary root, which is removed on disposal, and works only
 * under it. Backup times and the cancellation timeout are passed in by the test, so ordering and
 * timing do not depend on when the test runs.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Companion.Launcher.Core;
using Xunit;

namespace Companion.Tests;

public sealed class CoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("core-tests-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Wraps the default in OptionValue.From, puts every option in the Game group, uses the id as
    /// the label, and leaves range and choices null unless they are given.
    /// </summary>
    private static OptionDefinition Option(string id, OptionKind kind, object value, int? min = null, int? max = null,
        IReadOnlyList<ChoiceItem>? choices = null) =>
        new(id, "Game", id, kind, OptionValue.From(value), Minimum: min, Maximum: max, Choices: choices);

    private static readonly ProfileDescriptor Profile = new("main", "Main", "usa");

    [Fact]
    public void OptionValuesAreCheckedByKind()
    {
        var definition = new GameDefinition("game", "Game", "", [
            Option("flag", OptionKind.Boolean, true),
            Option("volume", OptionKind.Integer, 5, 0, 10),
            Option("mode", OptionKind.Choice, "a", choices: [new("a", "A")]),
            Option("name", OptionKind.Text, ""),
            Option("folder", OptionKind.FilePath, ""),
        ]);
        // A definition with one option of each kind and one profile must pass the definition check
        // before any values are tried.
        OptionValidation.ValidateDefinition(definition, [Profile]);
        var good = definition.Options.ToDictionary(option => option.Id, option => option.DefaultValue);
        Assert.Empty(OptionValidation.Validate(definition, good));
        // A relative path string is accepted for a FilePath option.
        Assert.Empty(OptionValidation.Validate(definition, new Dictionary<string, JsonElement>(good) { ["folder"] = OptionValue.From("relative/path") }));

        // One bad value for each kind: a string for the boolean, 11 above the 0 to 10 range, a
        // choice that is not listed, 16,385 characters of text, and a number for the path.
        var bad = new Dictionary<string, JsonElement>
        {
            ["flag"] = OptionValue.From("yes"),
            ["volume"] = OptionValue.From(11),
            ["mode"] = OptionValue.From("b"),
            ["name"] = OptionValue.From(new string('x', 16_385)),
            ["folder"] = OptionValue.From(3),
        };
        // The errors come back one per option, in definition order, and the integer error quotes
        // its range.
        Assert.Equal(
            ["flag: invalid boolean value.", "volume: invalid integer value (range 0 to 10).", "mode: invalid choice value.",
             "name: invalid text value.", "folder: invalid filepath value."],
            OptionValidation.Validate(definition, bad));
        // Leaving out one option gives a required-value error for that id only.
        Assert.Equal(["flag: a value is required."], OptionValidation.Validate(definition, good.Where(pair => pair.Key != "flag").ToDictionary(pair => pair.Key, pair => pair.Value)));
    }

    [Fact]
    public void DefinitionErrorsAreRefused()
    {
        GameDefinition With(params OptionDefinition[] options) => new("game", "Game", "", options);
        Assert.Throws<ArgumentException>(() => OptionValidation.ValidateDefinition(With(), []));
        // Each call must throw ArgumentException: a duplicate option id, a duplicate choice value,
        // and an integer default of 20 outside 0 to 10.
        Assert.Throws<ArgumentException>(() => OptionValidation.ValidateDefinition(With(Option("a", OptionKind.Text, ""), Option("a", OptionKind.Text, "")), [Profile]));
        Assert.Throws<ArgumentException>(() => OptionValidation.ValidateDefinition(With(Option("c", OptionKind.Choice, "x", choices: [new("x", "X"), new("x", "Y")])), [Profile]));
        Assert.Throws<ArgumentException>(() => OptionValidation.ValidateDefinition(With(Option("n", OptionKind.Integer, 20, 0, 10)), [Profile]));
        Assert.Throws<ArgumentException>(() => OptionValidation.ValidateDefinition(With(), [Profile, Profile with { EditionId = "eu" }]));
    }

    [Fact]
    public void IdsAndProfileDirectories()
    {
        // Reserved device names, a trailing dot, upper case, a leading dot and the empty string
        // are all refused.
        foreach (var id in new[] { "nul.save", "com1", "trailing.", "Upper", ".hidden", "" })
            Assert.Throws<ArgumentException>(() => Identity.Validate(id));
        // com0 passes while com1 fails, and an accepted id comes back unchanged.
        Assert.Equal("com0", Identity.Validate("com0"));
        Assert.Equal("console", Identity.Validate("console"));
        // The layout is root, game, edition, profile id, then either unseeded or seeded with the
        // seed id below it.
        Assert.Equal(Path.Combine(root, "game", "usa", "main", "unseeded"), Identity.ProfileDirectory(root, "game", Profile));
        Assert.Equal(Path.Combine(root, "game", "usa", "main", "seeded", "s1"), Identity.ProfileDirectory(root, "game", Profile with { SeedId = "s1" }));
    }

    [Fact]
    public void RomIdentityHeadersArchivesAndVerify()
    {
        // 16,384 bytes of index times 7, cut to a byte. The headered copy adds 512 zero bytes in
        // front.
        var data = Enumerable.Range(0, 8192 * 2).Select(index => (byte)(index * 7)).ToArray();
        var bare = Path.Combine(root, "bare.sfc");
        var headered = Path.Combine(root, "headered.smc");
        File.WriteAllBytes(bare, data);
        File.WriteAllBytes(headered, [.. new byte[512], .. data]);
        // The Snes512 rule skips the 512-byte prefix, so both files get the same hash, while
        // FileSize still counts the header.
        var plain = RomIdentity.Compute(bare, CopierHeaderRule.Snes512);
        var skipped = RomIdentity.Compute(headered, CopierHeaderRule.Snes512);
        Assert.Equal((0, 512), (plain.HeaderBytes, skipped.HeaderBytes));
        Assert.Equal(plain.Sha256, skipped.Sha256);
        Assert.Equal(data.Length + 512, skipped.FileSize);
        // Under Ines16, a buffer that starts with the NES signature has a 16-byte header, and one
        // of 24 zero bytes has none.
        Assert.Equal(16, RomIdentity.HeaderLength([.. "NES\x1a"u8.ToArray(), .. new byte[20]], CopierHeaderRule.Ines16));
        Assert.Equal(0, RomIdentity.HeaderLength(new byte[24], CopierHeaderRule.Ines16));
        // The standard CRC-32 check: the input 123456789 gives cbf43926.
        Assert.Equal("cbf43926", RomIdentity.Crc32("123456789"u8.ToArray()).ToString("x8"));

        var zip = Path.Combine(root, "game.zip");
        // A file that starts with the ZIP local-header signature is refused with a message naming
        // ZIP instead of being hashed.
        File.WriteAllBytes(zip, [.. "PK\x03\x04"u8.ToArray(), .. data]);
        Assert.Contains("ZIP archive", Assert.Throws<InvalidDataException>(() => RomIdentity.Compute(zip)).Message);

        // The first candidate fails on its hash. The second matches its hash regardless of case
        // and its size of 16,384, which is the headered file's length after its 512 header bytes
        // are dropped.
        var (identity, matched) = RomIdentity.Verify(headered, CopierHeaderRule.Snes512,
            [new("Other", new string('0', 64)), new("Game", plain.Sha256.ToUpperInvariant(), data.Length)]);
        Assert.Equal(("Game", plain.Md5), (matched.Title, identity.Md5));
        // The right hash with a size of 1 is still refused.
        Assert.Contains("does not match Game", Assert.Throws<InvalidDataException>(() =>
            RomIdentity.Verify(bare, CopierHeaderRule.Snes512, [new("Game", plain.Sha256, 1)])).Message);
    }

    [Fact]
    public void SaveBackupsCreateListRestoreAndPrune()
    {
        var saves = Path.Combine(root, "saves");
        var backups = Path.Combine(root, "backups");
        Directory.CreateDirectory(saves);
        // An empty save folder gives no backup, only null.
        Assert.Null(SaveBackups.Create([saves], backups, automatic: true));
        File.WriteAllText(Path.Combine(saves, "slot1.srm"), "first");
        var start = DateTimeOffset.Now;
        // Three automatic backups one second apart, with keepAutomatic set to 2, leave the two
        // newest and prune the first.
        var first = SaveBackups.Create([saves], backups, automatic: true, keepAutomatic: 2, now: start)!;
        SaveBackups.Create([saves], backups, automatic: true, keepAutomatic: 2, now: start.AddSeconds(1));
        SaveBackups.Create([saves], backups, automatic: true, keepAutomatic: 2, now: start.AddSeconds(2));
        Assert.Equal(2, SaveBackups.List(backups).Count);
        Assert.DoesNotContain(SaveBackups.List(backups), entry => entry.Name == first.Name);

        File.WriteAllText(Path.Combine(saves, "slot1.srm"), "changed");
        var latest = SaveBackups.List(backups)[0];
        // The restore first takes a manual safety backup of the changed saves, which brings the
        // count to 3, and then writes back the content from the backup.
        var safety = SaveBackups.Restore(latest, [saves], backups);
        Assert.Equal("first", File.ReadAllText(Path.Combine(saves, "slot1.srm")));
        Assert.False(safety.Automatic);
        Assert.Equal(3, SaveBackups.List(backups).Count);

        // A foreign save location is refused, and so is a damaged entry; nothing is written.
        Assert.Throws<InvalidDataException>(() => SaveBackups.Restore(latest, [Path.Combine(root, "elsewhere")], backups));
        // Replaces one entry with different content, so the archive still opens but that save's
        // data has changed. The restore must then report it as damaged.
        using (var archive = ZipFile.Open(latest.Path, ZipArchiveMode.Update))
        {
            var entry = archive.Entries.First(item => item.FullName.EndsWith("slot1.srm"));
            entry.Delete();
            using var writer = new StreamWriter(archive.CreateEntry(entry.FullName).Open());
            writer.Write("tampered");
        }
        Assert.Contains("damaged", Assert.Throws<InvalidDataException>(() => SaveBackups.Restore(latest, [saves], backups)).Message);
        // A refused restore writes nothing: the save still reads first, and no safety backup is
        // added.
        Assert.Equal("first", File.ReadAllText(Path.Combine(saves, "slot1.srm")));
        Assert.Equal(3, SaveBackups.List(backups).Count);
    }

    [Fact]
    public async Task GameProcessAndToolRunner()
    {
        var record = Path.Combine(root, "args.txt");
        // Under sh -c, the argument after the script becomes $0, so the record holds "one two"
        // followed by GAME_MODE from the plan's environment.
        using (var game = ProcessGameRuntime.Start(new LaunchPlan("/bin/sh", root, ["-c", "echo \"$0 $GAME_MODE\" > args.txt", "one two"],
            new Dictionary<string, string> { ["GAME_MODE"] = "fast" })))
        {
            await game.WaitForExitAsync();
            Assert.Equal(0, game.ExitCode);
        }
        Assert.Equal("one two fast", File.ReadAllText(record).Trim());
        // A bare command name with no path is refused with FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => ProcessGameRuntime.Start(new LaunchPlan("sh", root, [])));

        using (var sleeper = ProcessGameRuntime.Start(new LaunchPlan("/bin/sleep", root, ["30"])))
        {
            sleeper.Stop();
            await sleeper.WaitForExitAsync();
            Assert.True(sleeper.HasExited);
        }

        // The exit code and both output streams come back separately.
        var result = await SetupProcessRunner.RunAsync(new LaunchPlan("/bin/sh", root, ["-c", "echo out; echo err >&2; exit 3"]));
        Assert.Equal((3, "out", "err"), (result.ExitCode, result.StandardOutput.Trim(), result.StandardError.Trim()));
        // A 300 ms token cancels a 30-second sleep. The 10-second bound shows the run was not
        // simply waited out.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var started = DateTime.UtcNow;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SetupProcessRunner.RunAsync(new LaunchPlan("/bin/sleep", root, ["30"]), cancel.Token));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void DataPathsFollowXdg()
    {
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            Assert.Equal(Path.Combine(root, "CompanionGames"), CompanionDataPaths.DesktopRoot());
            // A relative XDG_DATA_HOME is ignored, and the root falls under .local/share instead,
            // as the XDG base directory rules require.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", "relative");
            Assert.EndsWith(Path.Combine(".local", "share", "CompanionGames"), CompanionDataPaths.DesktopRoot());
        }
        finally
        {
            // Restored in finally so a failed assertion does not leave the variable changed for
            // later tests.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }

    [Fact]
    public void StoresRefuseAChangedFile()
    {
        var path = Path.Combine(root, "profile", "settings.json");
        var store = new JsonSettingsStore(path);
        // The file does not exist yet. Read returns no values and a revision to write against.
        var empty = store.Read();
        Assert.Empty(empty.Values);
        store.Write(new Dictionary<string, JsonElement> { ["volume"] = OptionValue.From(3) }, empty.Revision);
        var saved = store.Read();
        Assert.Equal(3, saved.Values["volume"].GetInt32());
        Assert.NotEqual(empty.Revision, saved.Revision);
        // After the first write changed the file, writing against the old revision is a conflict.
        Assert.Throws<SettingsConflictException>(() => store.Write(new Dictionary<string, JsonElement>(), empty.Revision));
        // The store's revision is the same value NativeFileStore.Revision computes from the file's
        // bytes.
        Assert.Equal(saved.Revision, NativeFileStore.Revision(File.ReadAllBytes(path)));
        // A JSON array is not an object of settings, so Read refuses it.
        File.WriteAllText(path, "[1]");
        Assert.Throws<InvalidDataException>(() => store.Read());

        var native = new NativeFileStore(Path.Combine(root, "config.ini"));
        // A missing file reads as null content with a revision that the first write can use.
        var (missing, revision) = native.Read();
        Assert.Null(missing);
        native.Write("a=1\n"u8.ToArray(), revision);
        Assert.Throws<SettingsConflictException>(() => native.Write("a=2\n"u8.ToArray(), revision));
        Assert.Equal("a=1\n", File.ReadAllText(native.FilePath));
        // Only config.ini is in the root, so the writes left no temporary file behind.
        Assert.Single(Directory.GetFiles(root));
    }

    [Fact]
    public void IniDocumentKeepsWhatItDoesNotChange()
    {
        // The byte order mark, the comment, CRLF line ends, spaces around the equals sign and the
        // inline comment must all survive.
        var text = "\uFEFF; comment\r\n[Display]\r\nWidth = 320 ; pixels\r\n\r\n[Audio]\r\nVolume=5\r\n";
        var document = IniDocument.FromBytes(Encoding.UTF8.GetBytes(text));
        // Section and key lookups ignore case, and the inline comment is part of the value.
        Assert.Equal("320 ; pixels", document.Get("display", "width"));
        Assert.Null(document.Get("Display", "Volume"));
        // With no changes, the output is byte for byte the same as the input.
        Assert.Equal(Encoding.UTF8.GetBytes(text), document.ToBytes());
        document.Set("Display", "Width", "640 ; pixels");
        // A new key goes after the last key in its section, before the blank line. A new section
        // is added at the end after a blank line.
        document.Set("Display", "Height", "480");
        document.Set("Input", "Pad", "1");
        Assert.Equal("\uFEFF; comment\r\n[Display]\r\nWidth = 640 ; pixels\r\nHeight=480\r\n\r\n[Audio]\r\nVolume=5\r\n\r\n[Input]\r\nPad=1\r\n",
            Encoding.UTF8.GetString(document.ToBytes()));
    }

#pragma warning disable CS0618
    [Fact]
    public void LegacyAchievementFiles()
    {
        var catalog = Path.Combine(root, "catalog.json");
        var progress = Path.Combine(root, "progress.json");
        File.WriteAllText(catalog, """
            {"schemaVersion":1,"gameId":"game","editionId":"usa","catalogVersion":1,"title":"Trophies","achievements":[
              {"id":"first","title":"First","description":"Win once","event":"win","rule":"counter","target":1},
              {"id":"many","title":"Many","description":"Win often","event":"win","rule":"counter","target":5,"icon":"icons/many.png"}]}
            """);
        File.WriteAllText(progress, """
            {"schemaVersion":1,"gameId":"game","editionId":"usa","seedId":null,"catalogVersion":1,"achievements":[
              {"id":"first","progress":1,"unlockedAt":1700000000},{"id":"many","progress":2,"unlockedAt":0}]}
            """);
        // The snapshot pairs each catalog entry with its progress and unlock time.
        var snapshot = AchievementJsonReader.Read(catalog, progress, "game", "usa");
        Assert.Equal("Trophies", snapshot.Title);
        Assert.Equal([(1u, 1700000000ul), (2u, 0ul)], snapshot.Entries.Select(entry => (entry.Progress, entry.UnlockedAt)));
        // A game id, or a seed, that differs from the files' own is refused.
        Assert.Throws<InvalidDataException>(() => AchievementJsonReader.Read(catalog, progress, "other", "usa"));
        Assert.Throws<InvalidDataException>(() => AchievementJsonReader.Read(catalog, progress, "game", "usa", "seed"));
        // Entry many has progress 2 against a target of 5, yet its unlockedAt becomes non-zero, so
        // the reader reports that the files disagree.
        File.WriteAllText(progress, File.ReadAllText(progress).Replace("\"unlockedAt\":0", "\"unlockedAt\":5"));
        Assert.Contains("disagree", Assert.Throws<InvalidDataException>(() => AchievementJsonReader.Read(catalog, progress, "game", "usa")).Message);
    }
#pragma warning restore CS0618
}
