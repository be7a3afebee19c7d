/*
 * Checks, for each refusal kind a server can name in X-Valbera-Error on a 401, which CliErrorCode
 * and exit code CliErrors.FromException gives for the ApiException that GetBillingUrlAsync throws.
 * Each case starts its own server on a free loopback port with a single billing route.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Valbera.CLI;
using Valbera.License.Client;

namespace Valbera.CLI.Account.Tests;

/// <summary>
/// Each kind of refusal the licence service sends (401 naming it in X-Valbera-Error), as LicenseService throws it
/// and CliErrors.FromException turns it into the command's error.
/// </summary>
public class ServiceRefusalTests
{
    /// <summary>
    /// Three spellings of not-found and REJECTED all map to ServiceError with exit 6. The two plan
    /// refusals share exit 4 under different codes.
    /// </summary>
    [Theory]
    [InlineData("SubscriptionRequired", CliErrorCode.PlanRequired, 4)]
    [InlineData("InsufficientCredits", CliErrorCode.NotEnoughCredits, 4)]
    [InlineData("CliAllowanceUsed", CliErrorCode.CliAllowanceUsed, 5)]
    [InlineData("NotFound", CliErrorCode.ServiceError, 6)]
    [InlineData("NOT_FOUND", CliErrorCode.ServiceError, 6)]
    [InlineData("REJECTED", CliErrorCode.ServiceError, 6)]
    [InlineData("ActivationNotFound", CliErrorCode.ServiceError, 6)]
    public async Task RefusalMapsToItsError(string kind, CliErrorCode code, int exitCode)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // await using stops and disposes this case's server when the method ends, so the cases
        // never share one.
        await using var server = builder.Build();
        server.MapPost("api/v2/billing", (HttpContext context) =>
        {
            context.Response.Headers["X-Valbera-Error"] = kind;
            return Results.Text("Refused.", statusCode: StatusCodes.Status401Unauthorized);
        });
        await server.StartAsync();
        // A plain HttpClient factory taken from a bare service collection, which is what
        // LicenseService's constructor takes.
        var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var license = new LicenseService("test-secret", server.Urls.First() + "/", factory);

        // The call must throw ApiException. The 401 body text is not checked.
        var e = await Assert.ThrowsAsync<ApiException>(() => license.GetBillingUrlAsync(Guid.NewGuid()));
        var error = CliErrors.FromException(e);

        Assert.Equal(code, error.Code);
        Assert.Equal(exitCode, error.ExitCode);
    }
}
