/*
 * Categories that telemetry events can be tagged with; Usage has the value 0.
 */
namespace Valbera.Core.Telemetry;

public enum TelemetryCategory
{
    Usage,
    Funnel,
    ApplicationLifecycle,
    Trace,
    Activation,
    App,
    Commercial,
    General,
    Information,
    Skill,
    User
}
