namespace Genesis.Studio.Core;

/// <summary>How many saved structures are at each ending, with names for the next structure waiting at checking and importing.</summary>
public sealed record PipelineCounts(int Made, int WaitingToCheck, int Checked, int WaitingToImport, int InFramework, StudioBuildingLibrary.Entry? NextToCheck = null, StudioBuildingLibrary.Entry? NextToImport = null)
{
    /// <summary>True on a very first use of Studio, so the home screen does not show a wall of zeros as though it were a status report.</summary>
    public bool IsFirstVisit => Made == 0 && Checked == 0 && InFramework == 0;
}
