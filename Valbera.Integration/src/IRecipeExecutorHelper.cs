/*
 * Runs a command and subcommand over input paths asynchronously, with optional parameters and
 * output location, returning an array of job results.
 */
namespace Valbera.Integration;

public interface IRecipeExecutorHelper
{
    Task<IJobResult[]> ExecuteCommandAsync(string command,
        string subcommand,
        string[] inputPaths,
        CancellationTokenSource cts,
        Dictionary<string, object>? parameters = null,
        string? outputDirectory = null,
        string? outputPathTemplate = null);
}
