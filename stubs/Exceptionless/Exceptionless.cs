// Stand-in for the Exceptionless error reporting client (not served by any registry here).
// It reaches no server: a submitted exception is kept by the client and written to the trace log.
using System.Diagnostics;

namespace Exceptionless;

public static class ExceptionlessExtensions
{
    public static EventBuilder ToExceptionless(this Exception exception)
        => new(exception, ExceptionlessClient.Default);
}

public class EventBuilder
{
    private readonly ExceptionlessClient _client;

    internal EventBuilder(Exception exception, ExceptionlessClient client)
    {
        Exception = exception;
        _client = client;
    }

    public Exception Exception { get; }

    public void Submit() => _client.SubmitException(Exception);
}

public class ExceptionlessClient
{
    public static ExceptionlessClient Default { get; } = new();

    private readonly List<Exception> _submitted = new();

    /// <summary>
    /// The exceptions submitted so far, oldest first.
    /// </summary>
    public IReadOnlyList<Exception> Submitted
    {
        get
        {
            lock (_submitted)
            {
                return _submitted.ToArray();
            }
        }
    }

    internal void SubmitException(Exception exception)
    {
        lock (_submitted)
        {
            _submitted.Add(exception);
        }

        Trace.TraceError($"[Exceptionless stand-in] {exception}");
    }
}
