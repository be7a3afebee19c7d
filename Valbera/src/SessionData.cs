/*
 * Holds per-session counters and last-run details, registered by Registry as one shared instance.
 * Counters change only through the methods, one step at a time.
 */
using System;

namespace Valbera;

public class SessionData
{
    public string? LastCommand { get; set; }
    public int ExecutedSearches { get; private set; }
    public int ExecutedSkills { get; private set; }
    public int SucceededSkills { get; private set; }
    /// <summary>Session id of the last recipe run in this session (if any).</summary>
    public Guid? LastRunSessionId { get; private set; }

    public void IncrExecutedSearches()
    {
        ExecutedSearches += 1;
    }

    public void IncrExecutedSkills()
    {
        ExecutedSkills += 1;
    }

    /// <summary>
    /// The session id is stored for failed runs too. Only SucceededSkills depends on the outcome,
    /// and ExecutedSkills is left unchanged.
    /// </summary>
    public void RecordRunResult(Guid sessionId, bool succeeded)
    {
        LastRunSessionId = sessionId;
        if (succeeded)
        {
            SucceededSkills += 1;
        }
    }
}
