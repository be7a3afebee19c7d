namespace Valbera.Integration;

/// <summary>
/// Numeric values follow declaration order, so new states belong at the end to keep stored values
/// valid.
/// </summary>
public enum JobStates
{
    /// <summary>
    /// Job is queued for processing
    /// </summary>
    Waiting,
    /// <summary>
    /// Job has failed for some reason
    /// </summary>
    Failed,
    /// <summary>
    /// Job being executed
    /// </summary>
    InProgress,
    /// <summary>
    /// Job done
    /// </summary>
    Done,
    /// <summary>
    /// Job was not completed due to an error or user abort
    /// </summary>
    Aborted,
    /// <summary>
    /// Job conversion has been skipped
    /// </summary>
    Skipped,
    /// <summary>
    /// Job failed because of an error not related to user action or settings. This could mean the 
    /// file is not supported by the conversion engine. I.e an RTF with password protection
    /// </summary>
    FailedNotOurFault,
    /// <summary>
    /// Job failed while converting using the foreground process but using the fallback process succeeded.
    /// </summary>
    FailedWithFallback,
    /// <summary>
    /// Job is saving result to the queue.
    /// </summary>
    Saving,
    /// <summary>
    /// Job is credited.
    /// </summary>
    Credited,
    /// <summary>
    /// This conversion needs consumption units but the user doesn't have enough to complete it
    /// </summary>
    NotEnoughCredits,
    // Further states the callers use.
    NoOutputProduced,
    InsufficientCredits,
    Unassigned,
    Sent,
    Normal,
    Unknown,
    Queued,
    Pending,
    Paused,
    None,
    FailoverFailed,
    DoneWith,
    ConversionNotRequired,
    Running,
    Succeeded,
    Success,
    Completed,
    Cancelled,
    Error,
    WorkflowFailed
}
