/*
 * Looks up localized strings by key and reports the current language.
 */
namespace Valbera.Services;

public interface ILocalizerService
{
    string this[string key] { get; }
    string? Get(string key, string? defaultValue = null);
    string Language { get; }
}
