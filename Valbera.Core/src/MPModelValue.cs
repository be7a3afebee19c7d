/*
 * Expression function ModelValue(key) that pushes the parameter model's value for a key, so an
 * expression can read entries by a computed name.
 */
using System.Collections.Generic;
using Valbera.Integration;
using MultiParse;

namespace Valbera.Core;

/// <summary>
/// Get a model value with a function
/// </summary>
public class MPModelValue : MPFunction
{
    private readonly ParameterModel _parameterModel;
    public MPModelValue(ParameterModel parameterModel) : base("ModelValue", false)
    {
        _parameterModel = parameterModel;
    }

    public override void Execute(Stack<object> output, int arguments)
    {
        if (arguments != 1)
        {
            throw new InvalidArgumentCountException(1, $"ModelValue()");
        }

        // A non-string argument makes this cast throw InvalidCastException.
        var key = (string)PopOrGet(output);

        output.Push(_parameterModel.Value<object>(key));
    }
}
