// Stand-in for the licence service (routes under api/v1, api/v2, api/v3/cli); it is not the real service.
// It always refuses: no activation is granted, no key registers, no product is offered, no credits.
// A refusal is a 401 whose X-Valbera-Error header names the error kind the client maps.
namespace StandInServer;

public static class LicenseRoutes
{
    private const string ErrorCodeHeader = "X-Valbera-Error";

    public static void MapLicenseRoutes(this IEndpointRouteBuilder app)
    {
        // The stand-in knows no activation, so every call about one finds none.
        Refuse(app, "api/v2/verify", "NOT_FOUND");
        Refuse(app, "api/v2/register", "NotFound");
        Refuse(app, "api/v2/create-registration", "REJECTED");
        Refuse(app, "api/v2/create-anonymous-registration", "REJECTED");
        Refuse(app, "api/v2/billing", "ActivationNotFound");
        Refuse(app, "api/v2/unregister", "ActivationNotFound");
        Refuse(app, "api/v2/register-email", "ActivationNotFound");
        Refuse(app, "api/v2/get-credit-balance", "ActivationNotFound");
        Refuse(app, "api/v2/get-solution-cost", "SubscriptionRequired");
        Refuse(app, "api/v2/create-skill-job-node", "ActivationNotFound");
        Refuse(app, "api/v2/report-skill-job-node", "ActivationNotFound");
        Refuse(app, "api/v3/cli/login", "NOT_FOUND");
        Refuse(app, "api/v3/cli/buy-code", "NOT_FOUND");

        // No product is on offer.
        app.MapGet("api/v1/products/subscriptions", () => Results.Json(new { products = Array.Empty<object>() }));
        app.MapGet("api/v1/products/credits", () => Results.Json(new { products = Array.Empty<object>() }));
    }

    private static void Refuse(IEndpointRouteBuilder app, string path, string errorCode)
    {
        app.MapPost(path, (HttpContext context) =>
        {
            context.Response.Headers[ErrorCodeHeader] = errorCode;
            return Results.Text($"Refused ({errorCode}): this is the licence service stand-in.", statusCode: StatusCodes.Status401Unauthorized);
        });
    }
}
