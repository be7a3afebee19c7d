using System.Globalization;
using Newtonsoft.Json.Linq;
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
    /// The value of key as T: a stored value of another type is converted (an enum from its name
    /// or number, a number from text, ...). A missing or null value gives defaultValue.
    /// </summary>
    public T Value<T>(string key, T defaultValue = default)
    {
        if (!Dictionary.TryGetValue(key, out var value) || value == null)
        {
            return defaultValue;
        }

        if (value is T t)
        {
            return t;
        }

        if (value is JToken token)
        {
            return token.ToObject<T>();
        }

        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (type.IsEnum)
        {
            return (T)(value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, value));
        }

        return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Copies the given values in; without overwrite, values already set are kept. Returns this
    /// model, so calls can be chained.
    /// </summary>
    public ParameterModel Apply(Dictionary<string, object> values, bool overwrite)
    {
        foreach (var (key, value) in values)
        {
            if (overwrite || !Dictionary.ContainsKey(key))
            {
                Dictionary[key] = value;
            }
        }

        return this;
    }

    public ParameterModel Apply(ParameterModel values, bool overwrite)
    {
        return Apply(values.Dictionary, overwrite);
    }

    /// <summary>
    /// A copy whose own and nested models can be changed without touching this one.
    /// </summary>
    public ParameterModel Clone()
    {
        return new ParameterModel(Dictionary.ToDictionary(e => e.Key, e => e.Value is ParameterModel nested ? nested.Clone() : e.Value));
    }
}
