/*
 * Groups a package, feature, setting and option definition as one immutable value with value-based
 * equality.
 */
using Companion.Launcher.Core;

public sealed record ModField(
    ModPackage Package,
    ModFeature Feature,
    ModSetting Setting,
    OptionDefinition Option);
