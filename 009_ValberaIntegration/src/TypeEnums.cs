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
    Replace,
    // Further names the callers use.
    Default,
    Overwrite,
    ValidDated,
    ReplaceFilesWithSameName,
    Rename,
    DoNotReplace,
    AddSequence
}

public enum SkillType
{
    Converter,
    Exporter,
    // Further kinds the callers use.
    Unknown,
    Convert,
    Library,
    Script,
    Constrained,
    Unconstrained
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

    /// <summary>
    /// Nothing of its own to display: the same as the default, OutputFiles.
    /// </summary>
    None = OutputFiles,

    Label = OutputLabel,

    /// <summary>
    /// The label is shown as a message.
    /// </summary>
    Message = 2,
}
