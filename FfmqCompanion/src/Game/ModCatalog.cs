/*
 * Finds mod packages under a game folder, turns each into launcher option definitions, and reads,
 * validates and writes their values in the shared state.toml. Load picks one version folder per
 * package and parses its manifest with the line-based ParseManifest. It also hashes what it read
 * into a fingerprint, which CurrentFingerprint recomputes from manifest hashes alone so the two
 * can be compared. The private constructor flattens packages into ModField entries, each tying a
 * feature or one of its settings to a uniquely named OptionDefinition. ReadValues maps state.toml
 * onto those option ids, Validate checks rules across fields on a proposed value set, and Edit
 * turns the difference between two value sets into new state.toml bytes.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Companion.Launcher.Core;
using Companion.Launcher.RetroAchievements;

namespace Game;

// A mod package is one directory under mods/preloaded/packages/<id>/<version>/ with a manifest.toml.
// Every feature of a package becomes one launcher option, and every setting of a feature another.
public sealed class ModCatalog
{
    public const string ModsSection = "Mods";
    public const string CheatsSection = "Cheats";

    // Big enough for any real manifest.
    private const int MaximumManifestBytes = 1024 * 1024;

    /// <summary>
    /// Builds the flat field list. Packages that are not cheats come first (false sorts before
    /// true), then packages go by ordinal id. Within a package, each feature's master field is
    /// followed directly by its settings in manifest order. Option ids start as
    /// mod.&lt;package&gt;.&lt;feature&gt; and
    /// mod.&lt;package&gt;.&lt;feature&gt;.set.&lt;setting&gt; and pass through UniqueId against
    /// one shared set, which is why the ToDictionary below cannot hit a duplicate key.
    /// </summary>
    private ModCatalog(
        string folder,
        IReadOnlyList<ModPackage> packages,
        IReadOnlyList<string> warnings,
        string fingerprint)
    {
        Folder = folder;
        Packages = packages;
        Warnings = warnings;
        Fingerprint = fingerprint;

        var fields = new List<ModField>();
        var optionIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var package in packages.OrderBy(p => p.IsCheats).ThenBy(p => p.Id, StringComparer.Ordinal))
        {
            foreach (var feature in package.Features)
            {
                fields.Add(new ModField(
                    package,
                    feature,
                    null,
                    FeatureOption(package, feature, UniqueId(optionIds, "mod." + package.Id + "." + feature.Id))));

                foreach (var setting in feature.Settings)
                {
                    fields.Add(new ModField(
                        package,
                        feature,
                        setting,
                        SettingOption(package, feature, setting, UniqueId(optionIds, "mod." + package.Id + "." + feature.Id + ".set." + setting.Id))));
                }
            }
        }

        Fields = fields;
        byOption = fields.ToDictionary(field => field.Option.Id, StringComparer.Ordinal);
    }

    public string Folder { get; }
    public IReadOnlyList<ModPackage> Packages { get; }
    public IReadOnlyList<ModField> Fields { get; }
    public IReadOnlyList<string> Warnings { get; }
    public string Fingerprint { get; }

    /// <summary>
    /// Maps an option id to its field and is filled once in the constructor; TryGet reads it, while
    /// FeatureField scans Fields linearly.
    /// </summary>
    private readonly Dictionary<string, ModField> byOption;

    /// <summary>
    /// A catalog with no packages, fields or warnings; its fingerprint hashes only the folder path,
    /// the same value Load returns when the packages folder does not exist.
    /// </summary>
    public static ModCatalog Empty(string folder) =>
        new(folder, [], [], Digest(folder, []));

    /// <summary>
    /// The null-forgiving operator lets the non-nullable out parameter receive default for an
    /// unknown id, so the return value must be checked before field is used.
    /// </summary>
    public bool TryGet(string optionId, out ModField field) =>
        byOption.TryGetValue(optionId, out field!);

    // The master switch for a feature.
    public ModField? FeatureField(string packageId, string featureId) =>
        Fields.FirstOrDefault(field =>
            field.Setting is null && field.Package.Id == packageId && field.Feature.Id == featureId);

    /// <summary>
    /// Packages live at &lt;game&gt;/mods/preloaded/packages and their saved values at
    /// &lt;game&gt;/mods/preloaded/state.toml, which also names the version to load.
    /// </summary>
    public static string PackagesRoot(string gameFolder) =>
        Path.Combine(gameFolder, "mods", "preloaded", "packages");

    public static string StatePath(string gameFolder) =>
        Path.Combine(gameFolder, "mods", "preloaded", "state.toml");

    /// <summary>
    /// Scans package folders in ordinal order and parses one version per package. A package folder
    /// with no version holding a manifest.toml is skipped without a fingerprint entry or warning.
    /// Each attempted manifest adds "id/version:hash" or "id/version:unreadable" to the list fed to
    /// Digest. The fingerprint therefore moves when a manifest's bytes, the chosen version or the
    /// set of packages changes.
    /// </summary>
    public static ModCatalog Load(string gameFolder)
    {
        var packages = new List<ModPackage>();
        var warnings = new List<string>();
        var considered = new List<string>();
        var root = PackagesRoot(gameFolder);

        if (!Directory.Exists(root))
        {
            return new ModCatalog(gameFolder, packages, warnings, Digest(gameFolder, considered));
        }

        var selected = SelectedVersions(gameFolder);

        foreach (var packageFolder in Directory.EnumerateDirectories(root).OrderBy(path => path, StringComparer.Ordinal))
        {
            var idName = Path.GetFileName(packageFolder);
            // Version folders without a manifest.toml are ignored. Sorting is ordinal, so the last
            // entry, used as the fallback, is 1.9.0 rather than 1.10.0 because '9' sorts after
            // '1'.
            var versions = Directory.EnumerateDirectories(packageFolder)
                .Where(directory => File.Exists(Path.Combine(directory, "manifest.toml")))
                .Select(Path.GetFileName)
                .OfType<string>()
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();

            if (versions.Count == 0)
            {
                continue;
            }

            // Pick the version state.toml names, else the highest.
            var version = selected.TryGetValue(idName, out var wanted) && versions.Contains(wanted)
                ? wanted
                : versions[^1];
            var manifest = Path.Combine(packageFolder, version, "manifest.toml");
            // Remembers the list length so the catch can tell whether this manifest's hash was
            // already recorded.
            var entries = considered.Count;

            try
            {
                // A manifest that vanished after the folder scan becomes FileNotFoundException, an
                // IOException, and lands in the catch; a file over the limit throws
                // InvalidDataException from ReadBounded.
                var bytes = ReadBounded(manifest, MaximumManifestBytes)
                    ?? throw new FileNotFoundException("manifest.toml is missing.");
                // The hash is recorded before parsing, so a manifest that fails to parse still
                // contributes its bytes' hash rather than the unreadable marker.
                considered.Add(idName + "/" + version + ":" + Hash(bytes));
                var package = ParseManifest(Decode(bytes), manifest);
                // A manifest declaring id foo inside folder bar/1.0 is rejected, so a loaded
                // package's id and version are the names of the folders it came from.
                if (package.Id != idName || package.Version != version)
                {
                    throw new InvalidDataException("its folder does not match the manifest's id and version");
                }

                packages.Add(package);
            }
            catch (Exception exception) when
                (exception is IOException or InvalidDataException or UnauthorizedAccessException or DecoderFallbackException)
            {
                // An unreadable package still leaves an entry, so it changes the fingerprint and
                // shows in Warnings. A manifest that was read but not understood keeps its hash
                // entry, as CurrentFingerprint gives it. Exceptions of other types propagate out of Load.
                if (considered.Count == entries)
                {
                    considered.Add(idName + "/" + version + ":unreadable");
                }
                // The warning names the folder id and chosen version, e.g. "foo 1.0 could not be
                // read (...)".
                warnings.Add($"{idName} {version} could not be read ({exception.Message})");
            }
        }

        return new ModCatalog(gameFolder, packages, warnings, Digest(gameFolder, considered));
    }

    // The same fingerprint Load computes, without parsing the manifests.
    public static string CurrentFingerprint(string gameFolder)
    {
        // Repeats Load's folder scan and version choice step for step; a change to either
        // selection logic has to be made in both, or the two fingerprints drift apart.
        var considered = new List<string>();
        var root = PackagesRoot(gameFolder);

        if (!Directory.Exists(root))
        {
            return Digest(gameFolder, considered);
        }

        var selected = SelectedVersions(gameFolder);

        foreach (var packageFolder in Directory.EnumerateDirectories(root).OrderBy(path => path, StringComparer.Ordinal))
        {
            var idName = Path.GetFileName(packageFolder);
            var versions = Directory.EnumerateDirectories(packageFolder)
                .Where(directory => File.Exists(Path.Combine(directory, "manifest.toml")))
                .Select(Path.GetFileName)
                .OfType<string>()
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();

            if (versions.Count == 0)
            {
                continue;
            }

            var version = selected.TryGetValue(idName, out var wanted) && versions.Contains(wanted)
                ? wanted
                : versions[^1];
            var manifest = Path.Combine(packageFolder, version, "manifest.toml");

            try
            {
                // Nothing is decoded here, so only I/O, access and size errors can occur, and
                // DecoderFallbackException is absent from the filter below.
                considered.Add(
                    idName + "/" + version + ":" + Hash(ReadBounded(manifest, MaximumManifestBytes) ?? []));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // Mark the package the same way Load does.
                considered.Add(idName + "/" + version + ":unreadable");
            }
        }

        return Digest(gameFolder, considered);
    }

    /// <summary>
    /// The identity string is the full path, lower-cased, followed by one line per considered
    /// entry, e.g. "/games/ffmq\nfoo/1.0:&lt;hash&gt;", before hashing. Lower-casing gives paths
    /// that differ only in case the same fingerprint. An empty folder resolves to the current
    /// directory.
    /// </summary>
    private static string Digest(string folder, IEnumerable<string> considered)
    {
        var identity = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).ToLowerInvariant()
            + '\n' + string.Join('\n', considered);
        return Hash(Encoding.UTF8.GetBytes(identity));
    }

    // Which version of each installed package state.toml names.
    private static Dictionary<string, string> SelectedVersions(string gameFolder)
    {
        var versions = new Dictionary<string, string>(StringComparer.Ordinal);
        // Any failure in the filter below returns whatever was collected before it, and Load then
        // falls back to the highest version. Only package blocks with an id and a non-empty
        // version count, and a later block for the same id overwrites an earlier one.
        try
        {
            var bytes = ReadBounded(StatePath(gameFolder), MaximumManifestBytes);
            if (bytes is null)
            {
                return versions;
            }
            foreach (var block in StateDocument.Parse(Decode(bytes)).Blocks.Where(block => block.Kind == "package"))
            {
                if (block.Get("id") is { } id && block.Get("version") is { } version && version.Length > 0)
                {
                    versions[id] = version;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException
                                              or DecoderFallbackException)
        {
        }
        return versions;
    }

    /// <summary>
    /// Reads a subset of TOML made of key = value lines and [[section]] headers, with no tables,
    /// arrays or multi-line strings. The first pass collects drafts and tracks the current section.
    /// The second pass validates ids, ties options and plugins to features by their feature key,
    /// and builds the records. Every problem throws InvalidDataException, which Load turns into a
    /// warning.
    /// </summary>
    internal static ModPackage ParseManifest(string text, string path)
    {
        var id = "";
        var version = "";
        var name = "";
        var description = "";
        var features = new List<Draft>();
        // Options are stored with the feature id they name. That id is filled in when the block's
        // feature key is read, because [[option]] blocks are not nested under a feature.
        var options = new List<(string Feature, DraftSetting Setting)>();
        var plugins = new List<(string Feature, string Id)>();
        var section = "";
        Draft? feature = null;
        DraftSetting? option = null;
        DraftChoice? choice = null;
        var pluginFeature = "";
        var pluginId = "";
        var lineNumber = 0;

        // Commits a pending [[plugin]] block when a new header starts and once after the last
        // line; a plugin block with neither key set is dropped.
        void FlushPlugin()
        {
            if (section == "plugin" && (pluginFeature.Length > 0 || pluginId.Length > 0))
            {
                plugins.Add((pluginFeature, pluginId));
            }
            pluginFeature = pluginId = "";
        }

        foreach (var rawLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            lineNumber++;
            // Comments are stripped before trimming, so a '#' inside a quoted value survives.
            var line = StripComment(rawLine).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith("[[", StringComparison.Ordinal) && line.EndsWith("]]", StringComparison.Ordinal) && line.Length >= 4)
            {
                // Flushes first, while section still names the block being closed. The header then
                // resets feature and choice, and option survives only an option.choice header, so
                // choices attach to the most recent [[option]].
                FlushPlugin();
                section = line[2..^2].Trim();
                feature = null;
                choice = null;
                switch (section)
                {
                    case "feature":
                        feature = new Draft();
                        features.Add(feature);
                        option = null;
                        break;
                    case "option":
                        option = new DraftSetting();
                        // The feature is unknown until the block's feature key is read, so the
                        // pair starts with an empty feature id.
                        options.Add(("", option));
                        break;
                    case "option.choice":
                        // A choice after a [[feature]] block or an ignored section also throws
                        // here, because those headers clear option.
                        if (option is null)
                        {
                            throw new InvalidDataException("option.choice appears before option");
                        }
                        choice = new DraftChoice();
                        option.Choices.Add(choice);
                        break;
                    // These sections are accepted, but their keys are dropped below, except
                    // plugin, whose feature and id keys are read.
                    case "variant":
                    case "target":
                    case "plugin":
                    case "resource":
                    case "external_rom":
                    case "patch":
                        option = null;
                        break;
                    default:
                        throw new InvalidDataException("unsupported manifest section [[" + section + "]]");
                }
                continue;
            }

            // Splits at the first '=', so a quoted value may itself contain '='. A non-blank line
            // that is not a header and has no '=' is an error.
            var equals = line.IndexOf('=');
            if (equals < 0)
            {
                throw new InvalidDataException($"invalid manifest line {lineNumber}");
            }
            var key = line[..equals].Trim();
            var value = line[(equals + 1)..].Trim();

            // Keys not listed in a section's switch are ignored, as are all keys of the variant,
            // target, resource, external_rom and patch sections.
            switch (section)
            {
                case "":
                    switch (key)
                    {
                        case "id":
                            id = String(value, key);
                            break;
                        case "version":
                            version = String(value, key);
                            break;
                        case "name":
                            name = String(value, key);
                            break;
                        case "description":
                            description = String(value, key);
                            break;
                        // format_version is optional, and the value 1 matches no case and is
                        // ignored. The comparison is on raw text, so a quoted "1" is rejected.
                        case "format_version" when value != "1":
                            throw new InvalidDataException("only manifest format_version 1 is supported");
                    }
                    break;
                case "feature":
                    switch (key)
                    {
                        case "id":
                            // feature is set here because the section can only be feature right
                            // after a [[feature]] header created it.
                            feature!.Id = String(value, key);
                            break;
                        case "name":
                            feature!.Name = String(value, key);
                            break;
                        case "description":
                            feature!.Description = String(value, key);
                            break;
                        case "group":
                            feature!.Group = String(value, key);
                            break;
                        case "default_enabled":
                            feature!.DefaultEnabled = Bool(value, key);
                            break;
                        case "experimental":
                            feature!.Experimental = Bool(value, key);
                            break;
                        case "requires":
                            // requires and distinct_options are one quoted, comma-separated
                            // string, not a TOML array, e.g. "base/core, base/menu".
                            feature!.Requires = List(String(value, key));
                            break;
                        case "distinct_options":
                            feature!.Distinct = List(String(value, key));
                            break;
                    }
                    break;
                case "option":
                    switch (key)
                    {
                        case "feature":
                            // Rewrites the last tuple, which belongs to the [[option]] that set
                            // section to option.
                            options[^1] = (String(value, key), option!);
                            break;
                        case "id":
                            option!.Id = String(value, key);
                            break;
                        case "label":
                            option!.Label = String(value, key);
                            break;
                        case "description":
                            option!.Description = String(value, key);
                            break;
                        case "type":
                            var type = String(value, key);
                            if (type is not ("boolean" or "choice" or "integer"))
                            {
                                throw new InvalidDataException("unknown option type " + type);
                            }
                            option!.Type = type;
                            break;
                        case "default":
                            // Accepts a quoted string, bare true or false, or a whole number
                            // normalized through long, so +05 is stored as "5". The text is not
                            // matched to the option's type here; SettingOption and Validate handle
                            // that.
                            option!.Default = TryString(value, out var quoted)
                                ? quoted
                                : value is "true" or "false"
                                    ? value
                                    : long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number)
                                        ? number.ToString(CultureInfo.InvariantCulture)
                                        : throw new InvalidDataException("invalid option default");
                            break;
                        case "min":
                            // Minimum and Maximum stay 0 when omitted, so an integer option
                            // without them has the single value 0.
                            option!.Minimum = Long(value, key);
                            break;
                        case "max":
                            option!.Maximum = Long(value, key);
                            break;
                        case "step":
                            option!.Step = Long(value, key);
                            break;
                    }
                    break;
                case "option.choice":
                    switch (key)
                    {
                        case "value":
                            choice!.Value = String(value, key);
                            break;
                        case "label":
                            choice!.Label = String(value, key);
                            break;
                    }
                    break;
                case "plugin":
                    switch (key)
                    {
                        case "feature":
                            pluginFeature = String(value, key);
                            break;
                        case "id":
                            pluginId = String(value, key);
                            break;
                    }
                    break;
            }
        }
        FlushPlugin();

        // This check runs after all lines are read, so options may appear before or after the
        // feature they name.
        if (!ValidId(id) || version.Length == 0)
        {
            throw new InvalidDataException("the manifest has no valid id and version");
        }

        var built = new List<ModFeature>();
        foreach (var draft in features)
        {
            if (!ValidId(draft.Id))
            {
                throw new InvalidDataException("a feature has no valid id");
            }
            if (built.Any(existing => existing.Id == draft.Id))
            {
                throw new InvalidDataException("duplicate feature " + draft.Id);
            }

            var settings = new List<ModSetting>();
            // An option with no feature key keeps its empty feature id, matches no feature here,
            // and is caught by the check after this loop.
            foreach (var (_, setting) in options.Where(pair => pair.Feature == draft.Id))
            {
                if (!ValidId(setting.Id))
                {
                    throw new InvalidDataException("an option of " + draft.Id + " has no valid id");
                }
                if (settings.Any(existing => existing.Id == setting.Id))
                {
                    throw new InvalidDataException("duplicate option " + draft.Id + "/" + setting.Id);
                }

                // A choice without a label shows its value.
                var choices = setting.Choices
                    .Select(c => new ModChoice(c.Value, c.Label.Length > 0 ? c.Label : c.Value))
                    .ToList();
                // Choice options need at least one choice and ordinally distinct values, which
                // SettingOption relies on when it falls back to the first choice.
                if (setting.Type == "choice"
                    && (choices.Count == 0 || choices.Select(c => c.Value).Distinct(StringComparer.Ordinal).Count() != choices.Count))
                {
                    throw new InvalidDataException($"option {draft.Id}/{setting.Id} needs distinct choices");
                }
                // Guarantees a range for the clamp in SettingOption.
                if (setting.Type == "integer" && setting.Minimum > setting.Maximum)
                {
                    throw new InvalidDataException($"option {draft.Id}/{setting.Id} has a min above its max");
                }

                // Without a given default, booleans get false, choices their first value, and
                // integers the minimum. A given default is kept as text even when it lies outside
                // min..max or names no choice; SettingOption clamps it or falls back to the first
                // choice.
                var defaultValue = setting.Default ?? setting.Type switch
                {
                    "boolean" => "false",
                    "choice" => choices[0].Value,
                    _ => setting.Minimum.ToString(CultureInfo.InvariantCulture),
                };

                settings.Add(new ModSetting(
                    setting.Id,
                    setting.Label.Length > 0 ? setting.Label : setting.Id,
                    setting.Description,
                    setting.Type,
                    defaultValue,
                    setting.Minimum,
                    setting.Maximum,
                    setting.Step,
                    choices));
            }

            // Plugins naming this feature with an empty id are left out.
            built.Add(new ModFeature(
                draft.Id,
                draft.Name.Length > 0 ? draft.Name : draft.Id,
                draft.Description,
                draft.Group,
                draft.DefaultEnabled,
                draft.Experimental,
                draft.Requires,
                draft.Distinct,
                plugins.Where(plugin => plugin.Feature == draft.Id && plugin.Id.Length > 0).Select(plugin => plugin.Id).ToArray(),
                settings));
        }

        // Catches options whose feature key names no declared [[feature]] or was never set.
        if (options.Any(pair => built.All(f => f.Id != pair.Feature)))
        {
            throw new InvalidDataException("an option names a feature the manifest does not declare");
        }

        return new ModPackage(id, version, name.Length > 0 ? name : id, description, built, path);
    }

    /// <summary>
    /// Keeps the natural id when it is at most 80 characters and passes the launcher's identifier
    /// rules; otherwise it uses mod.x plus the first 16 hex digits of the candidate's SHA-256. On a
    /// clash it rehashes candidate#2, candidate#3 and so on until the shared set accepts one, so
    /// the result depends on the order fields are built.
    /// </summary>
    private static string UniqueId(HashSet<string> used, string candidate)
    {
        var id = candidate.Length <= 80 && IsLauncherId(candidate)
            ? candidate
            : "mod.x" + Hash(Encoding.UTF8.GetBytes(candidate))[..16];
        var attempt = 2;
        while (!used.Add(id))
        {
            id = "mod.x" + Hash(Encoding.UTF8.GetBytes(candidate + "#" + attempt))[..16];
            attempt++;
        }
        return id;
    }

    /// <summary>
    /// Turns Identity.Validate's ArgumentException into false; other exception types propagate.
    /// </summary>
    private static bool IsLauncherId(string id)
    {
        try
        {
            Identity.Validate(id, "identifier");
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the master boolean option. Its description joins the package name (left out for cheat
    /// packages), the feature text, its requirements, the experimental flag and whether
    /// AchievementRules blocks it. The final Trim removes the leading space when earlier parts are
    /// empty, so an experimental cheat feature with no description reads "Experimental.".
    /// </summary>
    private static OptionDefinition FeatureOption(ModPackage package, ModFeature feature, string id)
    {
        var description = new StringBuilder();
        if (!package.IsCheats)
        {
            description.Append(package.Name).Append(". ");
        }
        description.Append(feature.Description.Trim());
        if (feature.Requires.Count > 0)
        {
            description.Append(" Needs ").Append(string.Join(", ", feature.Requires)).Append(" on.");
        }
        if (feature.Experimental)
        {
            description.Append(" Experimental.");
        }
        if (AchievementRules.Blocks(package.Id, feature.Id))
        {
            description.Append(" Turns RetroAchievements off while it is on.");
        }

        return new OptionDefinition(
            id,
            package.Page,
            feature.Name,
            OptionKind.Boolean,
            OptionValue.From(feature.DefaultEnabled),
            description.ToString().Trim(),
            null,
            null,
            null);
    }

    /// <summary>
    /// Maps a setting to a boolean, choice or integer option on its package's page. ParseManifest
    /// allows only these three types, so anything past the switch is an integer.
    /// </summary>
    private static OptionDefinition SettingOption(ModPackage package, ModFeature feature, ModSetting setting, string id)
    {
        // Trim keeps the sentence tidy when the setting has no description.
        var description = (setting.Description.Trim() + " Used while " + feature.Name + " is on.").Trim();
        switch (setting.Type)
        {
            case "boolean":
                return new OptionDefinition(
                    id,
                    package.Page,
                    setting.Label,
                    OptionKind.Boolean,
                    OptionValue.From(setting.Default == "true"),
                    description,
                    null,
                    null,
                    null);
            case "choice":
                var choices = setting.Choices.Select(c => new ChoiceItem(c.Value, c.Label)).ToArray();
                // A default that names no choice falls back to the first choice, which
                // ParseManifest guarantees exists.
                var selected = choices.Any(c => c.Value == setting.Default) ? setting.Default : choices[0].Value;
                return new OptionDefinition(
                    id,
                    package.Page,
                    setting.Label,
                    OptionKind.Choice,
                    OptionValue.From(selected),
                    description,
                    null,
                    null,
                    choices);
        }

        if (setting.Step > 1)
        {
            // N0 with the invariant culture groups thousands, so step 1000 from 0 reads "Steps of
            // 1,000 from 0.".
            description += $" Steps of {setting.Step.ToString("N0", CultureInfo.InvariantCulture)} from {setting.Minimum.ToString("N0", CultureInfo.InvariantCulture)}.";
        }
        // Defaults that do not parse as a whole number, such as true, start at the minimum.
        var initial = long.TryParse(setting.Default, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : setting.Minimum;

        // The default is clamped into min..max and then into int range; min 0, max 10 and default
        // 15 give 10. The bounds are clamped to int separately, so 3000000000 becomes 2147483647.
        return new OptionDefinition(
            id,
            package.Page,
            setting.Label,
            OptionKind.Integer,
            OptionValue.From(ClampToInt(Math.Clamp(initial, setting.Minimum, setting.Maximum))),
            description,
            ClampToInt(setting.Minimum),
            ClampToInt(setting.Maximum),
            null);
    }

    /// <summary>
    /// Produces a value for every field. A feature's master value comes from its enabled key
    /// ("true" is on, any other text off), or from the manifest default when the block or key is
    /// absent. A setting's stored text is kept only if Parse accepts it; otherwise the option's
    /// default is used. revision is the SHA-256 of the file bytes, or "missing" when there is no
    /// file, in which case every value is a default.
    /// </summary>
    public Dictionary<string, JsonElement> ReadValues(string gameFolder, out string revision)
    {
        // Allows up to 4 MiB here. A larger file throws InvalidDataException, and bad encoding
        // throws from Decode, both out of this method.
        var bytes = ReadBounded(StatePath(gameFolder), 4 * 1024 * 1024);
        revision = bytes is null ? "missing" : Hash(bytes);
        var document = StateDocument.Parse(bytes is null ? "" : Decode(bytes));
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

        foreach (var field in Fields)
        {
            var block = document.Feature(field.Package.Id, field.Feature.Id);
            if (field.Setting is null)
            {
                var enabled = block?.Get("enabled");
                values[field.Option.Id] = OptionValue.From(enabled is not null ? enabled == "true" : field.Feature.DefaultEnabled);
            }
            else
            {
                var raw = block?.GetValue(field.Setting.Id);
                // Clone yields an element that does not depend on the document holding the
                // option's default.
                values[field.Option.Id] = raw is not null && Parse(field, raw) is { } parsed
                    ? parsed
                    : field.Option.DefaultValue.Clone();
            }
        }

        return values;
    }

    /// <summary>
    /// Converts stored text by the option's kind: booleans only as exact true or false, integers
    /// only if they fit an int (3000000000 fails and reads as the default), choices as any string.
    /// The result must also pass OptionValidation.ValidateValue, where null means no error. An
    /// unmatched case yields default(JsonElement), whose ValueKind is Undefined.
    /// </summary>
    private static JsonElement? Parse(ModField field, string raw)
    {
        JsonElement value = field.Option.Kind switch
        {
            OptionKind.Boolean when raw is "true" or "false" => OptionValue.From(raw == "true"),
            OptionKind.Integer when int.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number)
                => OptionValue.From(number),
            OptionKind.Choice => OptionValue.From(raw),
            _ => default,
        };

        return value.ValueKind != JsonValueKind.Undefined && OptionValidation.ValidateValue(field.Option, value) is null
            ? value
            : null;
    }

    /// <summary>
    /// Rewrites state.toml for fields whose raw JSON text differs between before and after; a field
    /// missing from either map is left alone. Returns null when nothing changed. Otherwise it
    /// parses the original, or a fresh document with format_version = 1 when there is none. It then
    /// adds missing package and feature blocks, sets each changed key and serializes the document.
    /// </summary>
    public byte[]? Edit(
        byte[]? original,
        IReadOnlyDictionary<string, JsonElement> before,
        IReadOnlyDictionary<string, JsonElement> after)
    {
        var changed = Fields
            .Where(field =>
                after.TryGetValue(field.Option.Id, out var next)
                && before.TryGetValue(field.Option.Id, out var previous)
                && next.GetRawText() != previous.GetRawText())
            .ToList();
        if (changed.Count == 0)
        {
            return null;
        }

        // Decode drops a leading BOM, so its presence is noted here and restored on output.
        var hadBom = original is not null && original.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        var document = StateDocument.Parse(original is null ? "format_version = 1\n" : Decode(original));

        foreach (var field in changed)
        {
            var package = field.Package;
            if (document.Package(package.Id) is null)
            {
                // A missing package block is added with the version this catalog loaded.
                document.AddPackage(package.Id, package.Version);
            }

            // A new feature block takes its enabled state from after. Changing only a setting of a
            // feature that had no block therefore also writes its master state, so after must hold
            // the master field's value.
            var block = document.Feature(package.Id, field.Feature.Id)
                ?? document.AddFeature(
                    package.Id,
                    field.Feature.Id,
                    after[FeatureField(package.Id, field.Feature.Id)!.Option.Id].GetBoolean());

            var value = after[field.Option.Id];
            if (field.Setting is null)
            {
                block.Set("enabled", value.GetBoolean() ? "true" : "false");
            }
            else
            {
                // Integers go through GetInt32, matching the int range that Parse and ClampToInt
                // keep values in; choices are written as their string.
                block.SetValue(field.Setting.Id, field.Option.Kind switch
                {
                    OptionKind.Boolean => value.GetBoolean() ? "true" : "false",
                    OptionKind.Integer => value.GetInt32().ToString(CultureInfo.InvariantCulture),
                    _ => value.GetString(),
                });
            }
        }

        // Written as UTF-8 without a BOM, and prefixed with EF BB BF only when the original had
        // one.
        var bytes = new UTF8Encoding(false).GetBytes(document.ToString());
        return hadBom ? new byte[] { 0xEF, 0xBB, 0xBF }.Concat(bytes).ToArray() : bytes;
    }

    /// <summary>
    /// Checks a proposed value set and returns readable problems, where an empty list means none.
    /// Only features whose master value is JSON true are checked, for their requires entries,
    /// integer step rules, distinct_options, and plugin clashes with other enabled features.
    /// </summary>
    public IReadOnlyList<string> Validate(IReadOnlyDictionary<string, JsonElement> values)
    {
        // A missing field or any value other than JSON true counts as off.
        bool IsOn(ModField? feature) =>
            feature is not null
            && values.TryGetValue(feature.Option.Id, out var value)
            && value.ValueKind == JsonValueKind.True;

        string RawValue(ModField field) =>
            values.TryGetValue(field.Option.Id, out var value) ? value.GetRawText() : "";

        var problems = new List<string>();
        var enabled = Fields.Where(field => field.Setting is null && IsOn(field)).ToList();

        foreach (var field in enabled)
        {
            foreach (var requirement in field.Feature.Requires)
            {
                // A requirement is package/feature split at the first '/'. One without a '/'
                // resolves to no field and is reported as not installed.
                var parts = requirement.Split('/', 2);
                var required = parts.Length == 2 ? FeatureField(parts[0], parts[1]) : null;
                if (required is null)
                {
                    problems.Add(field.Feature.Name + " needs " + requirement + ", which is not installed.");
                }
                else if (!IsOn(required))
                {
                    problems.Add(field.Feature.Name + " needs " + required.Feature.Name + " on.");
                }
            }

            // The value must be min plus a multiple of step, unless it equals the default text.
            // With min 100 and step 50, 200 gives (200-100)%50 = 0 and passes, while 175 leaves 25
            // and is reported.
            foreach (var setting in field.Feature.Settings.Where(s => s.Type == "integer" && s.Step > 1))
            {
                // First finds a match because the constructor made a field for every setting of
                // every feature.
                var settingField = Fields.First(f =>
                    f.Setting == setting && f.Feature == field.Feature && f.Package == field.Package);
                if (values.TryGetValue(settingField.Option.Id, out var value) && value.ValueKind == JsonValueKind.Number)
                {
                    var number = value.GetInt64();
                    if (number.ToString(CultureInfo.InvariantCulture) != setting.Default
                        && (number - setting.Minimum) % setting.Step != 0)
                    {
                        problems.Add($"{setting.Label} must be {setting.Minimum.ToString("N0", CultureInfo.InvariantCulture)} plus a multiple of {setting.Step.ToString("N0", CultureInfo.InvariantCulture)}.");
                    }
                }
            }

            // Compares the raw JSON of the named settings. Ids with no field are skipped, and a
            // setting missing from values counts as the empty string.
            if (field.Feature.DistinctOptions.Count > 1)
            {
                var chosen = field.Feature.DistinctOptions
                    .Select(id => Fields.FirstOrDefault(f =>
                        f.Package == field.Package && f.Feature == field.Feature && f.Setting?.Id == id))
                    .OfType<ModField>()
                    .Select(RawValue)
                    .ToList();
                if (chosen.Distinct(StringComparer.Ordinal).Count() != chosen.Count)
                {
                    problems.Add(field.Feature.Name + ": each of its choices must be different.");
                }
            }
        }

        // Pairs each plugin id with the enabled features shipping it. A plugin shared by features
        // with two or more distinct names is reported once, e.g. "A and B cannot be on together;
        // choose one.".
        foreach (var group in enabled
                     .SelectMany(field => field.Feature.Plugins.Select(plugin => (plugin, field)))
                     .GroupBy(pair => pair.plugin, StringComparer.Ordinal))
        {
            var names = group.Select(pair => pair.field.Feature.Name).Distinct(StringComparer.Ordinal).ToList();
            if (names.Count > 1)
            {
                problems.Add(string.Join(" and ", names) + " cannot be on together; choose one.");
            }
        }

        return problems;
    }

    /// <summary>
    /// Cuts the line at the first '#' outside a double-quoted string; inside a string a backslash
    /// skips the next character, so \" does not end it. For name = "a#b" # note the result is name
    /// = "a#b" with its trailing space.
    /// </summary>
    internal static string StripComment(string line)
    {
        var inString = false;
        var escaped = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (escaped)
            {
                escaped = false;
            }
            else if (inString && character == '\\')
            {
                escaped = true;
            }
            else
            {
                if (character == '"')
                {
                    inString = !inString;
                }
                if (character == '#' && !inString)
                {
                    return line[..index];
                }
            }
        }
        return line;
    }

    /// <summary>
    /// Accepts only a value that starts and ends with '"' and unescapes \\, \", \n, \r and \t. Any
    /// other escape returns false with result left empty. For example, "a\tb" in the file gives a,
    /// a tab, and b.
    /// </summary>
    internal static bool TryString(string value, out string result)
    {
        result = "";
        value = value.Trim();
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"')
        {
            return false;
        }

        var builder = new StringBuilder();
        for (var index = 1; index + 1 < value.Length; index++)
        {
            var character = value[index];
            if (character != '\\')
            {
                builder.Append(character);
                continue;
            }

            index++;
            // An escape must not consume the closing quote; in "ab\" the backslash's target is the
            // last character, so the string is unterminated.
            if (index + 1 >= value.Length)
            {
                return false;
            }
            switch (value[index])
            {
                case '\\':
                    builder.Append('\\');
                    break;
                case '"':
                    builder.Append('"');
                    break;
                case 'n':
                    builder.Append('\n');
                    break;
                case 'r':
                    builder.Append('\r');
                    break;
                case 't':
                    builder.Append('\t');
                    break;
                default:
                    return false;
            }
        }

        result = builder.ToString();
        return true;
    }

    /// <summary>
    /// The inverse of TryString for the five escapes it knows. Other characters pass through
    /// unchanged, so Quote followed by TryString returns the original text.
    /// </summary>
    internal static string Quote(string value)
    {
        var builder = new StringBuilder("\"");
        foreach (var character in value)
        {
            builder.Append(character switch
            {
                '"' => "\\\"",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                '\\' => "\\\\",
                _ => character.ToString(),
            });
        }
        return builder.Append('"').ToString();
    }

    /// <summary>
    /// Wraps TryString for manifest keys and names the key in the error.
    /// </summary>
    private static string String(string value, string key)
    {
        if (!TryString(value, out var result))
        {
            throw new InvalidDataException(key + " must be a quoted string");
        }
        return result;
    }

    /// <summary>
    /// Accepts only the bare words true and false; quoted or capitalized forms are rejected.
    /// </summary>
    private static bool Bool(string value, string key) =>
        value switch
        {
            "true" => true,
            "false" => false,
            _ => throw new InvalidDataException(key + " must be true or false"),
        };

    /// <summary>
    /// Accepts whole numbers with an optional sign in the invariant culture, with no separators or
    /// decimals.
    /// </summary>
    private static long Long(string value, string key)
    {
        if (!long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result))
        {
            throw new InvalidDataException(key + " must be a whole number");
        }
        return result;
    }

    /// <summary>
    /// Splits on commas, trims, and drops blanks, so "a, ,b" gives a and b.
    /// </summary>
    private static IReadOnlyList<string> List(string value) =>
        value.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToArray();

    /// <summary>
    /// Allows 1 to 96 characters from lowercase letters, digits, '_', '-' and '.', neither starting
    /// nor ending with '.'. For example, my-mod.v2 passes, while .hidden and Mod fail.
    /// </summary>
    private static bool ValidId(string id) =>
        id.Length is > 0 and <= 96
        && id[0] != '.'
        && id[^1] != '.'
        && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.');

    /// <summary>
    /// Strips a UTF-8 BOM and decodes strictly, so invalid byte sequences throw
    /// DecoderFallbackException; a NUL character is rejected as binary.
    /// </summary>
    internal static string Decode(byte[] bytes)
    {
        var bom = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        var offset = bom ? 3 : 0;
        var text = new UTF8Encoding(false, true).GetString(bytes, offset, bytes.Length - offset);
        if (text.Contains('\0'))
        {
            throw new InvalidDataException("the file contains binary data");
        }
        return text;
    }

    /// <summary>
    /// Returns null when the file does not exist. Otherwise it reads every byte while letting
    /// others read, write or delete the file. Files above maximum throw InvalidDataException, which
    /// the callers' catch filters include.
    /// </summary>
    internal static byte[]? ReadBounded(string path, int maximum)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > maximum)
        {
            throw new InvalidDataException(Path.GetFileName(path) + " is too large.");
        }
        var bytes = new byte[checked((int)stream.Length)];
        // ReadExactly throws EndOfStreamException, an IOException, if the file shrinks after its
        // length was read.
        stream.ReadExactly(bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of 64 characters; UniqueId takes its first 16.
    /// </summary>
    internal static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Saturates instead of wrapping, so 3000000000 becomes 2147483647 and -3000000000 becomes
    /// -2147483648.
    /// </summary>
    internal static int ClampToInt(long value) =>
        (int)Math.Clamp(value, int.MinValue, int.MaxValue);

    /// <summary>
    /// A mutable accumulator for a [[feature]] block; fields keep these values when a key is
    /// absent.
    /// </summary>
    private sealed class Draft
    {
        public bool DefaultEnabled;
        public bool Experimental;
        public string Id = "";
        public string Name = "";
        public string Description = "";
        public string Group = "";
        public IReadOnlyList<string> Requires = Array.Empty<string>();
        public IReadOnlyList<string> Distinct = Array.Empty<string>();
    }

    /// <summary>
    /// An accumulator for an [[option]] block. Type starts as boolean and Step as 1, and a null
    /// Default means no default key was given.
    /// </summary>
    private sealed class DraftSetting
    {
        public string? Default;
        public long Minimum;
        public long Maximum;
        public string Id = "";
        public string Label = "";
        public string Description = "";
        public string Type = "boolean";
        public long Step = 1;
        public List<DraftChoice> Choices = new();
    }

    /// <summary>
    /// One [[option.choice]]; an empty Label is later replaced by Value.
    /// </summary>
    private sealed class DraftChoice
    {
        public string Value = "";
        public string Label = "";
    }
}
