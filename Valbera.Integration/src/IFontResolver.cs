/*
 * Asynchronously maps a font name and bold/italic style to a string.
 */
namespace Valbera.Integration;

public interface IFontResolver
{
    Task<string> Resolve(string fontName, bool bold, bool italic);
}
