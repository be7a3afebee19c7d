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
    // Further names the callers use: the CLI's "none chosen" and the desktop app's own (the runner asks).
    Default,
    ValidDated,
    // Other names under which callers (the runner, recipes, the CLI) use the strategies above.
    Rename = AppendNumber,
    AddSequence = AppendNumber,
    ReplaceFilesWithSameName = Replace,
    Overwrite = Replace,
    DoNotReplace = Skip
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
