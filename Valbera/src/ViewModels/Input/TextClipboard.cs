using System;
using System.Threading.Tasks;
using Avalonia.Input.Platform;

namespace Valbera.ViewModels.Input;

/// <summary>
/// The text lane of an Avalonia <see cref="IClipboard"/> — the <see cref="ITextClipboard"/>
/// implementation.
/// </summary>
public sealed class TextClipboard : ITextClipboard
{
    private readonly IClipboard _clipboard;

    public TextClipboard(IClipboard clipboard)
    {
        // A null clipboard is rejected here, so both members below can call it without checking.
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
    }

    /// <summary>
    /// Reads go through Avalonia's TryGetTextAsync, so the caller can receive null text even though
    /// the signature says string.
    /// </summary>
    public Task<string> GetTextAsync() => _clipboard.TryGetTextAsync();

    public Task SetTextAsync(string text) => _clipboard.SetTextAsync(text);
}
