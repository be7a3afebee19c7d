using System.CommandLine;

namespace Valbera.CLI;

/// <summary>
/// One subcommand of lordaza. <see cref="CliParser"/> adds each command's <see cref="Command"/> under the
/// root and shows its <see cref="Examples"/> at the end of its help.
/// </summary>
public interface ICliCommand
{
    /// <summary>Builds the command, its options and its action on the host.</summary>
    Command Create(CliHost host);

    /// <summary>Copy-paste-runnable examples of the command.</summary>
    IReadOnlyList<string> Examples { get; }
}
