/*
 * Checks a building validation report against its own format rules and against the package it
 * claims to describe, and collects every problem found instead of stopping at the first. Validate
 * runs the report-level field checks, then hands the tool, measurements and check list to private
 * helpers through a shared AddIssue callback, so all findings land in one list. It then runs the
 * package through BuildingPackageValidator and compares building id, version, timestamp and hash
 * with that package. Small predicates and source-generated regexes define what counts as a valid
 * hash, version, GUID, code or bounded text.
 */
namespace Genesis.BuildingContracts;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public static partial class BuildingValidationReportValidator
{
    public const int SupportedSchemaVersion = 1;
    public const string SupportedReportKind = "genesis-building-validation-report";

    /// <summary>
    /// Only a null report or package throws. Every other problem becomes a coded issue, and the
    /// returned result wraps all of them. The caller supplies actualPackageSha256 from its own
    /// hashing of the package bytes, and that value is the reference the report's claimed hash is
    /// compared against.
    /// </summary>
    public static BuildingContractValidationResult Validate(
        BuildingValidationReport report,
        BuildingPackage package,
        string actualPackageSha256)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(package);
        var issues = new List<BuildingContractValidationIssue>();
        // The helpers receive this local function as an Action, so they all append to the same
        // list in the order the checks run.
        void AddIssue(string code, string message) => issues.Add(new BuildingContractValidationIssue(code, message));

        if (report.SchemaVersion != SupportedSchemaVersion)
            AddIssue("REPORT_SCHEMA_UNSUPPORTED", $"schemaVersion must be {SupportedSchemaVersion}.");
        if (!string.Equals(report.ReportKind, SupportedReportKind, StringComparison.Ordinal))
            AddIssue("REPORT_KIND_INVALID", "reportKind must be 'genesis-building-validation-report'.");
        if (!IsCanonicalGuid(report.ReportId))
            AddIssue("REPORT_ID_INVALID", "reportId must be a lowercase canonical GUID.");
        if (!IsMatch(BuildingIdPattern(), report.BuildingId))
            AddIssue("REPORT_BUILDING_ID_INVALID", "buildingId is invalid.");
        if (!IsVersion(report.PackageVersion))
            AddIssue("REPORT_PACKAGE_VERSION_INVALID", "packageVersion must be a three-part semantic version.");
        if (!IsHash(report.PackageSha256))
            AddIssue("REPORT_PACKAGE_HASH_INVALID", "packageSha256 must be an uppercase SHA-256 identity.");
        // The offset must be exactly zero, so a timestamp for the same instant written with a
        // +02:00 offset is still rejected.
        if (report.ValidatedAtUtc == default ||
            report.ValidatedAtUtc.Offset != TimeSpan.Zero)
            AddIssue("REPORT_VALIDATED_UTC_INVALID", "validatedAtUtc must be a non-default UTC timestamp.");
        ValidateTool(report.Validator, AddIssue);
        // IsDefined also rejects integers cast into the enum that match no named member, not only
        // the explicit Unspecified value.
        if (!Enum.IsDefined(report.Decision) || report.Decision == BuildingValidationDecision.Unspecified)
            AddIssue("REPORT_DECISION_REQUIRED", "decision is required.");
        ValidateMeasurements(report.Measurements, AddIssue);
        ValidateChecks(report.Checks, report.Summary, report.Decision, AddIssue);

        // Only IsValid is consulted here. The package's own issues are not copied into this
        // report's issue list.
        if (!BuildingPackageValidator.Validate(package).IsValid)
            AddIssue(
                "REPORT_PACKAGE_CONTRACT_INVALID",
                "The bound building package does not satisfy its contract.");
        if (!string.Equals(report.BuildingId, package.BuildingId, StringComparison.Ordinal))
            AddIssue(
                "REPORT_BUILDING_ID_MISMATCH",
                "The report buildingId does not match the package.");
        if (!string.Equals(report.PackageVersion, package.PackageVersion, StringComparison.Ordinal))
            AddIssue(
                "REPORT_PACKAGE_VERSION_MISMATCH",
                "The report packageVersion does not match the package.");
        // DateTimeOffset comparison works on UTC instants, so offsets on CreatedAtUtc do not
        // affect the ordering.
        if (report.ValidatedAtUtc < package.CreatedAtUtc)
            AddIssue(
                "REPORT_PREDATES_PACKAGE",
                "validatedAtUtc cannot predate the bound package.");

        // A hash mismatch is reported only when the external hash is itself well formed, so a
        // malformed value yields one issue, not two. The pattern accepts only uppercase hex, so
        // callers must uppercase their digest before passing it in.
        if (!IsHash(actualPackageSha256))
            AddIssue(
                "REPORT_ACTUAL_PACKAGE_HASH_INVALID",
                "The externally computed package SHA-256 is invalid.");
        else if (!string.Equals(
                     report.PackageSha256,
                     actualPackageSha256,
                     StringComparison.Ordinal))
            AddIssue(
                "REPORT_PACKAGE_HASH_MISMATCH",
                "The report is bound to a different package hash.");

        return new BuildingContractValidationResult(issues);
    }

    private static void ValidateTool(
        BuildingValidationTool? tool,
        Action<string, string> add)
    {
        if (tool is null)
        {
            add("REPORT_VALIDATOR_REQUIRED", "validator is required.");
            return;
        }

        if (!IsText(tool.Product, 1, 100))
            add(
                "REPORT_VALIDATOR_PRODUCT_INVALID",
                "validator.product must contain 1 to 100 trimmed characters.");
        if (!IsVersion(tool.Version))
            add(
                "REPORT_VALIDATOR_VERSION_INVALID",
                "validator.version must be a three-part semantic version.");
    }

    /// <summary>
    /// Each rule adds at most one issue. A null measurements object short-circuits all of them.
    /// </summary>
    private static void ValidateMeasurements(
        BuildingPackageMeasurements? value,
        Action<string, string> add)
    {
        if (value is null)
        {
            add("REPORT_MEASUREMENTS_REQUIRED", "measurements are required.");
            return;
        }

        if (!string.Equals(
                value.Unit,
                "GenesisUnit",
                StringComparison.Ordinal))
            add("REPORT_MEASUREMENT_UNIT_INVALID", "measurements.unit is invalid.");
        if (!IsPositiveFinite(value.Width) ||
            !IsPositiveFinite(value.Depth) ||
            !IsPositiveFinite(value.Height))
            add(
                "REPORT_DIMENSIONS_INVALID",
                "Validated width, depth, and height must be positive finite values.");
        // The bound is inclusive: with height 10, an offset of 10 passes and 10.5 fails. If Height
        // is NaN the comparison is false, so only the dimensions issue fires.
        if (!IsNonNegativeFinite(value.GroundOffset) ||
            value.GroundOffset > value.Height)
            add(
                "REPORT_GROUND_OFFSET_INVALID",
                "Validated groundOffset must be finite and between zero and height.");
        if (!Enum.IsDefined(value.EntranceFacing) ||
            value.EntranceFacing == BuildingFacingDirection.Unspecified)
            add(
                "REPORT_ENTRANCE_FACING_REQUIRED",
                "Validated entranceFacing is required.");
        if (value.EntranceAnchor is null ||
            !IsFinite(value.EntranceAnchor.X) ||
            !IsFinite(value.EntranceAnchor.Y) ||
            !IsFinite(value.EntranceAnchor.Z))
            add(
                "REPORT_ENTRANCE_ANCHOR_INVALID",
                "Validated entranceAnchor must contain finite coordinates.");
        if (!IsText(value.Basis, 1, 200))
            add(
                "REPORT_MEASUREMENT_BASIS_INVALID",
                "Validated measurements require a basis.");
    }

    /// <summary>
    /// Each per-check rule reports a single issue no matter how many entries violate it. A null
    /// entry counts as violating the code, category, outcome and message rules at once.
    /// </summary>
    private static void ValidateChecks(
        IReadOnlyList<BuildingValidationCheck> checks,
        BuildingValidationSummary? summary,
        BuildingValidationDecision decision,
        Action<string, string> add)
    {
        // The early return also skips the summary and decision consistency checks, so an empty or
        // null list produces exactly one issue.
        if (checks is null || checks.Count == 0)
        {
            add("REPORT_CHECKS_REQUIRED", "checks must contain at least one result.");
            return;
        }
        // Exceeding the limit does not return early. The remaining rules still scan the whole
        // list.
        if (checks.Count > 10000)
            add("REPORT_CHECKS_TOO_MANY", "checks cannot contain more than 10000 results.");
        if (checks.Any(
                check => check is null ||
                         !IsMatch(CheckCodePattern(), check.Code)))
            add(
                "REPORT_CHECK_CODE_INVALID",
                "Every check code must use uppercase underscore tokens.");
        if (checks.Any(
                check => check is null ||
                         !IsMatch(CategoryPattern(), check.Category)))
            add(
                "REPORT_CHECK_CATEGORY_INVALID",
                "Every check category must use lowercase hyphen tokens.");
        if (checks.Any(
                check => check is null ||
                         !Enum.IsDefined(check.Outcome) ||
                         check.Outcome == BuildingValidationCheckOutcome.Unspecified))
            add(
                "REPORT_CHECK_OUTCOME_REQUIRED",
                "Every check outcome is required.");
        if (checks.Any(
                check => check is null ||
                         !IsText(check.Message, 1, 1000)))
            add(
                "REPORT_CHECK_MESSAGE_INVALID",
                "Every check message must contain 1 to 1000 trimmed characters.");
        if (checks.Where(static check => check is not null)
                .Select(static check => check.Code)
                .Distinct(StringComparer.Ordinal)
                .Count() != checks.Count)
            add("REPORT_CHECK_DUPLICATE", "Check codes must be unique.");
        // Codes must already appear in ordinal order. Because '_' (0x5F) sorts after letters, "AB"
        // must come before "A_B", and "B_X" followed by "A_Y" fails.
        if (!checks.Where(static check => check is not null)
                .Select(static check => check.Code)
                .SequenceEqual(
                    checks.Where(static check => check is not null)
                        .Select(static check => check.Code)
                        .OrderBy(static code => code, StringComparer.Ordinal),
                    StringComparer.Ordinal))
            add("REPORT_CHECK_ORDER_INVALID", "Checks must be sorted ordinally by code.");

        // Null entries match no outcome through the null-conditional, so they add to none of the
        // three tallies.
        var passed = checks.Count(
            static check => check?.Outcome == BuildingValidationCheckOutcome.Passed);
        var warnings = checks.Count(
            static check => check?.Outcome == BuildingValidationCheckOutcome.Warning);
        var failures = checks.Count(
            static check => check?.Outcome == BuildingValidationCheckOutcome.Failed);
        // A null summary is reported as a mismatch rather than under a separate code.
        if (summary is null ||
            summary.Passed != passed ||
            summary.Warnings != warnings ||
            summary.Failures != failures)
            add("REPORT_SUMMARY_MISMATCH", "summary counts must exactly match check outcomes.");
        // Only Approved and Rejected are tied to failure counts here. Any other decision value
        // passes these two rules regardless of outcomes.
        if (decision == BuildingValidationDecision.Approved && failures != 0)
            add(
                "REPORT_APPROVAL_WITH_FAILURES",
                "An Approved report cannot contain failed checks.");
        if (decision == BuildingValidationDecision.Rejected && failures == 0)
            add(
                "REPORT_REJECTION_WITHOUT_FAILURE",
                "A Rejected report must contain at least one failed check.");
    }

    /// <summary>
    /// ParseExact with "D" also accepts uppercase hex, but formatting with "D" yields lowercase. An
    /// uppercase GUID therefore fails the round-trip comparison.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    private static bool IsHash(string? value) => IsMatch(Sha256Pattern(), value);
    private static bool IsVersion(string? value) => IsMatch(SemanticVersionPattern(), value);
    /// <summary>
    /// Leading or trailing whitespace fails because Trim changes the string: " roof" is rejected.
    /// Length is counted in UTF-16 code units.
    /// </summary>
    private static bool IsText(string? value, int minimum, int maximum) =>
        value is not null &&
        value == value.Trim() &&
        value.Length >= minimum &&
        value.Length <= maximum;
    private static bool IsMatch(Regex regex, string? value) =>
        value is not null && regex.IsMatch(value);
    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
    private static bool IsPositiveFinite(double value) =>
        IsFinite(value) && value > 0d;
    private static bool IsNonNegativeFinite(double value) =>
        IsFinite(value) && value >= 0d;

    /// <summary>
    /// Lowercase alphanumeric tokens joined by single dots or hyphens: "tower-a.v2" passes, while
    /// "-a" and "a..b" fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant)] private static partial Regex BuildingIdPattern();
    /// <summary>
    /// Exactly three numeric parts with no leading zeros and no suffix: "1.2.0" passes, while
    /// "1.02.0" and "1.2.0-beta" fail.
    /// </summary>
    [GeneratedRegex("^(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)$", RegexOptions.CultureInvariant)] private static partial Regex SemanticVersionPattern();
    [GeneratedRegex("^[A-F0-9]{64}$", RegexOptions.CultureInvariant)] private static partial Regex Sha256Pattern();
    /// <summary>
    /// The first character must be an uppercase letter, and tokens are separated by single
    /// underscores: "ROOF_HEIGHT_2" passes, while "2_ROOF" and "ROOF__X" fail.
    /// </summary>
    [GeneratedRegex("^[A-Z][A-Z0-9]*(?:_[A-Z0-9]+)*$", RegexOptions.CultureInvariant)] private static partial Regex CheckCodePattern();
    [GeneratedRegex("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant)] private static partial Regex CategoryPattern();
}
