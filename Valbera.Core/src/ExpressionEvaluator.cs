using System;
using System.Collections.Generic;
using Valbera.Integration;
using MultiParse;
using MultiParse.Default;

namespace Valbera.Core;

/// <summary>
/// Raw Expression evaluator. Use <see cref="ExpressionParser"/>.
/// </summary>
public class ExpressionEvaluator
{
    private readonly Expression _expr;
    /// <summary>
    /// Treats the whole input as an expression only when, after trimming whitespace, it both starts
    /// with "{" and ends with "}"; "{a} + {b}" also passes.
    /// </summary>
    public static bool IsExpression(string input)
    {
        input = input.Trim();

        return input.StartsWith("{") && input.EndsWith("}");
    }

    /// <summary>
    /// Exclusive-or is left out of the operator set; every other default data type, operator and
    /// function stays available.
    /// </summary>
    public ExpressionEvaluator(ParameterModel parameterModel, string[] fileTypeIds, int fileCount)
    {
        // This is sure to evaluate any kind of values such that they are stored properly within a database.
        _expr = new Expression(MPDefault.DataTypes.All, MPDefault.Operators.All & ~MPDefault.Operators.ExclusiveOr, MPDefault.Functions.All);
        // Make sure we start by zero variables.
        var variables = _expr.FindDataType(typeof(MPVariable));
        // Switching off AutoGenerate means a name with no registered value is not created on the
        // fly as a new variable.
        foreach (var variable in variables)
        {
            ((MPVariable)variable).AutoGenerate = false;
        }

        // Add our model values as variables to the expression.
        var opV = variables[0] as MPVariable;
        if (opV?.Variables != null)
        {
            var ops = opV.Variables;
            // Parameter keys go in first, so a model key named "InputCount" takes precedence over
            // the file count below.
            foreach (var param in parameterModel.Dictionary)
            {
                ops.Add(param.Key, new MPVariableInstance(param.Value));
            }
            if (!ops.ContainsKey("InputCount"))
            {
                // Read through a delegate, so the value is taken at evaluation time rather than
                // copied in when the variable is added.
                ops.Add("InputCount", new MPDynamicInstance(() => fileCount));
            }
        }
        // The same function is registered under two names so that both "InputTag" and "Tag" work
        // in expressions.
        _expr.Functions.Add(new MPInputTag(fileTypeIds, "InputTag"));
        _expr.Functions.Add(new MPInputTag(fileTypeIds, "Tag"));
        _expr.Functions.Add(new MPInputType(fileTypeIds));
        _expr.Functions.Add(new MPModelValue(parameterModel));
    }

    public T Eval<T>(string expression)
    {
        // The raw result is converted with Convert.ChangeType, so T must be a type the result can
        // convert to, or the call throws.
        return (T)Convert.ChangeType(_expr.Evaluate(expression), typeof(T));
    }
}
