using Valbera.Integration.Utils;

namespace Valbera.Integration;

/// <summary>
/// The parameter values of one skill run, by parameter id (case-insensitive); a struct-like
/// parameter holds a nested ParameterModel.
/// </summary>
public class ParameterModel : DynamicDictionary
{
    public ParameterModel(Dictionary<string, object> dictionary = null) : base(dictionary)
    {
    }

    public void Set(string key, object value)
    {
        Dictionary[key] = value;
    }

    /// <summary>
    /// Copies the given values in; with onlyIfMissing, values already set are kept.
    /// </summary>
    public void Apply(Dictionary<string, object> values, bool onlyIfMissing)
    {
        foreach (var (key, value) in values)
        {
            if (!onlyIfMissing || !Dictionary.ContainsKey(key))
            {
                Dictionary[key] = value;
            }
        }
    }

    /// <summary>
    /// A copy whose own and nested models can be changed without touching this one.
    /// </summary>
    public ParameterModel Clone()
    {
        return new ParameterModel(Dictionary.ToDictionary(e => e.Key, e => e.Value is ParameterModel nested ? nested.Clone() : e.Value));
    }
}
