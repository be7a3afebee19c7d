// Stand-in for the MultiParse expression library (not served by any registry here): the base of
// data types and functions, and the errors an evaluation raises.
using MultiParse.Serialization.Reports;

namespace MultiParse;

/// <summary>
/// A function callable in an expression as Name(arg, ...). The arguments are pushed on the stack
/// in order, so the last argument is on top; Execute pops them and pushes one result.
/// </summary>
public abstract class MPFunction
{
    protected MPFunction(string name, bool ignoreCase)
    {
        Name = name;
        IgnoreCase = ignoreCase;
    }

    public string Name { get; }

    /// <summary>
    /// When true the name matches in any letter case.
    /// </summary>
    public bool IgnoreCase { get; }

    public abstract void Execute(Stack<object> output, int arguments);

    /// <summary>
    /// Pops the top of the stack; a variable there gives its present value.
    /// </summary>
    protected object PopOrGet(Stack<object> output)
    {
        if (output.Count == 0)
        {
            throw new MultiParseException($"Function {Name}() has too few arguments on the stack.");
        }
        var value = output.Pop();
        return value is Default.MPVariableInstance variable ? variable.Value : value;
    }

    internal bool Matches(string name)
        => string.Equals(Name, name, IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}

/// <summary>
/// A kind of value an expression can hold as a literal or a name: it reads one at a position in
/// the expression text.
/// </summary>
public abstract class MPDataType
{
    /// <summary>
    /// Reads a value at <paramref name="position"/>; on success <paramref name="length"/> is the
    /// number of characters read.
    /// </summary>
    public abstract bool TryRead(string text, int position, out int length, out object value);
}

public class MultiParseException : Exception
{
    public MultiParseException(string message, string expression = null, int position = -1) : base(message)
    {
        Report = new ParseErrorReport(message, expression, position);
    }

    public ParseErrorReport Report { get; }
}

public class InvalidArgumentCountException : MultiParseException
{
    public InvalidArgumentCountException(int expected, string function)
        : base($"{function} expects {expected} argument(s).")
    {
        Expected = expected;
        Function = function;
    }

    public int Expected { get; }

    public string Function { get; }
}
