namespace Valbera.Localization;

/// <summary>
/// Text looked up by key, as <c>{loc:Localize Key, Fallback}</c>. The app points
/// <see cref="Lookup"/> at its localizer; the fallback (else the key) is shown when the key has no
/// text.
/// </summary>
public class LocalizeExtension
{
    /// <summary>
    /// Finds the text of a key, or null.
    /// </summary>
    public static Func<string, string?>? Lookup { get; set; }

    public LocalizeExtension()
    {
    }

    public LocalizeExtension(string key)
    {
        Key = key;
    }

    public LocalizeExtension(string key, string fallback)
    {
        Key = key;
        Fallback = fallback;
    }

    public string Key { get; set; } = "";

    public string? Fallback { get; set; }

    public object ProvideValue(IServiceProvider serviceProvider) => Lookup?.Invoke(Key) ?? Fallback ?? Key;
}
