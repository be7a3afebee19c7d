/*
 * Settings handed to a run: a cancellation source, an int progress sink, a webhook URL and string
 * key-value environment settings.
 */
namespace Valbera.Integration
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public interface IRunArguments
    {
        CancellationTokenSource CancellationTokenSource { get; set; }

        IProgress<int> Progress { get; set; }

        string WebhookUrl { get; set; }

        Dictionary<string, string> EnvironmentSettings { get; set; }
    }
}
