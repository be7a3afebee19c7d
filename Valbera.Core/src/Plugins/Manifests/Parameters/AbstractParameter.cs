using System;
using System.Collections.Generic;
using System.Globalization;
using Valbera.Integration;

namespace Valbera.Core.Plugins.Manifests.Parameters;

/// <summary>
///     Base of every parameter: the attributes shared by all parameter elements, and the reading of
///     default values, which may be expressions such as "{InputCount > 1}".
/// </summary>
public abstract class AbstractParameter : IParameter
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Group { get; set; }
    public string HelpTooltip { get; set; }
    public string HelpUrl { get; set; }
    public bool Required { get; set; }
    public bool Descriptor { get; set; }
    public string ShowIfExpression { get; set; }
    public bool ShowHeader { get; set; } = true;
    public string DefaultValue { get; set; }
    public int Order { get; set; }
    public bool IsMultiplier { get; set; }

    public abstract void Reset(ParameterModel model, string[] fileTypes, int fileCount);
    public abstract void WriteValues(ParameterModel model);
    public abstract void ReadValues(ParameterModel model);
    public abstract IEnumerable<ValidationError> Validate();

    public virtual string GetDescriptor()
    {
        return ToString();
    }

    /// <summary>
    /// The default value as T. A default in braces is evaluated against the model, the input file
    /// types and their count; any other default is converted with the invariant culture.
    /// </summary>
    public T GetDefaultValue<T>(ParameterModel model, string[] fileTypes, int fileCount)
    {
        if (DefaultValue == null)
            return default;

        if (ExpressionEvaluator.IsExpression(DefaultValue))
        {
            var expression = DefaultValue.Trim();
            return new ExpressionEvaluator(model, fileTypes, fileCount).Eval<T>(expression.Substring(1, expression.Length - 2));
        }

        return (T)Convert.ChangeType(DefaultValue, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads this parameter's entry of the model through the conversion; false when the entry is
    /// missing or does not convert.
    /// </summary>
    protected bool TryRead<T>(ParameterModel model, Func<object, T> convert, out T value)
    {
        value = default;
        if (!model.Dictionary.TryGetValue(Id, out var stored))
            return false;

        try
        {
            value = convert(stored);
            return true;
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }
}
