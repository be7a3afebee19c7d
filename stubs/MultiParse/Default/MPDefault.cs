// Stand-in for the MultiParse expression library (not served by any registry here): the default
// data types, operators and functions an Expression can be built with.
namespace MultiParse.Default;

public static class MPDefault
{
    [Flags]
    public enum DataTypes
    {
        None = 0,
        Number = 1,
        String = 2,
        Boolean = 4,
        Null = 8,
        Variable = 16,
        All = Number | String | Boolean | Null | Variable,
    }

    [Flags]
    public enum Operators
    {
        None = 0,
        Add = 1 << 0,
        Subtract = 1 << 1,
        Multiply = 1 << 2,
        Divide = 1 << 3,
        Modulo = 1 << 4,
        Negate = 1 << 5,
        Not = 1 << 6,
        Equal = 1 << 7,
        NotEqual = 1 << 8,
        Less = 1 << 9,
        LessOrEqual = 1 << 10,
        Greater = 1 << 11,
        GreaterOrEqual = 1 << 12,
        And = 1 << 13,
        Or = 1 << 14,
        ExclusiveOr = 1 << 15,
        Conditional = 1 << 16,
        All = (1 << 17) - 1,
    }

    [Flags]
    public enum Functions
    {
        None = 0,
        Abs = 1 << 0,
        Min = 1 << 1,
        Max = 1 << 2,
        Round = 1 << 3,
        Length = 1 << 4,
        Contains = 1 << 5,
        Lower = 1 << 6,
        Upper = 1 << 7,
        All = (1 << 8) - 1,
    }

    internal static List<MPDataType> CreateDataTypes(DataTypes types)
    {
        // Keywords are read before names, so "true" is a boolean and not a variable.
        var list = new List<MPDataType>();
        if (types.HasFlag(DataTypes.Number)) list.Add(new MPNumber());
        if (types.HasFlag(DataTypes.String)) list.Add(new MPString());
        if (types.HasFlag(DataTypes.Boolean)) list.Add(new MPBoolean());
        if (types.HasFlag(DataTypes.Null)) list.Add(new MPNull());
        if (types.HasFlag(DataTypes.Variable)) list.Add(new MPVariable());
        return list;
    }

    internal static List<MPFunction> CreateFunctions(Functions functions)
    {
        var list = new List<MPFunction>();
        void Add(Functions flag, string name, int count, Func<object[], object> body)
        {
            if (functions.HasFlag(flag)) list.Add(new MPDelegateFunction(name, count, body));
        }

        Add(Functions.Abs, "Abs", 1, a => Math.Abs(MPValues.ToNumber(a[0])));
        Add(Functions.Min, "Min", 2, a => Math.Min(MPValues.ToNumber(a[0]), MPValues.ToNumber(a[1])));
        Add(Functions.Max, "Max", 2, a => Math.Max(MPValues.ToNumber(a[0]), MPValues.ToNumber(a[1])));
        Add(Functions.Round, "Round", 1, a => Math.Round(MPValues.ToNumber(a[0]), MidpointRounding.AwayFromZero));
        Add(Functions.Length, "Length", 1, a => (decimal)MPValues.ToText(a[0]).Length);
        Add(Functions.Contains, "Contains", 2, a => MPValues.ToText(a[0]).Contains(MPValues.ToText(a[1]), StringComparison.Ordinal));
        Add(Functions.Lower, "Lower", 1, a => MPValues.ToText(a[0]).ToLowerInvariant());
        Add(Functions.Upper, "Upper", 1, a => MPValues.ToText(a[0]).ToUpperInvariant());
        return list;
    }
}

/// <summary>
/// A default function with a fixed argument count; its body gets the arguments in call order.
/// </summary>
internal class MPDelegateFunction : MPFunction
{
    private readonly int _count;
    private readonly Func<object[], object> _body;

    public MPDelegateFunction(string name, int count, Func<object[], object> body) : base(name, true)
    {
        _count = count;
        _body = body;
    }

    public override void Execute(Stack<object> output, int arguments)
    {
        if (arguments != _count)
        {
            throw new InvalidArgumentCountException(_count, $"{Name}()");
        }
        var args = new object[arguments];
        for (var i = arguments - 1; i >= 0; i--)
        {
            args[i] = PopOrGet(output);
        }
        output.Push(_body(args));
    }
}
