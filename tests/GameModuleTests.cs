// FfmqCompanion is referenced under an alias: its global UpdateService and update records would hide CompanionLauncherUpdates'.
extern alias game;

using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Companion.Launcher.Core;
using game::Game;
using game::SnesRecomp.MysticQuestCompanion;
using Xunit;
using static Companion.Tests.PartsPageTests;
using AchievementRules = game::AchievementRules;
using NativeConfig = game::NativeConfig;
using RomCheck = game::RomCheck;
using SetupPack = game::SetupPack;

namespace Companion.Tests;

// The game module (FfmqCompanion) and its program, run against game folders made here: the stand-in executable
// from stubs/, config.ini, widescreen.txt, one mod package, state.toml and ROM-like bytes that are not Rev 1.
public sealed class GameModuleTests : IDisposable
{
    private const string Exe = "FinalFantasyMysticQuestSNESRecomp.exe";
    /// <summary>
    /// This GamepadMap list goes into config.ini. Later asserts expect it back unchanged after
    /// settings and controller writes.
    /// </summary>
    private const string Controls = "DpadUp, DpadDown, DpadLeft, DpadRight, Back, Start, A, B, Y, X, Lb, Rb";
    /// <summary>
    /// Each test instance gets its own temporary folder, and every game folder, the launcher data
    /// and any process record live under it. Dispose then clears them all at once.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("game-tests-").FullName;

    /// <summary>
    /// The delete is recursive, so the files the tests write are removed with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// This is the launcher data folder. It is handed to GameAdapter and, for the separate program,
    /// set as COMPANION_DATA_ROOT, so both sides read the same place.
    /// </summary>
    private string Data => Path.Combine(root, "data");

    private static string Stub()
    {
        // The search starts at the test's base directory and climbs one parent at a time until the
        // stub is found. It throws only after passing the filesystem root.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var stub = Path.Combine(directory.FullName, "stubs", "game-executable.sh");
            if (File.Exists(stub)) return stub;
        }
        throw new FileNotFoundException("stubs/game-executable.sh");
    }

    private static void Write(string path, string text)
    {
        // Parent folders are made first, so callers can name deep paths such as
        // mods/preloaded/packages/<id>/<version>/manifest.toml in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// The one package has two features. battle_speed carries an integer option from 1 to 10 in
    /// steps of 3, so 1, 4, 7 and 10 are its values: 7 is accepted below and 5 refused. rewards
    /// requires battle_speed, which the validation and check tests rely on.
    /// </summary>
    private const string Manifest = """
        format_version = 1
        id = "ffmq.gameplay"
        version = "1.0.0"
        name = "Gameplay"

        [[feature]]
        id = "battle_speed"
        name = "Battle speed"

        [[option]]
        feature = "battle_speed"
        id = "speed"
        label = "Speed"
        type = "integer"
        min = 1
        max = 10
        step = 3

        [[feature]]
        id = "rewards"
        name = "Battle rewards"
        requires = "ffmq.gameplay/battle_speed"
        """;

    // 512 copier-header bytes, then a 512 KiB LoROM-like image with its internal title; not any real dump.
    private static byte[] RomBytes()
    {
        // The array is 512 + 524,288 = 525,312 bytes. The 512 leading bytes stay zero.
        var bytes = new byte[512 + 524_288];
        // Each image byte is its index times 7, cut to a byte. For example, index 512 gives 3584,
        // which keeps 0 as a byte.
        for (var index = 512; index < bytes.Length; index++) bytes[index] = (byte)(index * 7);
        // The 21-character title is written at image offset 0x7FC0, which is file offset 512 +
        // 32,704 = 33,216, past the header.
        Encoding.ASCII.GetBytes("FF MYSTIC QUEST      ").CopyTo(bytes, 512 + 0x7FC0);
        return bytes;
    }

    private string MakeGame(string name)
    {
        // The folder gets everything the module reads: the executable, config.ini, widescreen.txt,
        // one package manifest, state.toml and the ROM.
        var folder = Path.Combine(root, name);
        Directory.CreateDirectory(folder);
        File.Copy(Stub(), Path.Combine(folder, Exe));
        Write(Path.Combine(folder, "config.ini"),
            $"[Graphics]\nFullscreen = 0\nWindowScale = 3 ; window size\n\n[GamepadMap]\nControls = {Controls}\n\n[Controller]\nDeadzoneP1 = 30\n");
        Write(Path.Combine(folder, "widescreen.txt"), "16:9\nzoom=125\n");
        Write(Path.Combine(folder, "mods", "preloaded", "packages", "ffmq.gameplay", "1.0.0", "manifest.toml"), Manifest);
        // state.toml lists battle_speed as disabled and stores no option values. rewards is not
        // listed at all.
        Write(Path.Combine(folder, "mods", "preloaded", "state.toml"),
            "format_version = 1\n\n[[package]]\nid = \"ffmq.gameplay\"\nversion = \"1.0.0\"\n\n[[feature]]\npackage_id = \"ffmq.gameplay\"\nid = \"battle_speed\"\nenabled = false\n");
        // The ROM goes under RomCheck.FileName, the place the module looks for it.
        File.WriteAllBytes(Path.Combine(folder, RomCheck.FileName), RomBytes());
        return folder;
    }

    // No Rev 1 dump can be had here, so the check's remembered result for this file is turned into a pass.
    private static void PassRomCheck(string rom)
    {
        // A real check runs first, so the cache holds this file's key and its Other result.
        var other = RomCheck.Check(rom);
        Assert.Equal(RomCheck.Kind.Other, other.Kind);
        // The private static field holds one (key, result) pair. It is read back and stored again
        // with the same key, and only Kind and Message are replaced through a record copy. Since
        // one pair is held, this is called just before each folder's ROM is used.
        var cache = typeof(RomCheck).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (key, _) = ((string, RomCheck.Result))cache.GetValue(null)!;
        cache.SetValue(null, (key, other with { Kind = RomCheck.Kind.Rev1, Message = "Rev 1." }));
    }

    private static (int Code, string Output) RunCheck(string folder, string data)
    {
        // The runner may shadow-copy assemblies, so the program is taken from the test's own folder.
        var program = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(typeof(GameAdapter).Assembly.Location));
        // The program runs under mono in its check mode, aimed at the given game folder.
        var start = new ProcessStartInfo("mono", $"\"{program}\" --game \"{folder}\" --check")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.EnvironmentVariables["COMPANION_DATA_ROOT"] = data;
        using var process = Process.Start(start)!;
        // Standard error is drained on a task while standard output is read here. This way neither
        // pipe can fill and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Error text is appended after the output, so asserts search both streams.
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public void CheckPrintsWhatTheLauncherSees()
    {
        var folder = MakeGame("game");
        var (code, output) = RunCheck(folder, Data);
        // Exit code 2 is what both the not-ready game folder and the empty folder give. The output
        // is the failure message, so a wrong code shows what the program printed.
        Assert.True(code == 2, output);
        Assert.Contains($"Launcher data: {Data}", output);
        Assert.Contains($"Game folder:   {folder}\n", output);
        Assert.Contains($"ROM:           {Path.Combine(folder, RomCheck.FileName)}", output);
        Assert.Contains("This file is not Final Fantasy - Mystic Quest (USA) (Rev 1). Its SHA-256 is", output);
        Assert.Contains("Game files:    config.ini, widescreen.txt and state.toml read", output);
        // The regexes allow any run of spaces between the columns, so only the values and line
        // ends are pinned.
        Assert.Matches(@"Display +Window size +3\n", output);
        Assert.Matches(@"Display +Widescreen shape +""16:9""\n", output);
        Assert.Matches(@"Display +World zoom out +""125""\n", output);
        Assert.Contains("Mod packages:  1\n", output);
        // The speed shows 1 while state.toml stores no value for it; 1 is the manifest's min.
        Assert.Matches(@"Mods +ffmq.gameplay/battle_speed/speed +1\n", output);
        // rewards shows false because state.toml never mentions it.
        Assert.Matches(@"Mods +ffmq.gameplay/rewards +false\n", output);
        Assert.Contains("Play:          not ready. This file is not Final Fantasy", output);

        // An empty folder has neither the executable nor a ROM. Both are reported, and Play names
        // the fix.
        var empty = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;
        (code, output) = RunCheck(empty, Data);
        Assert.True(code == 2, output);
        Assert.Contains($"Game folder:   {empty}  -- no {Exe} there", output);
        Assert.Contains($"There is no ROM at {Path.Combine(empty, RomCheck.FileName)}", output);
        Assert.Contains($"Play:          not ready. Set the Game folder on the Game page to the folder holding {Exe}, then Apply.", output);
    }

    [Fact]
    public void ApplyWritesEachValueToItsFile()
    {
        var folder = MakeGame("game");
        var adapter = new GameAdapter(Data, folder);
        // The snapshot's Revision is passed back to ApplySettings, which measures conflicts
        // against the files as they were at this read.
        var snapshot = adapter.ReadSettings(GameAdapter.Original);
        // All read values are copied, then four are overridden. Speed 7 is 1 + 3 × 2, on the
        // option's grid, and battle_speed is turned on so the speed counts.
        var values = new Dictionary<string, JsonElement>(snapshot.Values)
        {
            [GameAdapter.ModeId] = OptionValue.From("toolkit"),
            ["video.scale"] = OptionValue.From(4),
            ["mod.ffmq.gameplay.battle_speed"] = OptionValue.From(true),
            ["mod.ffmq.gameplay.battle_speed.set.speed"] = OptionValue.From(7),
        };
        adapter.ApplySettings(GameAdapter.Original, values, snapshot.Revision);

        // The launch mode lands in the profile's settings.json. video.scale does not, because it
        // belongs to config.ini.
        var settings = File.ReadAllText(Path.Combine(adapter.ProfileDirectory(GameAdapter.Original), "settings.json"));
        Assert.Contains("\"launch.mode\": \"toolkit\"", settings);
        Assert.DoesNotContain("video.scale", settings);
        // Only WindowScale changes from 3 to 4. Its inline comment, the other sections and the
        // line endings are kept exactly.
        Assert.Equal($"[Graphics]\nFullscreen = 0\nWindowScale = 4 ; window size\n\n[GamepadMap]\nControls = {Controls}\n\n[Controller]\nDeadzoneP1 = 30\n",
            File.ReadAllText(Path.Combine(folder, "config.ini")));
        var state = File.ReadAllText(Path.Combine(folder, "mods", "preloaded", "state.toml"));
        // The feature flips to enabled, and the speed is stored as the quoted string "7" in a
        // [feature.values] table under it.
        Assert.Contains("id = \"battle_speed\"\nenabled = true\n\n[feature.values]\nspeed = \"7\"\n", state);

        // A file changed on disk since the read is a conflict.
        snapshot = adapter.ReadSettings(GameAdapter.Original);
        // widescreen.txt is touched while the changed value is the window size, so a change to any
        // file read for the snapshot counts as a conflict.
        File.AppendAllText(Path.Combine(folder, "widescreen.txt"), "\n");
        values["video.scale"] = OptionValue.From(5);
        Assert.Throws<SettingsConflictException>(() => adapter.ApplySettings(GameAdapter.Original, values, snapshot.Revision));

        // Validation errors, the module's own rules among them, write nothing.
        snapshot = adapter.ReadSettings(GameAdapter.Original);
        // Every file under root is recorded with its text, launcher data included. The same map
        // afterwards proves the failed apply wrote nothing.
        var before = Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(path => path, File.ReadAllText);
        // Three rules are broken at once: scale 99 is out of range, rewards is on while
        // battle_speed is off, and the ROM path is relative. All are reported together.
        var bad = new Dictionary<string, JsonElement>(snapshot.Values)
        {
            ["video.scale"] = OptionValue.From(99),
            ["mod.ffmq.gameplay.battle_speed"] = OptionValue.From(false),
            ["mod.ffmq.gameplay.rewards"] = OptionValue.From(true),
            [GameAdapter.RomId] = OptionValue.From("relative.sfc"),
        };
        var problems = Assert.Throws<SettingsValidationException>(() => adapter.ApplySettings(GameAdapter.Original, bad, snapshot.Revision)).Errors;
        Assert.Contains(problems, problem => problem.StartsWith("Window size: invalid integer value", StringComparison.Ordinal));
        Assert.Contains("Battle rewards needs Battle speed on.", problems);
        Assert.Contains("Your ROM: enter the full path of your (USA) (Rev 1) ROM.", problems);
        // A relative ROM path gets only the full-path message, with no generic invalid-value
        // message added.
        Assert.DoesNotContain(problems, problem => problem.StartsWith("Your ROM: invalid", StringComparison.Ordinal));
        Assert.Equal(before, Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(path => path, File.ReadAllText));

        // A speed off the 1 + 3n grid is refused while its feature is on.
        bad = new Dictionary<string, JsonElement>(snapshot.Values) { ["mod.ffmq.gameplay.battle_speed.set.speed"] = OptionValue.From(5) };
        Assert.Equal(["Speed must be 1 plus a multiple of 3."],
            Assert.Throws<SettingsValidationException>(() => adapter.ApplySettings(GameAdapter.Original, bad, snapshot.Revision)).Errors);
    }

    [Fact]
    public async Task LaunchPlansStartTheStandIn()
    {
        var plain = MakeGame("plain");
        var rom = Path.Combine(plain, RomCheck.FileName);
        var adapter = new GameAdapter(Data, plain);
        var values = adapter.ReadSettings(GameAdapter.Original).Values;
        // plain's ROM is the generated non-Rev 1 image, so building a plan fails with the check's
        // message.
        Assert.Contains("This file is not Final Fantasy",
            Assert.Throws<InvalidOperationException>(() => adapter.BuildLaunchPlan(GameAdapter.Original, values, false)).Message);
        // These six bytes make RomCheck report Unreadable, and readiness then asks for the ROM to
        // be extracted.
        File.WriteAllBytes(rom, [0x50, 0x4B, 0x03, 0x04, 0, 0]);
        Assert.Equal(RomCheck.Kind.Unreadable, RomCheck.Check(rom).Kind);
        Assert.Contains("Extract the ROM first", adapter.CheckReady(GameAdapter.Original, values).Summary);
        // The generated image is restored before the loop passes this file's check.
        File.WriteAllBytes(rom, RomBytes());

        var playtest = MakeGame("playtest");
        // The playtest folder also holds the playtest script, a copy of the same stub.
        File.Copy(Stub(), Path.Combine(playtest, GameAdapter.PlaytestScript));
        var pack = MakeGame("pack");
        // The pack folder carries the setup-pack marker file.
        File.WriteAllText(Path.Combine(pack, SetupPack.Marker), "rev 1\n");

        // Each row gives a folder, the program expected to start, a launch mode and the expected
        // arguments. Toolkit mode gets --launcher, the playtest game gets --no-launcher, and the
        // pack gets no arguments.
        foreach (var (folder, executable, mode, arguments) in new[]
        {
            (plain, Path.Combine(plain, Exe), "toolkit", new[] { "--launcher", "--rom", Path.Combine(plain, RomCheck.FileName) }),
            (playtest, Path.Combine(playtest, GameAdapter.PlaytestScript), "game", new[] { "--no-launcher", "--rom", Path.Combine(playtest, RomCheck.FileName) }),
            (pack, Path.Combine(pack, Exe), "game", new string[0]),
        })
        {
            // The pass is set just before this folder is used, since only the last checked file's
            // result is held.
            PassRomCheck(Path.Combine(folder, RomCheck.FileName));
            adapter = new GameAdapter(Data, folder);
            values = new Dictionary<string, JsonElement>(adapter.ReadSettings(GameAdapter.Original).Values) { [GameAdapter.ModeId] = OptionValue.From(mode) };
            Assert.True(adapter.CheckReady(GameAdapter.Original, values).Ready);
            var plan = adapter.BuildLaunchPlan(GameAdapter.Original, values, false);
            // The stub runs to completion and must exit with 0.
            using (var game = ProcessGameRuntime.Start(plan))
            {
                await game.WaitForExitAsync();
                Assert.Equal(0, game.ExitCode);
            }
            // The stub's record lists the program, the working folder, then each argument, one per
            // line.
            Assert.Equal([executable, folder, .. arguments], File.ReadAllLines(Path.Combine(folder, "launch-record.txt")));
        }

        // Once built, a stored package root reads as its build folder, so activating the window does not restart it again and again.
        var build = Directory.CreateDirectory(Path.Combine(pack, SetupPack.BuildFolder)).FullName;
        File.Copy(Path.Combine(pack, Exe), Path.Combine(build, Exe));
        File.Copy(Path.Combine(pack, SetupPack.Marker), Path.Combine(build, SetupPack.Marker));
        // The stored folder setting is written straight into the profile's settings.json, naming
        // the package root.
        new JsonSettingsStore(Path.Combine(adapter.ProfileDirectory(GameAdapter.Original), "settings.json"))
            .Write(new Dictionary<string, JsonElement> { [GameAdapter.FolderId] = OptionValue.From(pack) }, null);
        // This adapter is given no folder, so its folder comes from the stored setting, which now
        // reads back as the build folder.
        Assert.Equal(build, new GameAdapter(Data).ReadSettings(GameAdapter.Original).Values[GameAdapter.FolderId].GetString());
    }

    [Fact]
    public void ControllerMapRoundTripsThroughConfigIni()
    {
        var folder = MakeGame("game");
        var adapter = new GameAdapter(Data, folder);
        // The import reads config.ini. DeadzoneP1 = 30 becomes an inner deadzone of 0.3, and
        // snes.a is bound to the pad's south button.
        var configuration = adapter.ImportExisting(GameAdapter.Original)!;
        Assert.Equal(0.3, configuration.DefaultProfile.LeftStick.InnerDeadzone, 3);
        Assert.Equal("south", configuration.DefaultProfile.BindingsFor("snes.a").Single().ToString());

        var index = configuration.Profiles.IndexOf(configuration.DefaultProfile);
        // Profiles are records, so the default one is replaced in its list slot by a copy with a
        // 0.25 deadzone.
        configuration.Profiles[index] = configuration.DefaultProfile with { LeftStick = configuration.DefaultProfile.LeftStick with { InnerDeadzone = 0.25 } };
        // config.ini is cut down to an empty Controls line, so the export has to fill in the
        // mapping and add the deadzone keys.
        File.WriteAllText(Path.Combine(folder, "config.ini"), "[GamepadMap]\nControls = \n");
        adapter.ExportToRuntime(GameAdapter.Original, configuration);
        // Controls is filled back in. The added keys are written without spaces around "=", and
        // the missing Controller section is appended with DeadzoneP1=25.
        Assert.Equal($"[GamepadMap]\nControls = {Controls}\nGamepadDeadzone=8192\n\n[Controller]\nDeadzoneP1=25\n",
            File.ReadAllText(Path.Combine(folder, "config.ini")));
        // Reading the written file gives 0.25 back, so the deadzone survives a round trip.
        Assert.Equal(0.25, adapter.ImportExisting(GameAdapter.Original)!.DefaultProfile.LeftStick.InnerDeadzone, 3);

        // A running game (a script image, seen through its interpreter) refuses the export.
        File.WriteAllText(Path.Combine(folder, Exe), "#!/bin/sh\nsleep 30\n");
        using (var running = ProcessGameRuntime.Start(new LaunchPlan(Path.Combine(folder, Exe), folder, [])))
        {
            // The pause gives the script time to start before the export looks for a running game.
            Thread.Sleep(300);
            Assert.Contains("Close the game",
                Assert.Throws<InvalidOperationException>(() => adapter.ExportToRuntime(GameAdapter.Original, configuration)).Message);
            // The sleeping script is stopped here, so it does not outlive the test.
            running.Stop();
        }

        // Without config.ini there is nothing to export into, and the message asks for one run of
        // the game first.
        File.Delete(Path.Combine(folder, "config.ini"));
        Assert.Contains("Start the game once",
            Assert.Throws<InvalidOperationException>(() => adapter.ExportToRuntime(GameAdapter.Original, configuration)).Message);
    }

    [Fact]
    public void ManifestErrorsBecomeWarnings()
    {
        var folder = MakeGame("game");
        // Each broken manifest sits in the same packages folder as the one good package.
        var packages = ModCatalog.PackagesRoot(folder);
        // The helper writes an id and a version that match the folder names, then the body, so
        // each package fails only for its body.
        void Package(string id, string version, string body) =>
            Write(Path.Combine(packages, id, version, "manifest.toml"), $"id = \"{id}\"\nversion = \"{version}\"\n{body}\n");
        // state.toml names 1.0.0, so this broken later version is never read.
        Write(Path.Combine(packages, "ffmq.gameplay", "2.0.0", "manifest.toml"), "[[broken");
        Package("bad.section", "1", "[[weird]]");
        Package("bad.choice", "1", "[[feature]]\nid = \"f\"\n[[option.choice]]\nvalue = \"a\"");
        Package("bad.orphan", "1", "[[feature]]\nid = \"f\"\n[[option]]\nfeature = \"g\"\nid = \"o\"");
        Package("bad.choices", "1", "[[feature]]\nid = \"f\"\n[[option]]\nfeature = \"f\"\nid = \"o\"\ntype = \"choice\"");
        Package("bad.twice", "1", "[[feature]]\nid = \"f\"\n[[feature]]\nid = \"f\"");
        // The bare word enabled is the manifest's fifth line: id, version, [[feature]], id = "f",
        // enabled.
        Package("bad.line", "1", "[[feature]]\nid = \"f\"\nenabled");
        Package("bad.quote", "1", "[[feature]]\nid = f");
        // Only min is given, with no max, and this is reported as a min above its max.
        Package("bad.range", "1", "[[feature]]\nid = \"f\"\n[[option]]\nfeature = \"f\"\nid = \"o\"\ntype = \"integer\"\nmin = 5");
        // This manifest's id does not match its folder.
        Write(Path.Combine(packages, "bad.folder", "1", "manifest.toml"), "id = \"other\"\nversion = \"1\"\n");
        // Format version 2 is refused.
        Write(Path.Combine(packages, "bad.format", "1", "manifest.toml"), "format_version = 2\nid = \"bad.format\"\nversion = \"1\"\n");

        // Only ffmq.gameplay loads. The expected warnings run in package-id order, not the order
        // written, one per broken package.
        var catalog = ModCatalog.Load(folder);
        Assert.Equal("ffmq.gameplay", Assert.Single(catalog.Packages).Id);
        Assert.Equal(
        [
            "bad.choice 1 could not be read (option.choice appears before option)",
            "bad.choices 1 could not be read (option f/o needs distinct choices)",
            "bad.folder 1 could not be read (its folder does not match the manifest's id and version)",
            "bad.format 1 could not be read (only manifest format_version 1 is supported)",
            "bad.line 1 could not be read (invalid manifest line 5)",
            "bad.orphan 1 could not be read (an option names a feature the manifest does not declare)",
            "bad.quote 1 could not be read (id must be a quoted string)",
            "bad.range 1 could not be read (option f/o has a min above its max)",
            "bad.section 1 could not be read (unsupported manifest section [[weird]])",
            "bad.twice 1 could not be read (duplicate feature f)",
        ], catalog.Warnings);
        // The fingerprint stored at load equals a fresh one for the unchanged folder.
        Assert.Equal(catalog.Fingerprint, ModCatalog.CurrentFingerprint(folder));
    }

    [Fact]
    public void AchievementRulesNameTheFirstBlockingItem()
    {
        // battle_speed does not block, but rewards does, and it is named by its rule's text
        // "Battle rewards", not by the "Rewards" passed in.
        Assert.Equal("Battle rewards is on", AchievementRules.Reason([("ffmq.gameplay", "battle_speed", "Battle speed"), ("ffmq.gameplay", "rewards", "Rewards")]));
        // An item with no package is passed over; a feature with no rule blocks under its own name.
        Assert.Equal("Walk is on", AchievementRules.Reason([(null, "walk", "Old walk"), ("my.mod", "walk", "Walk")]));
    }

    [Fact]
    public void NativeConfigReadsAliasesAndPlansOnlyChangedKeys()
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "native")).FullName;
        // The file uses CRLF endings, a padded inline comment and alias spellings (TRUE, crt, yes,
        // on), plus a volume of 150.
        Write(Path.Combine(folder, "config.ini"),
            "[Graphics]\r\nFullscreen = 1   ; note\r\nLinearFiltering = TRUE\r\nDisplayAspect = crt\r\nVSync = yes\r\n[Sound]\r\nVolume = 150\r\nEnableAudio = on\r\n");
        Write(Path.Combine(folder, "run_button.txt"), "select\n");
        // The aliases come back as "1", true, "4:3", "1" and true, and the volume of 150 comes
        // back as 100. The run button is upper-cased, and with no widescreen.txt the shape reads
        // as "fit".
        var (before, _) = NativeConfig.Read(folder);
        Assert.Equal(("1", true, "4:3", "1", 100, true, "SELECT", "fit"),
            (before["video.fullscreen"].GetString(), before["video.smooth"].GetBoolean(), before["video.aspect"].GetString(),
             before["video.vsync"].GetString(), before["audio.volume"].GetInt32(), before["audio.enabled"].GetBoolean(),
             before[NativeConfig.RunButtonId].GetString(), before[NativeConfig.WidescreenShapeId].GetString()));

        var after = new Dictionary<string, JsonElement>(before)
        {
            ["video.fullscreen"] = OptionValue.From("0"),
            ["video.smooth"] = OptionValue.From(false),
            ["audio.enabled"] = OptionValue.From(false),
            ["video.aspect"] = OptionValue.From("8:7"),
            [NativeConfig.WidescreenShapeId] = OptionValue.From("21:9"),
            [NativeConfig.RunButtonId] = OptionValue.From("L2"),
        };
        // Each planned edit is keyed by file name and decoded to text for comparison.
        var edits = NativeConfig.Plan(folder, before, after).ToDictionary(edit => Path.GetFileName(edit.Path), edit => Encoding.UTF8.GetString(edit.Updated));
        // Only the changed keys are rewritten. VSync keeps "yes" and Volume keeps 150 though they
        // were read as "1" and 100, and the CRLF endings stay. Fullscreen's padding before the
        // comment shrinks to one space.
        Assert.Equal(
            "[Graphics]\r\nFullscreen = 0 ; note\r\nLinearFiltering = false\r\nDisplayAspect = 8:7\r\nVSync = yes\r\n[Sound]\r\nVolume = 150\r\nEnableAudio = 0\r\n",
            edits["config.ini"]);
        // The missing widescreen.txt is planned as a new file holding just the shape.
        Assert.Equal("21:9\n", edits["widescreen.txt"]);
        Assert.Equal("L2\n", edits["run_button.txt"]);
        // Changing only the world zoom plans exactly one edit.
        Assert.Single(NativeConfig.Plan(folder, before, new Dictionary<string, JsonElement>(before) { [NativeConfig.WorldZoomId] = OptionValue.From("150") }));

        File.Delete(Path.Combine(folder, "config.ini"));
        // Planning needs config.ini to exist and otherwise asks for one run of the game first.
        Assert.Contains("Start the game once",
            Assert.Throws<InvalidOperationException>(() => NativeConfig.Plan(folder, before, after)).Message);
    }

    /// <summary>
    /// The module in the launcher window. Every window is made on the one thread of the window tests'
    /// collection, which holds no async test.
    /// </summary>
    [Collection("Window")]
    public sealed class InTheWindow : IDisposable
    {
        /// <summary>
        /// A nested instance gives each window test its own temporary root, which its Dispose
        /// clears.
        /// </summary>
        private readonly GameModuleTests module = new();

        public void Dispose() => module.Dispose();

        [Fact]
        public void WindowAppliesAgainAfterAControllersApply()
        {
            var folder = module.MakeGame("game");
            // Open, Find, Click, Shown, Until and WithXdgOpen come from PartsPageTests through the
            // static import.
            using var form = Open(new GameAdapter(module.Data, folder), "Controllers");
            // One player and no profile for each pad: neither part is offered.
            Assert.False(Find<ComboBox>(form, "Seat").Visible);
            Assert.False(Find<Button>(form, "Rename").Visible);

            // The deadzone is applied from the Controllers page first. The second Apply must not
            // undo it, and both values must end up in config.ini.
            Find<NumericUpDown>(form, "Left stick deadzone %").Value = 20;
            Click(form, "Apply");
            Assert.Equal("Settings applied.", Shown(form, "Status"));
            Find<NumericUpDown>(form, "video.scale").Value = 4;
            Click(form, "Apply");
            Assert.Equal("Settings applied.", Shown(form, "Status"));
            var ini = File.ReadAllText(Path.Combine(folder, "config.ini"));
            Assert.Contains("WindowScale = 4 ; window size\n", ini);
            // Here the existing key keeps its " = " spacing.
            Assert.Contains("DeadzoneP1 = 20\n", ini);
        }

        [Fact]
        public void MusicGuideOpensThroughXdgOpen()
        {
            var folder = module.MakeGame("game");
            using var form = Open(new GameAdapter(module.Data, folder), "Tools");
            Click(form, "Read the music guide");
            // With no guide present, the status names the missing file. Until waits for the status
            // to change.
            Until(() => Shown(form, "Status") == "music\\README.txt is not in the game folder.");

            var guide = Path.Combine(folder, "music", "README.txt");
            Write(guide, "Where to find packs.");
            // The record file is read for the opened path, and the test waits until it holds the
            // guide's full path.
            WithXdgOpen(module.root, record =>
            {
                Click(form, "Read the music guide");
                Until(() => File.Exists(record) && File.ReadAllText(record) == guide);
            });
        }
    }
}
