/*
 * Builds the query string for an interests request, URL-encoding the client key; an empty key
 * still gives "?clientKey=".
 */
using System.Web;

namespace Valbera.Core.Recommendations;

public class CommandInterestsQuery(string clientKey)
{
    public string ClientKey { get; } = clientKey;

    public string ToQueryString()
    {
        var nameValueCollection = HttpUtility.ParseQueryString(string.Empty);

        nameValueCollection["clientKey"] = ClientKey;

        return "?" + nameValueCollection;
    }
}
