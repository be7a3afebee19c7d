/*
 * Turns manifest XML accept-filter elements into a tree of IAcceptFilter objects, recursing
 * through Not, And, Or and Through so that each child element becomes its own filter.
 * GetAcceptedFileTypes builds one filter per element and keeps every known file-type key that at
 * least one of those filters accepts. The manifest id and resolver are passed unchanged to every
 * nested build.
 */
using System.Xml.Linq;
using Valbera.Core.Plugins.Manifests.AcceptFilters.Sets;
using Valbera.Integration.Meta;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.AcceptFilters;

public static class AcceptFilterFactory
{
    public static IAcceptFilter Build(XElement xElement, string manifestId, IThroughResolver throughResolver)
    {
        var elementName = xElement.Name.ToString();
        try
        {
            switch (elementName)
            {
                case "FileType":
                case "FileExtension":
                case "FileId":
                case "Id":
                    // Four element names map to the same filter, and the text is trimmed and
                    // lowercased, so " PDF " becomes "pdf".
                    return new FileTypeAcceptFilter(xElement.Value.Trim().ToLower());
                case "Tag":
                    return new TagAcceptFilter(xElement.Value.Trim().ToLower());
                case "Not":
                    // Single() throws unless Not has exactly one child element, and the catch
                    // below wraps that error.
                    return new NotAcceptFilter(Build(xElement.Elements().Single(), manifestId, throughResolver));
                case "And":
                    return new AndAcceptFilter(xElement.Elements().Select(e => Build(e, manifestId, throughResolver)).ToArray());
                case "Or":
                    return new OrAcceptFilter(xElement.Elements().Select(e => Build(e, manifestId, throughResolver)).ToArray());
                case "Through":
                    // FileTypeId is required and missing it throws, while Category falls back to
                    // "Convert".
                    return new ThroughAcceptFilter(
                        xElement.Elements().Select(e => Build(e, manifestId, throughResolver)).ToArray(),
                        xElement.AttributeValueOrThrow<string>("FileTypeId"),
                        xElement.AttributeValueOrDefault("Category", "Convert"),
                        throughResolver);
                case "Anything":
                    return new AnythingAcceptFilter();
                case "Set":
                    return new SetAcceptFilter(xElement.Value.Trim().ToLower(), manifestId, throughResolver);
                default:
                    throw new ArgumentException($"Invalid accept filter '{elementName}'.");
            }
        }
        catch (Exception e)
        {
            // Nested Build calls throw through this catch too, so an error two levels deep arrives
            // wrapped once per level, each time with the manifest id.
            throw new ArgumentException($"Invalid accept filter in {manifestId}.", e);
        }
    }

    /// <summary>
    /// Builds all of the accepted file types.
    /// </summary>
    public static HashSet<string> GetAcceptedFileTypes(IEnumerable<XElement> xFilters, string manifestId = null, IThroughResolver throughResolver = null)
    {
        var filters = xFilters.Select(e => Build(e, manifestId, throughResolver)).ToList();
        // An empty xFilters gives an empty set, because no filter exists to accept any key.
        return new HashSet<string>(FileTypes.List.Value.Keys.Where(e => filters.Any(f => f.Accepts(e))));
    }
}
