namespace Valbera.Integration;

/// <summary>
/// Names the quantity a skill's usage is billed by; names are upper case and the member order sets
/// the numeric values.
/// </summary>
public enum ConsumptionUnitTypes
{
    UNKNOWN,
    // Default unit, takes the number of files converted
    JOB,
    // Takes the number of files converted but not zip files
    CONVERSIONS,
    // Takes the number of job minutes a given skill works together with the job count
    JOB_MINUTES,
    // Takes the number of files being processed
    FILE_COUNT,
    // Takes the number of megabytes that is being processed
    FILE_SIZE_MB,
    // Takes the number or words being processed
    WORDS,
    // Takes the number of characters being processed
    CHARACTERS,
    // Takes the number of seconds
    SECONDS,
    // Takes the number of minutes
    MINUTES,
    // Takes the number of tokens
    TOKENS,
    // Takes the number of images being processed
    IMAGES
}
