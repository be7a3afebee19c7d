using System.Threading.Tasks;

namespace Valbera.ViewModels.Input;

/// <summary>
/// Text in and out of a clipboard.
/// </summary>
public interface ITextClipboard
{
    Task<string> GetTextAsync();

    Task SetTextAsync(string text);
}
