/*
 * Converts validation checks and reported issues into display items, each carrying a StatusKind
 * that decides how it is styled. Check statuses and issue severities are mapped separately to
 * these kinds.
 */
using XRechnung.Core.Common;
using XRechnung.Core.Validation;
using XRechnung.Suite.Presentation;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Darstellung eines einzelnen Prüfpunkts.</summary>
public sealed class CheckItemViewModel(
    string title,
    StatusKind status,
    string summary,
    IReadOnlyList<string>? details = null)
{
    public string Title { get; } = title;
    public StatusKind Status { get; } = status;
    public string Summary { get; } = summary;
    /// <summary>
    /// Missing details become an empty list, so HasDetails is false and the UI never sees null.
    /// </summary>
    public IReadOnlyList<string> Details { get; } = details ?? [];
    public bool HasDetails => Details.Count > 0;

    /// <summary>
    /// A check that was not run is shown as information. Any unlisted status is shown as neutral.
    /// </summary>
    public static StatusKind FromCheckStatus(CheckStatus status) => status switch
    {
        CheckStatus.Passed => StatusKind.Success,
        CheckStatus.Warning => StatusKind.Warning,
        CheckStatus.Failed => StatusKind.Error,
        CheckStatus.NotRun => StatusKind.Information,
        _ => StatusKind.Neutral,
    };

    public static CheckItemViewModel FromCheck(ValidationCheck check)
        => new(check.Title, FromCheckStatus(check.Status), check.Summary, check.Details);
}

/// <summary>Darstellung einer Meldung.</summary>
public sealed class IssueViewModel
{
    public IssueViewModel(Issue issue)
    {
        Message = issue.Message;
        Code = issue.Code;
        Details = issue.Details;
        // Unlisted severities fall back to Information, the same as Info.
        Status = issue.Severity switch
        {
            IssueSeverity.Info => StatusKind.Information,
            IssueSeverity.Warning => StatusKind.Warning,
            IssueSeverity.Error => StatusKind.Error,
            _ => StatusKind.Information,
        };
    }

    public string Message { get; }
    public string? Code { get; }
    public string? Details { get; }
    public StatusKind Status { get; }
}
