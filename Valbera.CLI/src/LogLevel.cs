namespace Valbera.CLI;

/// <summary>
/// --loglevel: how much the conversion writes besides its result. The order matters: the levels up to
/// <see cref="information"/> write a line per finished job when there are no progress bars.
/// </summary>
public enum LogLevel
{
    /// <summary>Debug messages and the inputs with their file types as well.</summary>
    Verbose,

    /// <summary>Information, warnings and errors.</summary>
    Normal,

    /// <summary>The same messages as <see cref="Normal"/>.</summary>
    information,

    /// <summary>Errors only, no update check, and the job results as one line of XML on stdout.</summary>
    Headless
}
