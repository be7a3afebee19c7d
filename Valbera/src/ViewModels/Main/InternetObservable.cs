/*
 * Reports whether the internet is reachable as a sequence of booleans. Subscribe starts a
 * background loop that sends HEAD requests to the hosts in Urls and pushes a value only when
 * reachability changes. After a success it waits 60 seconds before probing again, and after a
 * failure it waits 2 seconds. RefreshAsync runs one probe on demand and pushes the result to the
 * most recent subscriber. Disposing a subscription cancels its loop.
 */
using Avalonia.Media;
using System;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Valbera.Core.Plugins;
using Valbera.Integration;

namespace Valbera.ViewModels.Main;

public class InternetObservable : IObservable<bool>
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Holds only the latest subscriber, so RefreshAsync never reaches earlier ones.
    /// </summary>
    private IObserver<bool> _observer;

    public InternetObservable(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Hosts are tried in order and the first success ends the check, so one reachable host is
    /// enough. The start points it elsewhere (a server on this machine) when a setting says so.
    /// </summary>
    public static string[] Urls { get; set; } =
    {
        "https://www.google.com",
        "https://www.facebook.com",
        "https://www.microsoft.com"
    };

    /// <summary>
    /// A non-success status or any exception (timeout, name lookup, refused connection) moves on to
    /// the next host, so false means every host failed.
    /// </summary>
    private async Task<bool> HasInternetConnectionAsync()
    {
        var client = _httpClientFactory.CreateDefault();

        foreach (var url in Urls)
        {
            try
            {
                var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    public IDisposable Subscribe(IObserver<bool> observer)
    {
        _observer = observer;

        // Probes are frequent while offline so a restored connection is reported within about 2
        // seconds, and sparse while online.
        Func<bool, TimeSpan> delayStrategy = i => i ? TimeSpan.FromSeconds(60) : TimeSpan.FromSeconds(2);

        var cancellationTokenSource = new CancellationTokenSource();

        var task = Task.Run(async () =>
        {
            try
            {
                // Starting at false means an offline first probe pushes nothing, and only an
                // online result produces the first value.
                var previousState = false;

                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    var hasInternet = await HasInternetConnectionAsync();

                    if (hasInternet != previousState)
                    {
                        observer.OnNext(hasInternet);
                        previousState = hasInternet;
                    }

                    // The delay observes the token, so disposing throws a cancellation that the
                    // empty catch absorbs, which ends the loop.
                    await Task.Delay(delayStrategy(hasInternet), cancellationTokenSource.Token);
                }
            }
            catch
            {
            }
        }, cancellationTokenSource.Token);

        return new CancellationDisposable(cancellationTokenSource);
    }

    /// <summary>
    /// Pushes even when the value is unchanged, does nothing before any subscription, and leaves
    /// the loop's previous state untouched.
    /// </summary>
    public async Task RefreshAsync()
    {
        var hasInternet =  await HasInternetConnectionAsync();
        _observer?.OnNext(hasInternet);
    }
}
