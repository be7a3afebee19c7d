/*
 * Holds one shared PluralizeFormatConverter instance for callers to reuse.
 */
namespace Valbera.Converters
{
    public static class Shared
    {
        public static PluralizeFormatConverter PluralizeFormatConverter { get; } = new PluralizeFormatConverter();
    }
}
