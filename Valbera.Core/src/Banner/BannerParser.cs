/*
 * Turns an XML response string into a Banner, or null when anything in that string cannot be
 * parsed. The root supplies the ViewId as a Guid and an optional Align that defaults to "Center".
 * Each child element is passed to ParseElement, which chooses a text, call-to-action or rating
 * parser by the element's name. Elements with unrecognised names come back null and are filtered
 * out. Because exceptions are caught only in Parse, one bad child discards the whole banner.
 */
using Valbera.Utils;
using System.Xml.Linq;

namespace Valbera.Core.Banner;

internal static class BannerParser
{
    internal static Banner? Parse(string response)
    {
        try
        {
            var root = XDocument.Parse(response).Root!;

            var banner = new Banner
            {
                ViewId = new Guid(root.AttributeValueOrThrow<string>("ViewId")),
                Align = root.AttributeValueOrDefault("Align", "Center"),
                Elements = root.Elements().Select(ParseElement).Where(e => e != null).ToArray()!,
            };

            return banner;
        }
        catch (Exception)
        {
            // Malformed XML, a ViewId that is not a valid Guid, or a throw from any child parser
            // all end up here.
            return null;
        }
    }

    private static IBannerElement? ParseElement(XElement element)
    {
        // Matching ignores case, so <CTA> and <cta> both reach ParseCta. A namespaced name
        // stringifies as "{ns}local" and matches none of these.
        return element.Name.ToString().ToLower() switch
        {
            "text" => ParseText(element),
            "cta" => ParseCta(element),
            "rating" => ParseRating(element),
            _ => null
        };
    }

    private static IBannerElement ParseRating(XElement element)
    {
        return new BannerRating
        {
            Uri = element.AttributeValueOrThrow<string>("Uri"),
            ToolTip1 = element.AttributeValueOrDefault<string>("ToolTip1"),
            ToolTip2 = element.AttributeValueOrDefault<string>("ToolTip2"),
            ToolTip3 = element.AttributeValueOrDefault<string>("ToolTip3"),
            ToolTip4 = element.AttributeValueOrDefault<string>("ToolTip4"),
            ToolTip5 = element.AttributeValueOrDefault<string>("ToolTip5"),
            Thanks = element.AttributeValueOrDefault<string>("Thanks"),
            OpenWebpage = element.AttributeValueOrDefault("OpenWebPage", true)
        };
    }

    private static IBannerElement ParseCta(XElement element)
    {
        return new BannerCta
        {
            Label = element.AttributeValueOrThrow<string>("Label"),
            Uri = element.AttributeValueOrThrow<string>("Uri"),
            Thanks = element.AttributeValueOrDefault<string>("Thanks")
        };
    }

    private static IBannerElement ParseText(XElement element)
    {
        return new BannerText
        {
            Markdown = element.Value,
            Thanks = element.AttributeValueOrDefault<string>("Thanks")
        };
    }
}
