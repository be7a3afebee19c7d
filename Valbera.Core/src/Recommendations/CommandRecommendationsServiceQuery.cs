/*
 * Holds the parameters of a recommendations request and writes them as a URL-encoded query string:
 * client key, file types, converter and other counts, and language. The file type list is
 * normalized so that the same set of file types in any order gives the same string, which the
 * service uses as its cache key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Valbera.Core.Recommendations;

public partial class CommandRecommendationsService
{
    public class CommandRecommendationsQuery(string clientKey, int converters, int others, IEnumerable<string> fileTypes,
        string language = "en")
    {
        public string ClientKey { get; } = clientKey;
        public IEnumerable<string> FileTypes { get; } = fileTypes;
        public int Converters { get; } = converters;
        public int Others { get; } = others;
        public string Language { get; } = language;

        public string ToQueryString()
        {
            var nameValueCollection = HttpUtility.ParseQueryString(string.Empty);

            nameValueCollection["clientKey"] = ClientKey;
            // Null or empty ids become "*", and sorting makes order irrelevant: ["pdf", "docx"]
            // and ["docx", "pdf"] both give "docx,pdf", and the comma is then URL-encoded.
            nameValueCollection["fileTypes"] =
                string.Join(",", FileTypes.Select(e => string.IsNullOrEmpty(e) ? "*" : e).OrderBy(e => e));
            nameValueCollection["converters"] = Converters.ToString();
            nameValueCollection["others"] = Others.ToString();
            nameValueCollection["language"] = Language.ToString();

            return "?" + nameValueCollection;
        }
    }
}
