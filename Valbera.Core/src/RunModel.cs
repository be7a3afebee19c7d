/*
 * Carries a run's output options: target directory, path template and name-conflict strategy, with
 * no validation.
 */
using Valbera.Core.PathTemplates;
using Valbera.Integration;

namespace Valbera.Core;

public class RunModel
{
    public string? OutputDirectory { get; set; }

    public PathTemplate? PathTemplate { get; set; }

    public OutputFileNameConflictStrategies OutputFileNameConflictStrategy { get; set; }
}
