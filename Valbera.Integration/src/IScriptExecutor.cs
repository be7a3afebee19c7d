using System.Reflection;

namespace Valbera.Integration;

/// <summary>
/// Script runner using Roslyn
/// </summary>
public interface IScriptExecutor
{
    /// <summary>
    /// Run a script that returns a value.
    /// </summary>
    /// <param name="globals">Pass any object to allow script access</param>
    Task<T?> Execute<T>(string script,
        CancellationToken ct,
        object? globals = null,
        string[]? imports = null,
        Assembly[]? references = null,
        string[]? uses = null);

    /// <summary>
    /// Run a script
    /// </summary>
    /// <param name="globals">Pass any object to allow script access</param>
    Task Execute(
        string script,
        CancellationToken ct,
        object? globals = null,
        string[]? imports = null,
        Assembly[]? references = null,
        string[]? uses = null);
}
