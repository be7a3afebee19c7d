using Valbera.Core.Plugins.Manifests.AcceptFilters.Sets;
using Valbera.Integration.Meta;

namespace Valbera.Core.Plugins.Manifests.AcceptFilters;

/// <summary>
/// Accepts the file types listed in its value, separated by ';' or ','.
/// </summary>
public class FileTypeAcceptFilter : IAcceptFilter
{
    private readonly HashSet<string> _fileTypeIds;

    public FileTypeAcceptFilter(string fileTypeIds)
    {
        _fileTypeIds = fileTypeIds.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
    }

    public bool Anything => false;

    public bool Accepts(string fileTypeId) => fileTypeId != null && _fileTypeIds.Contains(fileTypeId.ToLower());
}

/// <summary>
/// Accepts the file types that carry the tag.
/// </summary>
public class TagAcceptFilter(string tag) : IAcceptFilter
{
    public bool Anything => false;

    public bool Accepts(string fileTypeId) => fileTypeId != null && FileTypes.Get(fileTypeId)?.Is(tag) == true;
}

public class NotAcceptFilter(IAcceptFilter filter) : IAcceptFilter
{
    public bool Anything => false;

    public bool Accepts(string fileTypeId) => !filter.Accepts(fileTypeId);
}

public class AndAcceptFilter(IAcceptFilter[] filters) : IAcceptFilter
{
    public bool Anything => filters.Length > 0 && filters.All(e => e.Anything);

    public bool Accepts(string fileTypeId) => filters.Length > 0 && filters.All(e => e.Accepts(fileTypeId));
}

public class OrAcceptFilter(IAcceptFilter[] filters) : IAcceptFilter
{
    public bool Anything => filters.Any(e => e.Anything);

    public bool Accepts(string fileTypeId) => filters.Any(e => e.Accepts(fileTypeId));
}

public class AnythingAcceptFilter : IAcceptFilter
{
    public bool Anything => true;

    public bool Accepts(string fileTypeId) => true;
}

/// <summary>
/// Accepts what its children accept, plus the types the resolver names for a file type in a
/// category (the types that convert through it). Without a resolver only the children count.
/// </summary>
public class ThroughAcceptFilter(IAcceptFilter[] filters, string fileTypeId, string category, IThroughResolver throughResolver) : IAcceptFilter
{
    private readonly Lazy<HashSet<string>> _through = new(() => throughResolver?.Resolve(fileTypeId, category)?.ToHashSet() ?? []);

    public bool Anything => filters.Any(e => e.Anything);

    public bool Accepts(string id) => filters.Any(e => e.Accepts(id)) || _through.Value.Contains(id);
}

/// <summary>
/// Accepts the file types a sets expression evaluates to, for example "image \ {gif}".
/// </summary>
public class SetAcceptFilter : IAcceptFilter
{
    private readonly Lazy<HashSet<string>> _fileTypeIds;

    public SetAcceptFilter(string expression, string manifestId, IThroughResolver throughResolver)
    {
        if (!AcceptFilterSetsParser.Instance.TryParse(new StringReader(expression), out var parsed, out var error))
            throw new ArgumentException($"Invalid set '{expression}': {error}");

        _fileTypeIds = new(() => parsed.Evaluate(manifestId, throughResolver));
    }

    public bool Anything => false;

    public bool Accepts(string fileTypeId) => fileTypeId != null && _fileTypeIds.Value.Contains(fileTypeId);
}
