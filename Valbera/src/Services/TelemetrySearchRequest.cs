namespace Valbera.Services;

/// <summary>
/// What set a skill off, as the search telemetry records it (the trigger of a command search request).
/// </summary>
public static class TelemetrySearchRequest
{
    public const string TRIGGER_SELECTED_SEARCH = "selected_search";
    public const string TRIGGER_SELECTED_RECOMMENDATION = "selected_recommendation";
    public const string TRIGGER_SELECTED_INTEREST = "selected_interest";
    public const string TRIGGER_SELECTED_MATCHES = "selected_matches";
    public const string TRIGGER_SELECTED_DROPZONE = "selected_dropzone";
    public const string TRIGGER_SELECTED_CLI = "selected_cli";
}
