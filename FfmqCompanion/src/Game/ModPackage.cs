namespace Game;

// One installed mod package as its manifest.toml declares it (see ModCatalog.ParseManifest).
public sealed record ModPackage(
    string Id,
    string Version,
    string Name,
    string Description,
    IReadOnlyList<ModFeature> Features,
    // The manifest.toml it was read from
    string ManifestPath)
{
    // A cheats package, such as ffmq.cheats, as AchievementRules counts them.
    public bool IsCheats => Id.EndsWith(".cheats", StringComparison.Ordinal);

    // The launcher page its fields go on.
    public string Page => IsCheats ? ModCatalog.CheatsSection : ModCatalog.ModsSection;
}

// One [[feature]]: its master switch, its [[option]] settings and the plugins it loads.
public sealed record ModFeature(
    string Id,
    string Name,
    string Description,
    string Group,
    bool DefaultEnabled,
    bool Experimental,
    // "package/feature" entries that must be on with it
    IReadOnlyList<string> Requires,
    // Setting ids whose values must all differ
    IReadOnlyList<string> DistinctOptions,
    IReadOnlyList<string> Plugins,
    IReadOnlyList<ModSetting> Settings);

// One [[option]] of a feature. Type is "boolean", "choice" or "integer"; Default is its text form.
public sealed record ModSetting(
    string Id,
    string Label,
    string Description,
    string Type,
    string Default,
    long Minimum,
    long Maximum,
    long Step,
    IReadOnlyList<ModChoice> Choices);

public sealed record ModChoice(string Value, string Label);
