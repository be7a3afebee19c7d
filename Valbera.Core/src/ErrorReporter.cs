using Valbera.Core.Activations;
using Valbera.Core.Annotations;
using Valbera.Integration.Exceptions;
using Valbera.Utils;
using Sentry;

namespace Valbera.Core;

/// <summary>
/// Reports errors to Sentry and writes them to the local diagnostic log,
/// configured from <see cref="Valbera.Core.Properties.Resources"/>.
///
/// Initialise once at client startup:
///
///     ErrorReporter.Start();
///
/// Set the context that every later report carries:
///
///     ErrorReporter.AttachActivationService(activationService);
///     ErrorReporter.SetContext("ClientName", CoreUtils.GetClientName());
///
/// Construct the report where the error is handled, not where it is thrown:
///
///     exception.Report().Tag("source", "Nexar").Submit();
///
/// Exceptions carry what only the raise site knows by describing themselves --
/// see <see cref="IDescribesItsReport"/>.
/// </summary>
public static class ErrorReporter
{
    // Set to 1 to send reports from a Debug build and to keep a test account's reports.
    public const string ReportErrorsVariable = "VALBERA_REPORT_ERRORS";

    /// <summary>
    /// Whether reports are sent: always from a Release build, from a Debug build
    /// only when opted in.
    /// </summary>
    internal static bool Sends(bool isDebug, string reportErrors) => !isDebug || OptedIn(reportErrors);

    /// <summary>Whether an event is dropped before sending: a test account's, unless
    /// opted in.</summary>
    internal static bool Drops(string reportErrors) => !OptedIn(reportErrors) && IsTestCustomer();

    /// <summary>
    /// Only "1" opts in, after trimming. "true" and "yes" do not.
    /// </summary>
    private static bool OptedIn(string reportErrors) => reportErrors?.Trim() == "1";

    /// Whether the current activation belongs to a test account.
    internal static bool IsTestCustomer()
    {
        // A failure reading the activation counts as not a test account, so reports still go out.
        try { return _activationService?.Current?.IsTest == true; }
        catch (Exception) { return false; }
    }

    internal static void UseActivationServiceForTests(IActivationService activationService)
        => _activationService = activationService;

    /// <summary>
    /// Starts an explicit error-construction chain. Nothing is reported until
    /// <see cref="ErrorReport.Submit"/> is called.
    ///
    ///     exception.Report().Tag("source", "Nexar").Submit();
    /// </summary>
    [MustUseReturnValue("Nothing is reported until Submit() is called.")]
    public static ErrorReport Report(this Exception exception) => new(exception);

    private static IActivationService _activationService;
    private static Action<Exception> _onReported;

    /// <summary>
    /// Routes every report to <paramref name="onReported"/> as well as Sentry.
    /// </summary>
    public static IDisposable Start(
        IActivationService activationService = null,
        Action<Exception> onReported = null,
        string hostName = "app",
        bool useDiskCache = true)
    {
        _activationService = activationService;
        _onReported = onReported;
        // The client key is the Sentry user on every report. Reading it may create the key file.
        var clientKey = CoreUtils.ClientKey.Value;
        var isDebug = CoreUtils.IsDebugMode();

        // Asks for the local app data folder with Create so that it exists. A failure is ignored
        // so startup continues.
        try { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create); }
        catch (Exception) { }

        var disposable = SentrySdk.Init(o =>
        {
            // Without the DSN nothing is sent.
            var reportErrors = System.Environment.GetEnvironmentVariable(ReportErrorsVariable);
            // The variable is read once, at Start. Later changes neither enable sending nor stop
            // dropping.
            o.Dsn = Sends(isDebug, reportErrors) ? Properties.Resources.SentryDsn : string.Empty;

            // A test account's events are dropped unless opted in.
            o.SetBeforeSend(e => Drops(reportErrors) ? null : e);
            // Null when the assembly carries no version.
            o.Release = CoreUtils.GetApplicationVersion()?.ToString();
            o.Environment = isDebug ? "development" : "production";

            // The SDK installs no global exception hooks; see CatchUnhandled.
            o.DisableAppDomainUnhandledExceptionCapture();
            o.DisableUnobservedTaskExceptionCapture();

            // Global mode keeps one scope for the whole process, so the tags set below apply on
            // every thread.
            o.IsGlobalModeEnabled = true;

            // The only user identity sent is the client key set below.
            o.SendDefaultPii = false;

            // The offline queue, per host, under the user's app data.
            o.CacheDirectoryPath = useDiskCache ? ResolveCacheDirectory(hostName) : null;

            // Zero: Init doesn't wait to flush reports cached by an earlier run, so startup isn't
            // delayed.
            o.InitCacheFlushTimeout = TimeSpan.Zero;
            o.AutoSessionTracking = false;
        });

        // These tags and extras hold for every report after Start.
        SentrySdk.ConfigureScope(scope =>
        {
            // The client key, not a person, is the Sentry user.
            scope.User = new SentryUser { Id = clientKey };
            scope.SetTag("platform", CoreUtils.GetPlatform());
            scope.SetTag("machine_architecture", CoreUtils.GetMachineArchitecture());
            scope.SetTag("debug", isDebug ? "true" : "false");
            scope.SetExtra("ClientKey", clientKey);
            scope.SetExtra("ClientName", CoreUtils.GetClientName());
            scope.SetExtra("IsDebugMode", isDebug);
        });

        // Disposing the returned handle closes the SDK.
        return disposable;
    }

    /// <summary>
    /// Sets the activation service whose details are attached to later reports.
    /// </summary>
    public static void AttachActivationService(IActivationService activationService)
        => _activationService = activationService;

    /// <summary>
    /// Sets a value attached to every report from the Sentry event context.
    /// </summary>
    public static void SetContext(string key, object value)
    {
        SentrySdk.ConfigureScope(scope => scope.SetExtra(key, value));
    }

    /// <summary>
    /// Records a breadcrumb attached to reports sent after it.
    /// </summary>
    public static void Breadcrumb(string message, string category, IDictionary<string, string> data = null)
    {
        SentrySdk.AddBreadcrumb(message: message, category: category, level: BreadcrumbLevel.Info, data: data);
    }

    /// <summary>
    /// Hooks process-level exception sources. The optional callback receives each
    /// exception before it is reported.
    /// </summary>
    public static void CatchUnhandled(Action<Exception, string> onUnhandled = null)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // An ExceptionObject that isn't an Exception is ignored, not reported.
            if (e.ExceptionObject is not Exception exception)
            {
                return;
            }

            // The callback sees the exception before Sentry does.
            onUnhandled?.Invoke(exception, "AppDomain.CurrentDomain.UnhandledException");
            exception.Report().Fatal().Tag("source", "UnhandledExceptions").Submit();
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            if (IsBenignUnhandledException(e.Exception))
            {
                // Benign ones are marked observed and are neither passed to the callback nor
                // reported.
                e.SetObserved();
                return;
            }

            onUnhandled?.Invoke(e.Exception, "TaskScheduler.UnobservedTaskException");
            e.Exception.Report().Fatal().Tag("source", "UnobservedTaskException").Submit();
        };
    }

    /// <summary>
    /// True for cancellations, and for the error an HTTP client raises when a
    /// redirect response has no body to read.
    /// </summary>
    public static bool IsBenignUnhandledException(Exception exception)
    {
        bool IsBenign(Exception e, int depth)
        {
            // Depth 20 bounds the walk over inner exceptions.
            if (e == null || depth >= 20)
            {
                return false;
            }

            if (e is OperationCanceledException)
            {
                return true;
            }

            // Matched by exact message text, so a reworded message is no longer benign.
            if (e.Message == "Response body is unavailable for redirect responses")
            {
                return true;
            }

            if (e is AggregateException aggregate)
            {
                // One benign inner exception makes the whole aggregate benign.
                foreach (var inner in aggregate.InnerExceptions)
                {
                    if (IsBenign(inner, depth + 1))
                    {
                        return true;
                    }
                }
            }

            // An aggregate with no benign member still checks its InnerException, which is its
            // first member.
            return IsBenign(e.InnerException, depth + 1);
        }

        try
        {
            // A getter that throws during the walk counts as not benign.
            return IsBenign(exception, 0);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // -- Event enrichment ------------------------------------------------------
    //
    // Runs once per report sent.

    internal static void Enrich(Scope scope, Exception exception)
    {
        try
        {
            var activation = _activationService?.Current;
            if (activation != null)
            {
                // Identifies the activation, NOT a person, so it is an extra rather
                // than the Sentry user.
                scope.SetExtra("ActivationId", activation.ActivationId);
            }

            var fingerprint = _activationService?.FingerPrint;
            if (!string.IsNullOrEmpty(fingerprint))
            {
                scope.SetExtra("FingerPrint", fingerprint);
            }
        }
        catch (Exception)
        {
            // Context is best-effort; never fail a report over it.
        }

        try
        {
            // Runs only for reports sent to Sentry. Unsent network errors reach the callback
            // through LogLocally instead.
            _onReported?.Invoke(exception);
        }
        catch (Exception)
        {
            // Logging is best-effort; never fail a report over it.
        }
    }

    /// Reports that are not sent to Sentry still reach the local log through here.
    internal static void LogLocally(Exception exception)
    {
        try
        {
            _onReported?.Invoke(exception);
        }
        catch (Exception)
        {
            // Logging is best-effort; never fail a report over it.
        }
    }

    /// The offline queue's folder for a host, under the user's app data; null if it
    /// can't be made.
    private static string ResolveCacheDirectory(string hostName)
    {
        try
        {
            // A blank host falls back to "app". Invalid file-name characters become '_', so "a/b"
            // maps to "a_b".
            var host = string.IsNullOrWhiteSpace(hostName) ? "app" : hostName;
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                host = host.Replace(invalid, '_');
            }
            var path = Path.Combine(CoreUtils.GetUserAppDataPath(), "error-cache", host);
            Directory.CreateDirectory(path);
            return path;
        }
        catch (Exception)
        {
            // Null turns the disk cache off rather than failing Start.
            return null;
        }
    }
}

/// <summary>
/// An explicit error report under construction. Obtain one with
/// <see cref="ErrorReporter.Report"/> and finish it with a level modifier
/// (e.g. <see cref="Fatal()"/>) and then <see cref="Submit()"/>:
///
///     exception.Report().Tag("source", "Nexar").Submit();
/// </summary>
/// <remarks>
/// An object apiece: errors are reported a handful at a time.
/// </remarks>
public class ErrorReport
{
    private readonly Exception _exception;
    /// <summary>
    /// Lists, not dictionaries: repeated names are all applied in order, so the last one set wins.
    /// </summary>
    private readonly List<(string Name, object Value)> _extras = new();
    private readonly List<(string Key, string Value)> _tags = new();
    private string[] _fingerprint;
    private SentryLevel? _level;

    internal ErrorReport(Exception exception) => _exception = exception;

    /// <summary>
    /// Adds an extra. Chainable.
    /// </summary>
    [MustUseReturnValue("Nothing is reported until Submit() is called.")]
    public ErrorReport With(object value, string name)
    {
        _extras.Add((name, value));
        return this;
    }

    /// <summary>
    /// Tags the report. Chainable.
    /// </summary>
    [MustUseReturnValue("Nothing is reported until Submit() is called.")]
    public ErrorReport Tag(string key, string value)
    {
        _tags.Add((key, value));
        return this;
    }

    /// <summary>
    /// Reports at <see cref="SentryLevel.Fatal"/>.
    /// </summary>
    [MustUseReturnValue("Nothing is reported until Submit() is called.")]
    public ErrorReport Fatal()
    {
        _level = SentryLevel.Fatal;
        return this;
    }

    /// <summary>
    /// Overrides grouping: Sentry groups by the stack trace the exception
    /// carries, and the same exception type reached from two different sources
    /// shares that trace. Give each site its own parts and those sites group
    /// apart. Chainable.
    /// </summary>
    [MustUseReturnValue("Nothing is reported until Submit() is called.")]
    public ErrorReport Fingerprint(params string[] parts)
    {
        _fingerprint = parts;
        return this;
    }

    /// <summary>
    /// Sends the report, with any context attached by
    /// <see cref="ErrorReporter.AttachActivationService"/> and by the client's
    /// enrichment callback.
    /// </summary>
    public void Submit()
    {
        // Disk-full errors are neither sent nor logged locally.
        if (!ShouldSend(_exception))
        {
            return;
        }

        // Transient network errors are written to the local diagnostic log only.
        if (NetworkErrors.IsTransientNetworkError(_exception, default))
        {
            ErrorReporter.LogLocally(_exception);
            return;
        }

        // Answered by the exception itself, off whatever state it carries.
        var described = new ErrorReport(_exception);
        // The exception writes into a separate report so the caller's choices can be layered over
        // it below.
        if (_exception is IDescribesItsReport writer)
        {
            // A failing Describe doesn't stop the report. Whatever it added before throwing is
            // kept.
            try { writer.Describe(described); } catch (Exception) { }
        }

        SentrySdk.CaptureException(_exception, scope =>
        {
            // The report's own level wins; the exception's choice rides second; both
            // unset reads as error.
            scope.Level = this._level ?? described._level ?? SentryLevel.Error;

            // Order sets precedence: the exception's extras, then Details, then the caller's. A
            // caller's extra with the same name overwrites.
            foreach (var (name, value) in described._extras)
            {
                scope.SetExtra(name, value);
            }

            if (SkillDetails(_exception) is { } details)
            {
                scope.SetExtra("Details", details);
            }

            foreach (var (name, value) in _extras)
            {
                scope.SetExtra(name, value);
            }

            // Caller tags are applied after the exception's, so the caller wins on a shared key.
            foreach (var (key, value) in described._tags)
            {
                scope.SetTag(key, value);
            }

            foreach (var (key, value) in _tags)
            {
                scope.SetTag(key, value);
            }

            // A caller's empty fingerprint still takes precedence over the exception's, yet sets
            // nothing, so default grouping applies.
            var fingerprint = _fingerprint ?? described._fingerprint;
            if (fingerprint is { Length: > 0 })
            {
                scope.SetFingerprint(fingerprint);
            }

            // Enrichment runs last, so its activation extras overwrite any same-named ones set
            // above.
            ErrorReporter.Enrich(scope, _exception);
        });
    }

    /// <summary>
    /// A disk that is out of space is not reported. Everything else is.
    /// </summary>
    internal static bool ShouldSend(Exception exception) => !Utils.DiskFull.IsDiskFull(exception);

    private const int MaxDetailsLength = 4000;

    /// <summary>
    /// The details of the first SkillException in the chain, with blank lines
    /// dropped and folders cleaned from each line.
    /// </summary>
    internal static string SkillDetails(Exception exception)
    {
        const int maxDepth = 20;
        var depth = 0;
        // Checks at most 20 exceptions down the chain.
        for (var current = exception; current != null && depth++ < maxDepth; current = current.InnerException)
        {
            // A SkillException with blank details is skipped, and the walk goes deeper.
            if (current is not SkillException { Details: { } details } skill || string.IsNullOrWhiteSpace(details))
            {
                continue;
            }

            // Windows line ends are normalised before splitting.
            var lines = details.Replace("\r\n", "\n").Split('\n')
                .Select(line => line.TrimEnd())
                .Where(line => line.Length > 0)
                .Select(line => Valbera.Integration.Exceptions.ErrorLines.CleanFolders(line, skill.FilePath));
            var joined = string.Join("\n", lines);
            // Cut to 3999 characters plus "…", so 5000 characters in give 4000 out.
            return joined.Length > MaxDetailsLength ? joined.Substring(0, MaxDetailsLength - 1) + "…" : joined;
        }

        return null;
    }
}
