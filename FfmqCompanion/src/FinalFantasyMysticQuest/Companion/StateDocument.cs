/*
 * Edits the game's state.toml and runs the game's music importer. StateDocument.Parse splits the
 * text into a preamble and one Block per [[kind]] header, each kept as raw lines. Lookups and
 * edits then work on those lines in place, so ToString writes untouched lines back unchanged.
 * MusicPack builds three launcher tools: two run import_music.ps1 under Windows PowerShell from
 * the folder read from the tool context, and the third opens the music guide. FileEdit describes
 * one file write, pairing original and updated bytes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Companion.Launcher.Core;

namespace FinalFantasyMysticQuest.Companion;

// state.toml reached only through its blocks, held as lines, so every entry these edits do not
// name keeps its own bytes, comments included.
internal sealed class StateDocument
{
    // One [table] of state.toml, its contents held as lines so untouched entries keep their layout.
    internal sealed class Block
    {
        /// <summary>
        /// The text between the double brackets with spaces trimmed, e.g. "package" for a
        /// [[package]] header.
        /// </summary>
        public string Kind = "";
        /// <summary>
        /// Lines[0] is the [[...]] header in parsed and added blocks, which is why every key search
        /// starts at index 1.
        /// </summary>
        public List<string> Lines = [];

        // The [feature.values] subtable; -1 if the block has none
        public int ValuesHeader = -1;

        /// <summary>
        /// Yields only lines whose comment-stripped text has an '=' after at least one character,
        /// so headers, blanks and comment lines are skipped; the key and value are trimmed.
        /// </summary>
        private IEnumerable<(int Line, string Key, string Encoded)> Pairs(int from, int to)
        {
            for (var i = from; i < to; i++)
            {
                var code = ModCatalog.StripComment(Lines[i]).Trim();
                var separator = code.IndexOf('=', StringComparison.Ordinal);
                if (separator > 0)
                    yield return (i, code[..separator].Trim(), code[(separator + 1)..].Trim());
            }
        }

        // The table's own keys, ahead of its [subtable]s
        private int RootEnd => ValuesHeader >= 0 ? ValuesHeader : Lines.Count;

        /// <summary>
        /// When ModCatalog.TryString accepts the value its text is returned, otherwise the raw
        /// encoded value comes back unchanged, so bare values such as true pass through.
        /// </summary>
        private static string Unquote(string value) =>
            ModCatalog.TryString(value, out var text) ? text! : value;

        /// <summary>
        /// A missing key gives the default tuple, whose Key is null, and the pattern turns that
        /// into null; with duplicate keys the last one wins.
        /// </summary>
        public string? Get(string key) =>
            Pairs(1, RootEnd).LastOrDefault(pair => pair.Key == key) is { Key: not null } found
                ? Unquote(found.Encoded)
                : null;

        /// <summary>
        /// Unlike Get, this returns null when the entry is not accepted by TryString, so only
        /// string values are read from [feature.values].
        /// </summary>
        public string? GetValue(string key) =>
            ValuesHeader >= 0
            && Pairs(ValuesHeader + 1, Lines.Count).LastOrDefault(pair => pair.Key == key) is { Key: not null } found
            && ModCatalog.TryString(found.Encoded, out var text)
                ? text
                : null;

        /// <summary>
        /// Takes an already encoded value: callers quote strings themselves.
        /// </summary>
        public void Set(string key, string encoded)
        {
            // An existing key keeps its line and only its value changes, through Rewrite.
            if (Pairs(1, RootEnd).LastOrDefault(pair => pair.Key == key) is { Key: not null } existing)
            {
                Lines[existing.Line] = Rewrite(Lines[existing.Line], encoded);
                return;
            }
            // A new key goes just after the last non-blank root line. For ["[[feature]]", "id =
            // \"a\"", "", "[feature.values]"], LastContent(1, 3) is 1, so the insert lands at
            // index 2 and ValuesHeader moves from 3 to 4.
            Lines.Insert(LastContent(1, RootEnd) + 1, key + " = " + encoded);
            // Any insert above the subtable shifts its header down one line, so the index must
            // follow.
            if (ValuesHeader >= 0)
                ValuesHeader++;
        }

        public void SetValue(string key, string text)
        {
            var encoded = ModCatalog.Quote(text);
            // Without a subtable, a blank line and the header are added after the block's last
            // non-blank line; the value line then follows it.
            if (ValuesHeader < 0)
            {
                var end = LastContent(1, Lines.Count) + 1;
                Lines.Insert(end, "");
                Lines.Insert(end + 1, "[feature.values]");
                ValuesHeader = end + 1;
            }
            // The search starts after the header, so only keys in the subtable match.
            if (Pairs(ValuesHeader + 1, Lines.Count).LastOrDefault(pair => pair.Key == key) is { Key: not null } existing)
                Lines[existing.Line] = Rewrite(Lines[existing.Line], encoded);
            else
                Lines.Insert(LastContent(ValuesHeader, Lines.Count) + 1, key + " = " + encoded);
        }

        /// <summary>
        /// Returns the last non-blank index in [from, to), or from - 1 when all are blank, clamped
        /// to 0; with from 1 and only blanks it gives 0, so inserts land right after the header.
        /// </summary>
        private int LastContent(int from, int to)
        {
            var last = from - 1;
            for (var i = Math.Max(from, 0); i < to; i++)
                if (Lines[i].Trim().Length > 0)
                    last = i;
            return Math.Max(last, 0);
        }

        // Swaps the value, keeps the key exactly and any trailing comment
        private static string Rewrite(string line, string encoded)
        {
            // Relies on the line holding an '=', which Pairs guarantees for every line passed
            // here; the text before the first '=' is kept with trailing spaces dropped.
            var separator = line.IndexOf('=', StringComparison.Ordinal);
            var code = ModCatalog.StripComment(line).Length;
            // Whatever StripComment removed is kept as the trailing comment, with one space before
            // it.
            var comment = code < line.Length ? " " + line[code..].TrimStart() : "";
            return line[..separator].TrimEnd() + " = " + encoded + comment;
        }
    }

    /// <summary>
    /// Lines before the first [[...]] header; ToString writes them first.
    /// </summary>
    private readonly List<string> preamble = [];
    public readonly List<Block> Blocks = [];
    /// <summary>
    /// Any CRLF in the parsed text makes every written line end in CRLF.
    /// </summary>
    private string newline = "\n";

    public static StateDocument Parse(string text)
    {
        var document = new StateDocument
        {
            newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n",
        };
        // A trailing newline leaves an empty last element after the split, which is dropped so it
        // is not treated as a line.
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        if (lines.Count > 0 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);

        Block? current = null;
        foreach (var raw in lines)
        {
            var code = ModCatalog.StripComment(raw).Trim();
            // Only [[...]] headers start blocks; single-bracket tables such as [feature.values]
            // stay inside the block above them.
            if (code.StartsWith("[[", StringComparison.Ordinal) && code.EndsWith("]]", StringComparison.Ordinal) && code.Length >= 4)
            {
                current = new Block { Kind = code[2..^2].Trim() };
                current.Lines.Add(raw);
                document.Blocks.Add(current);
                continue;
            }
            if (current is null)
            {
                document.preamble.Add(raw);
                continue;
            }
            // Only the first [feature.values] inside a feature block is tracked; later ones are
            // plain lines to the edits.
            if (code == "[feature.values]" && current.Kind == "feature" && current.ValuesHeader < 0)
                current.ValuesHeader = current.Lines.Count;
            current.Lines.Add(raw);
        }
        return document;
    }

    // The package's [[package]] entry; the last one wins
    public Block? Package(string id) =>
        Blocks.LastOrDefault(block => block.Kind == "package" && block.Get("id") == id);

    // The [[feature]] entry joining a feature to its package
    public Block? Feature(string package, string feature)
    {
        // A feature's identity is the pair of package_id and id; more than one match is refused
        // instead of guessing.
        var matches = Blocks.Where(block =>
            block.Kind == "feature" && block.Get("package_id") == package && block.Get("id") == feature).ToList();
        if (matches.Count > 1)
            throw new InvalidDataException(
                $"state.toml lists {package}/{feature} more than once. Start the game once so it rewrites the file, then try again.");
        return matches.SingleOrDefault();
    }

    /// <summary>
    /// Packages are kept together: the new block goes right after the last [[package]], or at the
    /// very start when none exist.
    /// </summary>
    public void AddPackage(string id, string version)
    {
        var block = new Block
        {
            Kind = "package",
            Lines = { "[[package]]", "id = " + ModCatalog.Quote(id), "version = " + ModCatalog.Quote(version), "" },
        };
        // The lambda's block parameter shadows the local name only inside the predicate.
        var last = Blocks.FindLastIndex(block => block.Kind == "package");
        if (last >= 0)
        {
            EnsureGap(Blocks[last]);
            Blocks.Insert(last + 1, block);
        }
        else
        {
            EnsurePreambleGap();
            Blocks.Insert(0, block);
        }
    }

    /// <summary>
    /// New features always go to the end; the block is returned so the caller can set values on it.
    /// </summary>
    public Block AddFeature(string package, string feature, bool enabled)
    {
        var block = new Block
        {
            Kind = "feature",
            Lines =
            {
                "[[feature]]",
                "package_id = " + ModCatalog.Quote(package),
                "id = " + ModCatalog.Quote(feature),
                "enabled = " + (enabled ? "true" : "false"),
            },
        };
        if (Blocks.Count > 0)
            EnsureGap(Blocks[^1]);
        else
            EnsurePreambleGap();
        Blocks.Add(block);
        return block;
    }

    /// <summary>
    /// Gives the preceding block a blank last line, so the new header is separated by one empty
    /// line.
    /// </summary>
    private static void EnsureGap(Block block)
    {
        if (block.Lines.Count == 0 || block.Lines[^1].Trim().Length > 0)
            block.Lines.Add("");
    }

    private void EnsurePreambleGap()
    {
        if (preamble.Count > 0 && preamble[^1].Trim().Length > 0)
            preamble.Add("");
    }

    /// <summary>
    /// Trailing blank lines are dropped and exactly one newline ends the text.
    /// </summary>
    public override string ToString()
    {
        var lines = preamble.Concat(Blocks.SelectMany(block => block.Lines)).ToList();
        while (lines.Count > 0 && lines[^1].Trim().Length == 0)
            lines.RemoveAt(lines.Count - 1);
        return string.Join(newline, lines) + newline;
    }
}

// The game's own MSU-1 player reads .pcm audio from the `music` folder next to its exe.
// Importing and removing packs runs the game's import_music.ps1 through PowerShell.
public static class MusicPack
{
    public const string Script = "import_music.ps1";
    public const string Guide = "README.txt";

    /// <summary>
    /// The import and remove tools are marked as needing an idle game; RunAsync also checks this
    /// itself before starting PowerShell.
    /// </summary>
    public static IReadOnlyList<LauncherTool> Tools(GameAdapter adapter) =>
    [
        new(
            "music.import",
            "Import a music pack",
            "Choose an FFMQ MSU-1 pack: its .zip, .rar or .7z, or its .pcm files. Every track is checked and copied into the game's "
            + "music folder, and Replacement music is switched on. Songs the pack does not cover keep the original music.",
            context => ImportAsync(adapter, context),
            RequiresIdleGame: true),
        new(
            "music.remove",
            "Put the original music back",
            "Deletes the imported tracks from the game's music folder and switches Replacement music off.",
            context => RunAsync(adapter, context, ["-Remove"]),
            RequiresIdleGame: true),
        new(
            "music.guide",
            "Read the music guide",
            "Opens music\\README.txt from the game folder: where to find packs and how they work.",
            context => OpenGuideAsync(adapter, context)),
    ];

    // Several files at once: a pack is its .pcm files, or its archive
    private static async Task ImportAsync(GameAdapter adapter, LauncherToolContext context)
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Choose a music pack",
            Filter = "Music packs (*.zip;*.rar;*.7z;*.pcm)|*.zip;*.rar;*.7z;*.pcm|All files (*.*)|*.*",
            Multiselect = true,
            CheckFileExists = true,
        };
        // Cancelling the dialog surfaces as OperationCanceledException, not as a silent return.
        if (dialog.ShowDialog(context.Owner as System.Windows.Forms.IWin32Window) != System.Windows.Forms.DialogResult.OK)
            throw new OperationCanceledException();
        // The chosen full paths become the script's arguments.
        await RunAsync(adapter, context, dialog.FileNames);
    }

    /// <summary>
    /// Fixed to the Windows PowerShell executable under the system directory, run from the game
    /// folder with profile loading and prompts off and execution policy bypassed for this script.
    /// </summary>
    public static LaunchPlan Plan(string folder, IEnumerable<string> arguments) =>
        new(
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            folder,
            [
                "-NoProfile",
                "-NonInteractive",
                "-ExecutionPolicy", "Bypass",
                "-File", Path.Combine(folder, Script),
                .. arguments,
            ]);

    private static async Task RunAsync(GameAdapter adapter, LauncherToolContext context, IReadOnlyList<string> arguments)
    {
        var folder = Folder(context);
        if (!File.Exists(Path.Combine(folder, Script)))
            throw new InvalidOperationException("import_music.ps1 is not in the game folder. It ships with the game; reinstall it to import music.");
        if (GameProcess.IsRunning(folder))
            throw new InvalidOperationException("Close the game before changing its music.");
        context.Progress?.Report(new OperationProgress(
            arguments.Contains("-Remove") ? "Putting the original music back…" : "Checking and copying the tracks…"));

        var result = await SetupProcessRunner.RunAsync(Plan(folder, arguments), context.CancellationToken).ConfigureAwait(false);
        // Standard output and error are merged into trimmed, non-empty lines to report from.
        var lines = (result.StandardOutput + "\n" + result.StandardError).Split('\n')
            .Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        // On failure the last three lines, joined by spaces, become the error message; with no
        // output the exit code is shown instead.
        if (result.ExitCode != 0)
            throw new InvalidOperationException(
                lines.Count > 0
                    ? string.Join(" ", Enumerable.TakeLast(lines, 3))
                    : $"The music importer stopped (exit code {result.ExitCode}).");
        // On success the script's last line becomes the final progress message.
        if (lines.Count > 0)
            context.Progress?.Report(new OperationProgress(lines[^1]));
    }

    private static Task OpenGuideAsync(GameAdapter adapter, LauncherToolContext context)
    {
        var path = Path.Combine(Folder(context), "music", Guide);
        if (!File.Exists(path))
            throw new InvalidOperationException("music\\README.txt is not in the game folder.");
        // The guide opens in its associated program: through the shell on Windows, xdg-open
        // elsewhere. Start may return null, and the handle is released at once.
        System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + path.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }
            : new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }

    private static string Folder(LauncherToolContext context)
    {
        // A missing or null game.folder value becomes an empty string, which then has to pass
        // HoldsGame like any other path.
        var folder = context.Values.TryGetValue("game.folder", out var element) ? element.GetString() ?? "" : "";
        return GameAdapter.HoldsGame(folder) ? folder : throw new InvalidOperationException(
            "Set the Game folder on the Game page to the folder holding FinalFantasyMysticQuestSNESRecomp.exe, then Apply.");
    }
}

// One file an edit writes
public sealed record FileEdit(
    // Relative to the game folder
    string Path,

    // Its bytes as read, or null when the file is new
    byte[]? Original,

    // Revision of the original bytes, or null when the file is new
    string? Revision,

    // The bytes to write
    byte[] Updated);
