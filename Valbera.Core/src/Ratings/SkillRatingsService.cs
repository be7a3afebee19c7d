using System.Net.Http;
using System.Text;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Newtonsoft.Json;

namespace Valbera.Core.Ratings;

/// <summary>
/// Posts skill ratings. If the first post fails, it retries in the background after each delay in
/// turn.
/// </summary>
public class SkillRatingsService : ISkillRatingsService
{
    private readonly string _serviceUrl;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TimeSpan[] _retryDelays;

    // Resolves once any in-flight post completes, so callers (and tests) can wait on that background
    // work rather than polling for its side effects.
    public Task Pending { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// These give three retries after the first failure, spaced 30 s, 2 min and 10 min apart, which
    /// is about 12.5 minutes of waiting in all.
    /// </summary>
    public static readonly TimeSpan[] DefaultRetryDelays =
    [
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(10),
    ];

    public SkillRatingsService(string serviceUrl, IHttpClientFactory httpClientFactory, TimeSpan[] retryDelays = null)
    {
        _serviceUrl = StringUtils.CombineUri(serviceUrl, "ratings/v1");
        _httpClientFactory = httpClientFactory;
        // An empty array means no retries, so a failed rating is dropped at once.
        _retryDelays = retryDelays ?? DefaultRetryDelays;
    }

    public async Task PostSkillRating(SkillRating rating)
    {
        try
        {
            await SendAsync(rating).ConfigureAwait(false);
        }
        catch
        {
            // The rating carries the session Id and never contains file content, so it's safe to hold
            // in memory and retry in the background. Don't rethrow: this call is fire and forget, and
            // quitting the app shouldn't fail over a rating.
            Pending = RetryInBackground(rating);
        }
    }

    /// <summary>
    /// Each delay comes before its own attempt. The first success stops the loop, and the rating is
    /// dropped silently once every delay has been used.
    /// </summary>
    private async Task RetryInBackground(SkillRating rating)
    {
        foreach (var delay in _retryDelays)
        {
            await Task.Delay(delay).ConfigureAwait(false);
            try
            {
                await SendAsync(rating).ConfigureAwait(false);
                return;
            }
            catch
            {
                // Keep going until the attempts are spent, then drop the rating.
            }
        }
    }

    private async Task SendAsync(SkillRating rating)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _serviceUrl);
        var json = JsonConvert.SerializeObject(rating);
        using var requestContent = new StringContent(json, Encoding.UTF8, "application/json");
        request.Content = requestContent;
        var client = _httpClientFactory.CreateShort();
        // CancellationToken.None means background retries can't be cancelled. Only the status is
        // needed, so the read stops at the headers.
        using var _ = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None).ConfigureAwait(false);
        // A non-success status throws, which counts as a failed attempt and starts the retries.
        _.EnsureSuccessStatusCode();
    }
}
