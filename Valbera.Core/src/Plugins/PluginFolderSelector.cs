using Valbera.Integration.Utils;

namespace Valbera.Core.Plugins;

/// <summary>
/// Decides where a plugin's storage lives, and whether Valbera takes the writable preferred location or falls back to its
/// own data directory: a path the user actually passed is never discarded.
/// </summary>
internal sealed class PluginFolderSelector
{
    private readonly string? _preferred;
    private readonly string _fallback;
    private readonly bool _explicit;
    private readonly Action<string> _prepare;
    private string? _selected;
    private readonly object _gate = new();

    internal PluginFolderSelector(string? preferred, string fallback, bool explicitPath, Action<string>? prepare = null)
    {
        _preferred = preferred;
        _fallback = fallback;
        _explicit = explicitPath;
        _prepare = prepare ?? (path =>
        {
            Directory.CreateDirectory(path);
            FileUtils.IsDirectoryWritable(path, createIfMissing: true);
        });
    }

    /// <summary>
    /// The preferred folder when it can be prepared (created and written to), else the fallback;
    /// an explicit preferred folder has no fallback. Chosen once.
    /// </summary>
    internal string Select()
    {
        lock (_gate)
        {
            if (_selected != null)
                return _selected;

            if (_preferred != null)
            {
                try
                {
                    _prepare(_preferred);
                    return _selected = _preferred;
                }
                catch (Exception) when (!_explicit)
                {
                }
            }

            _prepare(_fallback);
            return _selected = _fallback;
        }
    }
}
