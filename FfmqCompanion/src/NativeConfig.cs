/*
 * Maps the companion's option ids onto the game's own settings files: config.ini entries addressed
 * by section and key, plus two small text files that hold the widescreen shape and zoom and the
 * run button. Options gives the definitions in display order. Read turns the files into a
 * dictionary of JSON values keyed by option id, with one combined token. Plan compares a before
 * and after dictionary of that same shape and returns a FileEdit only for each file whose values
 * changed, carrying the bytes and token it read along with the new bytes. Read falls back to
 * defaults for missing or unreadable entries, while Plan refuses to edit a config.ini that does
 * not exist yet.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Companion.Launcher.Core;

/// <summary>
/// The game's native settings, in the game's own folder: config.ini for most of them, widescreen.txt for
/// the widescreen shape, run_button.txt for which button walks at double speed.
/// </summary>
public static class NativeConfig
{
    /// <summary>
    /// The file names are relative to the game folder that Read and Plan receive.
    /// </summary>
    public const string ConfigFile = "config.ini";
    public const string WidescreenFile = "widescreen.txt";
    public const string RunButtonFile = "run_button.txt";
    public const string RetroAchievementsId = "retroachievements.enabled";
    public const string WidescreenShapeId = "video.widescreen-shape";
    public const string WorldZoomId = "video.world-zoom";
    public const string RunButtonId = "input.run-button";

    /// <summary>
    /// Ties an option definition to the config.ini section and key that store it; the option's
    /// default stands in whenever that key is absent or unreadable.
    /// </summary>
    private sealed record Field(string Section, string Key, OptionDefinition Option);

    /// <summary>
    /// The order here is the order Options yields them in.
    /// </summary>
    private static readonly Field[] Fields =
    [
        Choice("video.fullscreen", "Display", "Window or fullscreen", "Graphics", "Fullscreen", "0",
            "Takes effect the next time the game starts. Alt+Enter switches while you play.",
            ("0", "Window"), ("1", "Fullscreen"), ("2", "Fullscreen, changing the display mode")),
        Int("video.scale", "Display", "Window size", "Graphics", "WindowScale", 3, 1, 8,
            "How many times the SNES picture's size the window opens at. Ctrl+Up and Ctrl+Down change it while you play."),
        Bool("video.widescreen", "Display", "Widescreen", "Graphics", "Widescreen", false,
            "Shows more of each area to the sides in towns, dungeons, the world map and battles. Off is the original 4:3 picture. RetroAchievements stays on either way."),
        Choice("video.aspect", "Display", "Pixel shape", "Graphics", "DisplayAspect", "4:3",
            "4:3 stretches the picture the way a TV did. 8:7 keeps every pixel square.",
            ("4:3", "4:3 (as on a TV)"), ("8:7", "8:7 (square pixels)"), ("1:1", "1:1 (square frame)")),
        Choice("video.shader", "Display", "Shader", "Graphics", "Shader", "",
            "A picture filter from the game's assets\\shaders folder. Needs OpenGL output. The in-game settings menu (Esc) switches it while you play.",
            ("", "None"),
            ("assets/shaders/sharp.glslp", "Sharp pixels"),
            ("assets/shaders/crt-soft.glslp", "CRT (soft)"),
            ("assets/shaders/lcd-grid.glslp", "LCD grid"),
            ("assets/shaders/warm-composite.glslp", "Warm composite"),
            ("assets/shaders/xBRZ.glslp", "xBRZ (smooth upscale)"),
            ("assets/shaders/HQ2x.glslp", "HQ2x"),
            ("assets/shaders/HQ3x.glslp", "HQ3x"),
            ("assets/shaders/HQ4x.glslp", "HQ4x")),
        Bool("video.smooth", "Display", "Smooth the picture", "Graphics", "LinearFiltering", false,
            "Blends pixel edges when the picture is enlarged. Off keeps every pixel sharp."),
        Bool("video.blur-borders", "Display", "Blurred borders", "Graphics", "BlurBorders", false,
            "Fills the black bars beside the picture with a soft, darkened blur of the game, so they take on the scene's colours. Needs OpenGL output. The in-game settings menu (Esc) switches it while you play."),
        Choice("video.vsync", "Display", "Vertical sync", "Graphics", "VSync", "1",
            "Stops tearing. Adaptive lets a late frame tear rather than stutter, where the graphics driver supports it.",
            ("1", "On"), ("0", "Off"), ("adaptive", "Adaptive")),
        Int("video.runahead", "Display", "Run-ahead frames", "General", "RunAhead", 0, 0, 4,
            "Cuts this many frames of input lag. 0 is off; 1 is enough for most screens. Each frame costs more processor time."),
        Bool("audio.enabled", "Audio", "Sound", "Sound", "EnableAudio", true, "Off plays the game silently."),
        Int("audio.volume", "Audio", "Volume (%)", "Sound", "Volume", 100, 0, 100,
            "The game's own volume. Keypad + and - change it in 5% steps while you play."),
        Bool(RetroAchievementsId, "RetroAchievements", "Use RetroAchievements", "General", "RetroAchievements", true,
            "The game signs in with the saved token and awards Casual (softcore) achievements while you play. On unless you turn it off; without a sign-in it does nothing. A mod that changes the game's rules turns it off for that session."),
    ];

    /// <summary>
    /// This option, WorldZoom and RunButton sit outside Fields because they live in their own text
    /// files, so Read and Plan handle them apart from the ini loop.
    /// </summary>
    private static readonly OptionDefinition WidescreenShape = new(
        WidescreenShapeId, "Display", "Widescreen shape", OptionKind.Choice, OptionValue.From("fit"),
        "How wide the widescreen picture gets. Fit fills your window or screen. Used while Widescreen is on.",
        Choices: [new ChoiceItem("fit", "Fit the window"), new ChoiceItem("16:9", "16:9"),
            new ChoiceItem("21:9", "21:9"), new ChoiceItem("32:9", "32:9")]);

    private static readonly OptionDefinition WorldZoom = new(
        WorldZoomId, "Display", "World zoom out", OptionKind.Choice, OptionValue.From("100"),
        "Shows more of the map around you in towns, dungeons and on the world map. Used while Widescreen is on. Menus and battles stay their normal size. Also in the game's settings menu (VIEW).",
        Choices: [new ChoiceItem("100", "Off"), new ChoiceItem("125", "1.25x"), new ChoiceItem("150", "1.5x")]);

    private static readonly OptionDefinition RunButton = new(
        RunButtonId, "Buttons", "Hold to run", OptionKind.Choice, OptionValue.From("R2"),
        "The button you hold to walk at double speed. R2 and L2 are the controller's lower triggers, which SNES games never use, so they clash with nothing; with either, Select (Right Shift on the keyboard) runs too. Y also switches your ally between Auto and Manual, and L/R also change your weapon. Takes effect the next time the game starts.",
        Choices: [
            new ChoiceItem("R2", "R2 trigger (recommended)"),
            new ChoiceItem("L2", "L2 trigger"),
            new ChoiceItem("SELECT", "Select only"),
            new ChoiceItem("Y", "Y (also toggles ally Auto/Manual)"),
            new ChoiceItem("L", "L (also changes weapon)"),
            new ChoiceItem("R", "R (also changes weapon)"),
            new ChoiceItem("A", "A (the game uses it too)"),
            new ChoiceItem("B", "B (the game uses it too)"),
            new ChoiceItem("X", "X (the game uses it too)"),
            new ChoiceItem("OFF", "Off"),
        ]);

    /// <summary>
    /// The choices keep the order of the tuples passed in, and the fallback string becomes the
    /// default value.
    /// </summary>
    private static Field Choice(string id, string page, string label, string section, string key, string fallback,
        string help, params (string Value, string Label)[] choices) =>
        new(section, key, new OptionDefinition(id, page, label, OptionKind.Choice, OptionValue.From(fallback),
            help, Choices: choices.Select(c => new ChoiceItem(c.Value, c.Label)).ToArray()));

    private static Field Bool(string id, string page, string label, string section, string key, bool fallback, string help) =>
        new(section, key, new OptionDefinition(id, page, label, OptionKind.Boolean, OptionValue.From(fallback), help));

    private static Field Int(string id, string page, string label, string section, string key, int fallback,
        int min, int max, string help) =>
        new(section, key, new OptionDefinition(id, page, label, OptionKind.Integer, OptionValue.From(fallback),
            help, Minimum: min, Maximum: max));

    /// <summary>
    /// Yields the 12 Fields entries in order, with the shape and zoom options inserted after the
    /// widescreen toggle and the run button last: 15 definitions in all.
    /// </summary>
    public static IEnumerable<OptionDefinition> Options
    {
        get
        {
            foreach (var entry in Fields)
            {
                yield return entry.Option;
                // Right after the Widescreen toggle it belongs to, so it greys out with it.
                if (entry.Option.Id == "video.widescreen")
                {
                    yield return WidescreenShape;
                    yield return WorldZoom;
                }
            }
            yield return RunButton;
        }
    }

    /// <summary>
    /// Accepts exactly the ids that Options yields, checking the three file-backed ids before
    /// scanning Fields.
    /// </summary>
    public static bool Owns(string id) =>
        id == WidescreenShapeId || id == WorldZoomId || id == RunButtonId || Fields.Any(f => f.Option.Id == id);

    /// <summary>
    /// Every option id gets a value, so a missing file or key still produces a complete dictionary.
    /// </summary>
    public static (Dictionary<string, JsonElement> Values, string Token) Read(string gameFolder)
    {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var store = new NativeFileStore(Path.Combine(gameFolder, ConfigFile));
        // The document can be null, as the null-conditional below allows; then every ini field
        // takes its default.
        var (document, token) = store.ReadIni();

        foreach (var field in Fields)
        {
            var text = document?.Get(field.Section, field.Key);
            // For example, "Volume=150 ; loud" becomes "150" once the comment is stripped, then
            // Parse clamps it to 100; a value Parse rejects falls back to the default instead.
            values[field.Option.Id] = text == null
                ? field.Option.DefaultValue.Clone()
                : Parse(field.Option, StripInlineComment(text)) ?? field.Option.DefaultValue.Clone();
        }

        // The shape file holds both the widescreen shape and the zoom, so one read fills both ids.
        var (shape, zoom, shapeToken) = ReadShape(gameFolder);
        values[WidescreenShapeId] = OptionValue.From(shape);
        values[WorldZoomId] = OptionValue.From(zoom);
        var (runButton, runButtonToken) = ReadRunButton(gameFolder);
        values[RunButtonId] = OptionValue.From(runButton);

        // Joining the three file tokens means a change to any one of the files changes the
        // combined token.
        return (values, $"{token}+{shapeToken}+{runButtonToken}");
    }

    /// <summary>Writes through the game's own config ini, leaving every other key and comment as written.</summary>
    public static IReadOnlyList<FileEdit> Plan(string gameFolder, IReadOnlyDictionary<string, JsonElement> before,
        IReadOnlyDictionary<string, JsonElement> after)
    {
        // Compares raw JSON text, so both dictionaries are expected to hold every option id that
        // is checked here.
        bool Changed(string id) => after[id].GetRawText() != before[id].GetRawText();

        var edits = new List<FileEdit>();
        var iniFields = Fields.Where(f => Changed(f.Option.Id)).ToList();
        if (iniFields.Count > 0)
        {
            var store = new NativeFileStore(Path.Combine(gameFolder, ConfigFile));
            // Reads raw bytes rather than the parsed ini so the original bytes and token go into
            // the FileEdit next to the new content.
            var (bytes, token) = store.Read();
            // A missing config.ini stops the plan here instead of creating a new file, but only
            // when an ini-backed value changed.
            if (bytes == null)
                throw new InvalidOperationException("Start the game once so it creates config.ini, then change Display, Audio or RetroAchievements here.");
            var document = IniDocument.FromBytes(bytes);

            foreach (var field in iniFields)
            {
                var value = after[field.Option.Id];
                var current = document.Get(field.Section, field.Key);
                var old = current == null ? null : StripInlineComment(current);
                // Keeps any inline comment after the new value: "1   # note" yields old "1" and
                // suffix " # note", so writing 0 gives "0 # note".
                var commentIndex = current?.IndexOfAny(['#', ';']) ?? -1;
                var suffix = commentIndex < 0 ? "" : " " + current![commentIndex..];

                // Integers are written with the invariant culture, and choice values are written
                // as their stored strings.
                var text = field.Option.Kind switch
                {
                    OptionKind.Boolean => BoolText(value.GetBoolean(), old),
                    OptionKind.Integer => value.GetInt32().ToString(CultureInfo.InvariantCulture),
                    _ => value.GetString()!,
                };
                document.Set(field.Section, field.Key, text + suffix);
            }
            edits.Add(new FileEdit(store.FilePath, bytes, token, document.ToBytes()));
        }

        // Shape and zoom share one file, so a change to either rewrites the whole file from both
        // current values.
        if (Changed(WidescreenShapeId) || Changed(WorldZoomId))
        {
            var store = new NativeFileStore(Path.Combine(gameFolder, WidescreenFile));
            var (bytes, token) = store.Read();
            var zoom = after[WorldZoomId].GetString()!;
            // For example, shape "21:9" with zoom "125" writes "21:9\nzoom=125\n", and with zoom
            // "100" it writes just "21:9\n".
            var text = after[WidescreenShapeId].GetString() + "\n" + (zoom == "100" ? "" : "zoom=" + zoom + "\n");
            // Unlike config.ini, a missing file does not stop this edit; its null bytes are passed
            // on with the token.
            edits.Add(new FileEdit(store.FilePath, bytes, token, Encoding.ASCII.GetBytes(text)));
        }

        if (Changed(RunButtonId))
        {
            var store = new NativeFileStore(Path.Combine(gameFolder, RunButtonFile));
            var (bytes, token) = store.Read();
            var text = after[RunButtonId].GetString() + "\n";
            edits.Add(new FileEdit(store.FilePath, bytes, token, Encoding.ASCII.GetBytes(text)));
        }

        return edits;
    }

    /// <summary>
    /// Only the first whitespace-separated word counts, matched without regard to case and returned
    /// in the choice's own casing, so "r2" reads as "R2"; an empty, unknown or missing file gives
    /// "R2".
    /// </summary>
    private static (string Value, string Token) ReadRunButton(string gameFolder)
    {
        var (bytes, token) = new NativeFileStore(Path.Combine(gameFolder, RunButtonFile)).Read();
        if (bytes == null) return ("R2", token);
        var word = Encoding.UTF8.GetString(bytes)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        var choice = RunButton.Choices!.FirstOrDefault(choice => string.Equals(choice.Value, word, StringComparison.OrdinalIgnoreCase));
        return (choice?.Value ?? "R2", token);
    }

    /// <summary>
    /// A missing file or an unknown first word gives the shape "fit"; the zoom comes only from the
    /// second word.
    /// </summary>
    private static (string Shape, string Zoom, string Token) ReadShape(string gameFolder)
    {
        var (bytes, token) = new NativeFileStore(Path.Combine(gameFolder, WidescreenFile)).Read();
        if (bytes == null) return ("fit", "100", token);
        var words = Encoding.UTF8.GetString(bytes).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var word = words.FirstOrDefault() ?? "";
        var choice = WidescreenShape.Choices!.FirstOrDefault(choice => string.Equals(choice.Value, word, StringComparison.OrdinalIgnoreCase));
        // Only the exact words "zoom=125" and "zoom=150" are accepted, and the five-character
        // "zoom=" prefix is cut off; anything else means 100.
        var zoom = words.Length > 1 && words[1] is "zoom=125" or "zoom=150" ? words[1][5..] : "100";
        return (choice?.Value ?? "fit", zoom, token);
    }

    /// <summary>
    /// Returns null when the text cannot be used, which Read turns into the option's default.
    /// Booleans and integers that fail never fall through to the choice case.
    /// </summary>
    private static JsonElement? Parse(OptionDefinition option, string text) => option.Kind switch
    {
        OptionKind.Boolean when ParseBool(text) is { } value => OptionValue.From(value),
        OptionKind.Integer when int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var raw)
            && OptionValue.From(option.Id == "audio.volume" ? Math.Clamp(raw, 0, 100) : raw) is var integer
            && OptionValidation.ValidateValue(option, integer) == null => integer,
        OptionKind.Boolean or OptionKind.Integer => null,
        _ => NormalizeChoice(option, text) is { } normalized ? OptionValue.From(normalized) : null,
    };

    /// <summary>
    /// Case-insensitive, so "ON" and "Yes" read as true; any other word gives null.
    /// </summary>
    private static bool? ParseBool(string text) => text.ToLowerInvariant() switch
    {
        "true" or "yes" or "on" or "1" => true,
        "false" or "no" or "off" or "0" => false,
        _ => null,
    };

    /// <summary>
    /// Vsync accepts "adaptive" or "2" for adaptive, and any boolean word for on or off ("yes"
    /// becomes "1"). Aspect accepts its ratio, a name, or an index, so "SquarePixels" and "1" both
    /// become "8:7". Every other choice needs an exact, case-sensitive match with a listed value.
    /// </summary>
    private static string? NormalizeChoice(OptionDefinition option, string text) => option.Id switch
    {
        "video.vsync" => text.Equals("adaptive", StringComparison.OrdinalIgnoreCase) || text == "2" ? "adaptive"
            : ParseBool(text) is { } enabled ? (enabled ? "1" : "0") : null,
        "video.aspect" => text.ToLowerInvariant() switch
        {
            "4:3" or "crt" or "0" => "4:3",
            "8:7" or "squarepixels" or "1" => "8:7",
            "1:1" or "squareframe" or "2" => "1:1",
            _ => null,
        },
        _ => option.Choices?.FirstOrDefault(item => item.Value == text)?.Value,
    };

    /// <summary>
    /// Keeps the file's existing style: if the old value was the word true or false in any case,
    /// the word is written in lowercase; otherwise, including "yes" or a missing key, 1 or 0 is
    /// written.
    /// </summary>
    private static string BoolText(bool value, string? old) =>
        old is not null && (old.Equals("true", StringComparison.OrdinalIgnoreCase) || old.Equals("false", StringComparison.OrdinalIgnoreCase))
            ? (value ? "true" : "false") : (value ? "1" : "0");

    /// <summary>
    /// Cuts at the first '#' or ';' and trims, so "3 ; default" gives "3"; a value with no comment
    /// is only trimmed.
    /// </summary>
    private static string StripInlineComment(string value)
    {
        var index = value.IndexOfAny(['#', ';']);
        return (index < 0 ? value : value[..index]).Trim();
    }
}
