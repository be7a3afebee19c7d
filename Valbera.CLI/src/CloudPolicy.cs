namespace Valbera.CLI;

/// <summary>--cloud: whether a skill that runs on Valbera's servers may get the files.</summary>
public enum CloudPolicy
{
    /// <summary>Every file stays on this computer; cloud skills are refused.</summary>
    Disallowed,

    /// <summary>A cloud skill runs when no local one does the job.</summary>
    Allowed,

    /// <summary>The cloud skill is preferred, and online processing is on.</summary>
    Forced
}
