/*
 * Turns three kinds of search activity into telemetry events on the injected service. Each method
 * sends one named event in the Usage category with a dictionary of string properties, and the
 * methods need no particular order of calls.
 */
using System.Collections.Generic;
using Valbera.Core.Telemetry;

namespace Valbera.Services;

/// <summary>
/// Records searches, what triggered a skill and searches given up on, as telemetry events.
/// </summary>
public class TelemetrySearchRecorder
{
    private readonly ITelemetryService _telemetryService;

    public TelemetrySearchRecorder(ITelemetryService telemetryService)
    {
        _telemetryService = telemetryService;
    }

    /// <summary>
    /// Null strings are sent as empty strings. The count is formatted with the invariant culture,
    /// so 1234 is sent as "1234" in every locale.
    /// </summary>
    public void Log(string searchString, int resultCount, string fileTypeIds) =>
        _telemetryService.TrackEvent("search", TelemetryCategory.Usage, new Dictionary<string, string>
        {
            ["search"] = searchString ?? "",
            ["results"] = resultCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["file_types"] = fileTypeIds ?? ""
        });

    public void Trigger(string triggerType, string command, string fileTypeIds) =>
        _telemetryService.TrackEvent("search_trigger", TelemetryCategory.Usage, new Dictionary<string, string>
        {
            ["trigger"] = triggerType ?? "",
            ["command"] = command ?? "",
            ["file_types"] = fileTypeIds ?? ""
        });

    /// <summary>
    /// Only the reason is sent: no command and no file types.
    /// </summary>
    public void TriggerAborted(string reason) =>
        _telemetryService.TrackEvent("search_trigger_aborted", TelemetryCategory.Usage, new Dictionary<string, string>
        {
            ["reason"] = reason ?? ""
        });
}
