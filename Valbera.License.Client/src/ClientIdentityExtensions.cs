namespace Valbera.License.Client;

public static class ClientIdentityExtensions
{
    /// <summary>
    /// Stamps the request with the client's identity; a null identity leaves the request as it is.
    /// Returns the same request so it can follow an object initializer.
    /// </summary>
    public static T WithIdentity<T>(this T request, ClientIdentity? identity) where T : IHasClientIdentity
    {
        if (identity == null)
            return request;

        request.Surface = identity.Surface;
        request.Channel = identity.Channel;
        request.Agent = identity.Agent;
        request.AgentSource = identity.AgentSource;
        return request;
    }
}
