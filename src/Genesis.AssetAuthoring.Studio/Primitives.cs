/*
 * Immutable records carrying wizard questions and options, saved studio settings, and a standalone
 * build request wrapping an export draft; they hold data only, with value equality.
 */
namespace Genesis.AssetAuthoring.Studio;

using Genesis.AssetAuthoring.Core;

/// <summary>
/// Swatch defaults to null, so options without a colour preview can omit it.
/// </summary>
public sealed record WizardOption(
    string Label,
    string Description,
    string Value,
    System.Windows.Media.Brush? Swatch = null);

public sealed record WizardQuestion(
    string Title,
    string Hint,
    IReadOnlyList<WizardOption> Options);

public sealed record StudioSettings(
    string? LastProjectDirectory);

public sealed record StandaloneBuildRequest(
    string RequestId,
    DateTimeOffset RequestedAtUtc,
    BuildingPackageExportDraft Draft);
