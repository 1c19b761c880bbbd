/*
 * Immutable option for an inline select: value, label and optional disabled flag.
 */
namespace ResturantOperatingSystem.Desktop.Components.Shared;

public sealed record InlineSelectOption(
    string Value,
    string Label,
    bool Disabled = false);
