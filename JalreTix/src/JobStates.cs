/*
 * Job state codes: Unknown is minus one, the other states run from zero through ten.
 */
namespace JalreTix;

public enum JobStates
{
    Unknown = -1,
    Waiting = 0,
    Failed = 1,
    InProgress = 2,
    Done = 3,
    Aborted = 4,
    Skipped = 5,
    FailedNotOurFault = 6,
    FailedWithFallback = 7,
    Saving = 8,
    Credited = 9,
    NotEnoughCredits = 10
}
