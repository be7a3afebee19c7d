/*
 * Starts its own ASP.NET Core server on a loopback port for each test, serving either the
 * library's licence routes or one route of the test's own. It then builds a LicenseService with a
 * fixed secret and an IHttpClientFactory. The tests check which ApiException type refusals and
 * mismatched replies become, and when ApiResponse.IsValid accepts a reply.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using StandInServer;
using Valbera.License.Client;

/// <summary>
/// LicenseService against servers on a free loopback port: the licence stand-in, or one route of the test's own.
/// </summary>
public class LicenseServiceTests
{
    /// <summary>
    /// The same secret goes to the client and to the direct IsValid check.
    /// </summary>
    private const string Secret = "test-secret";

    /// <summary>
    /// map registers routes before the server starts; callers dispose the returned server with
    /// await using.
    /// </summary>
    private static async Task<(WebApplication Server, LicenseService License)> StartAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        // A bare service collection, used only to obtain IHttpClientFactory.
        var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        // The base address is the server's chosen URL with a trailing slash.
        return (app, new LicenseService(Secret, app.Urls.First() + "/", factory));
    }

    [Fact]
    public async Task StandInRefusesVerifyAsRejectedActivation()
    {
        var (server, license) = await StartAsync(app => app.MapLicenseRoutes());
        await using var _ = server;

        var e = await Assert.ThrowsAsync<ApiException>(() => license.VerifyAsync(Guid.NewGuid(), "fingerprint", "agent", "machine", "client"));

        // A verify for an unknown activation comes back as status 401 with type NOT_FOUND, the
        // upper-case member, which is distinct from the NotFound member in the next test.
        Assert.Equal(ApiExceptionType.NOT_FOUND, e.Type);
        Assert.Equal(401, e.StatusCode);
    }

    [Fact]
    public async Task StandInRefusesRegisterAsKeyNotFound()
    {
        var (server, license) = await StartAsync(app => app.MapLicenseRoutes());
        await using var _ = server;

        var e = await Assert.ThrowsAsync<ApiException>(() => license.RegisterAsync(Guid.NewGuid(), "fingerprint", "agent", "machine", "client"));

        // Register with an unknown key yields the NotFound member.
        Assert.Equal(ApiExceptionType.NotFound, e.Type);
    }

    [Fact]
    public async Task ReplyForAnotherRequestIdIsRejected()
    {
        // Both ids in the reply are fresh random Guids, so neither can match the request the
        // client sent.
        var (server, license) = await StartAsync(app => app.MapPost("api/v2/unregister",
            () => Results.Json(new ApiResponse(Guid.NewGuid(), Guid.NewGuid()))));
        await using var _ = server;

        var e = await Assert.ThrowsAsync<ApiException>(() => license.UnregisterAsync(Guid.NewGuid()));

        // The client turns the mismatched reply into InvalidResponse rather than returning a
        // result.
        Assert.Equal(ApiExceptionType.InvalidResponse, e.Type);
    }

    [Fact]
    public void ResponseIsValidOnlyForItsOwnRequestId()
    {
        var requestId = Guid.NewGuid();
        // The second constructor argument is the request id that IsValid compares against.
        var response = new ApiResponse(Guid.NewGuid(), requestId);

        Assert.True(response.IsValid(requestId, Secret));
        // Same secret, different request id: not valid.
        Assert.False(response.IsValid(Guid.NewGuid(), Secret));
    }
}
