/*
 * Models a building package validation report as immutable records and converts it to and from
 * JSON. The report nests the tool, decision, summary, measurements and a list of per-check
 * results, and the static helper reads and writes it with one shared options instance.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Genesis.BuildingContracts;

public sealed record BuildingValidationReport(
    int SchemaVersion,
    string ReportKind,
    string ReportId,
    string BuildingId,
    string PackageVersion,
    string PackageSha256,
    DateTimeOffset ValidatedAtUtc,
    BuildingValidationTool Validator,
    BuildingValidationDecision Decision,
    BuildingValidationSummary Summary,
    BuildingPackageMeasurements Measurements,
    IReadOnlyList<BuildingValidationCheck> Checks);

public sealed record BuildingValidationTool(string Product, string Version);

public sealed record BuildingValidationSummary(int Passed, int Warnings, int Failures);

public sealed record BuildingValidationCheck(
    string Code,
    string Category,
    BuildingValidationCheckOutcome Outcome,
    string Message);

public static class BuildingValidationReportJson
{
    public const string FileName = "validation-report.json";

    /// <summary>
    /// Created once and used by both methods, so reading and writing follow the same serializer
    /// settings.
    /// </summary>
    private static readonly JsonSerializerOptions Options = BuildingContractJsonOptions.Create();

    public static BuildingValidationReport Deserialize(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // The JSON text "null" deserializes to null, so it is turned into a JsonException instead
        // of returning null.
        return JsonSerializer.Deserialize<BuildingValidationReport>(json, Options)
            ?? throw new JsonException("Building validation report is null.");
    }

    public static string Serialize(BuildingValidationReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Appends a newline so the written text ends with a line break.
        return $"{JsonSerializer.Serialize(report, Options)}\n";
    }
}
