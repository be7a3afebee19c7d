using System.Collections.Generic;
using Valbera.Services;

namespace Valbera.Localization;

/// <summary>
/// The app's texts by key, in English; a key with no text gives the caller's fallback.
/// </summary>
public class LocalizerService : ILocalizerService
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Menu.Help"] = "Help",
        ["Menu.TellAFriend"] = "Tell a Friend",
        ["Menu.SuggestANewSkill"] = "Suggest a New Skill",
        ["Menu.CheckForUpdates"] = "Check for Updates",
        ["Menu.Plans"] = "Plans",
        ["Menu.About"] = "About",
    };

    public string this[string key] => Get(key) ?? key;

    public string? Get(string key, string? defaultValue = null) =>
        Texts.TryGetValue(key, out var text) ? text : defaultValue;

    public string Language => "en";
}
