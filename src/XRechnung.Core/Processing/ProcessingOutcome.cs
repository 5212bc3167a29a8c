using XRechnung.Core.FileOperations;
using XRechnung.Core.Validation;
using XRechnung.Core.XmlProcessing;

namespace XRechnung.Core.Processing;

/// <summary>Outcome of an embed pipeline run.</summary>
public sealed record ProcessingOutcome
{
    public required ProcessingStatus Status { get; init; }
    public required string OutputPath { get; init; }
    public long OutputSize { get; init; }
    public string? OutputSha256 { get; init; }
    public int NewAttachmentCount { get; init; }
    public int TotalEmbeddedCount { get; init; }
    public TimeSpan Duration { get; init; }
    public ValidationReport? Report { get; init; }
    public IntegrityResult? Integrity { get; init; }
    public bool ReadBackVerified { get; init; }
    public UserFacingError? Error { get; init; }
    /// <summary>
    /// Defaults to an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// A saved file with warnings and a skipped duplicate count as success too, so callers testing
    /// IsSuccess treat them as a completed run, not a failure.
    /// </summary>
    public bool IsSuccess => Status is ProcessingStatus.Success or ProcessingStatus.SuccessWithWarnings or ProcessingStatus.DuplicateSkipped;
}
