using System.ComponentModel;

namespace Valbera.Integration;

/// <summary>
/// Description gives the label shown to the user for each strategy.
/// </summary>
public enum OutputFileNameConflictStrategies
{
    [Description("Add Number")]
    AppendNumber,
    [Description("Warn")]
    Warn,
    [Description("Skip")]
    Skip,
    [Description("Replace")]
    Replace
}

public enum SkillType
{
    Converter,
    Exporter
}

/// <summary>
/// Explicit values fix what gets stored; OutputFiles, which is 0, is the default.
/// </summary>
public enum OutputDisplayTypes
{
    /// <summary>
    /// Defaults to output path / display
    /// </summary>
    OutputFiles = 0,

    OutputLabel = 1,
}
