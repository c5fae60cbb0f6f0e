/*
 * Holds an action plan for display: an urgency with its text, a headline, and ordered steps that
 * each have a title and detail text.
 */
namespace DiskCheckTW.Core.Models;

/// <summary>The user-facing instruction produced from health and setup facts.</summary>
public sealed class ActionPlan
{
    public ActionUrgency Urgency { get; init; }
    public string UrgencyText { get; init; } = "";
    public string Headline { get; init; } = "";
    public IReadOnlyList<ActionStep> Steps { get; init; } = Array.Empty<ActionStep>();
}

public sealed class ActionStep
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
}
