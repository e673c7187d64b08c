/*
 * Pairs a stored value with the label shown for it as a choice.
 */
namespace Companion.Launcher.Core;

public sealed record ChoiceItem(string Value, string Label);
