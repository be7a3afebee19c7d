/*
 * Asks a remote recipe service to turn a free-text prompt into a Recipe. ParseAsync sends a GET
 * whose query carries the prompt, the file type ids and client details, then reads the XML reply.
 * If the reply reports an error, it throws that error as a RecipeParserServiceException. Otherwise
 * it builds a Recipe from the Recipe element and stamps it with the reply's LogId.
 */
using System.Net.Http;
using System.Web;
using System.Xml.Linq;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.Utils;

namespace Valbera.Core.Recipes;

public class RecipeParserService : IRecipeParserService
{
    private readonly string _serviceUrl;
    private readonly IHttpClientFactory _httpClientFactory;

    public RecipeParserService(string serviceUrl, IHttpClientFactory httpClientFactory)
    {
        _serviceUrl = StringUtils.CombineUri(serviceUrl, "recipe/v1/parse");
        _httpClientFactory = httpClientFactory;
    }

    public async Task<Recipe> ParseAsync(string prompt, string[] fileTypeIds, Guid activationId, CancellationToken ct)
    {
        try
        {
            var client = _httpClientFactory.CreateDefault();
            var fileTypeIdsQuery = String.Join(";", fileTypeIds);
            // The file type ids are joined with ';' before encoding, so ["pdf","docx"] travels as
            // the single encoded value "pdf;docx", while the prompt is encoded on its own.
            var requestUri = $"{_serviceUrl}?prompt={HttpUtility.UrlEncode(prompt)}&fileTypeIds={HttpUtility.UrlEncode(fileTypeIdsQuery)}&clientVersion={CoreUtils.GetApplicationVersion()}&platform={CoreUtils.GetPlatform()}&activationId={activationId}&debug={CoreUtils.IsDebugMode()}";
            var response = await client.GetAsync(requestUri, ct);
            var responseContentString = await response.Content.ReadAsStringAsync(ct);
            if (NetworkErrors.IsHtmlPage(response.Content.Headers.ContentType?.MediaType, responseContentString))
            {
                // A proxy or sign-in page answered rather than the recipe service's XML.
                throw new NetworkException(null, NetworkErrors.HostOf(requestUri), "A proxy or sign-in page answered instead of Valbera's servers. Sign in to your network or check your proxy settings, then try again.");
            }
            var responseXDoc = XDocument.Parse(responseContentString);
            // LogId is read before the error check so that both the error and the success path
            // carry it; a reply without a LogId element fails here and surfaces as the wrapped
            // generic exception below.
            var logId = responseXDoc.Root.Element("LogId").Value;
            var xError = responseXDoc.Root.Element("Error");
            if (xError != null)
            {
                var typeString = xError.Attribute("Type")?.Value;
                var command = xError.Attribute("Command")?.Value;
                var outputFileTypeId = xError.Attribute("OutputFileTypeId")?.Value;
                // Options arrive as one ';'-separated attribute, so "a;b" gives two entries, and a
                // missing attribute leaves options null.
                var options = xError.Attribute("Options")?.Value.Split(';').ToArray();
                var errorPrompt = xError.Attribute("Prompt")?.Value;
                throw new RecipeParserServiceException(xError.Value, logId, typeString, command, errorPrompt, outputFileTypeId, options);
            }
            var result = new Recipe(responseXDoc.Root.Element("Recipe"))
            {
                RecipeParserServiceLogId = logId
            };
            return result;
        }
        catch (RecipeParserServiceException)
        {
            // Service-reported and network errors pass through unchanged so callers can tell them
            // apart; anything else, such as malformed XML or a cancelled request, is wrapped in
            // the generic exception below.
            throw;
        }
        catch (NetworkException)
        {
            throw;
        }
        catch (Exception e)
        {
            throw new Exception("Failed to access recipe service. Please try again.", e);
        }
    }
}
