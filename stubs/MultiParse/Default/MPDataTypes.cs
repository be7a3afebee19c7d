// Stand-in for the MultiParse expression library (not served by any registry here): the default
// data types (number, string, boolean and null literals, and named variables).
using System.Globalization;

namespace MultiParse.Default;

/// <summary>
/// A decimal number such as 12 or 0.5; read as decimal.
/// </summary>
public class MPNumber : MPDataType
{
    public override bool TryRead(string text, int position, out int length, out object value)
    {
        var i = position;
        while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        if (i < text.Length - 1 && text[i] == '.' && char.IsAsciiDigit(text[i + 1]))
        {
            i++;
            while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        }
        length = i - position;
        value = length > 0 ? decimal.Parse(text.AsSpan(position, length), CultureInfo.InvariantCulture) : null;
        return length > 0;
    }
}

/// <summary>
/// Text between single or double quotes; a backslash takes the next character as it is
/// (\n and \t give a new line and a tab).
/// </summary>
public class MPString : MPDataType
{
    public override bool TryRead(string text, int position, out int length, out object value)
    {
        length = 0;
        value = null;
        if (position >= text.Length || (text[position] != '\'' && text[position] != '"'))
        {
            return false;
        }
        var quote = text[position];
        var result = new System.Text.StringBuilder();
        for (var i = position + 1; i < text.Length; i++)
        {
            var c = text[i];
            if (c == quote)
            {
                length = i + 1 - position;
                value = result.ToString();
                return true;
            }
            if (c == '\\' && i + 1 < text.Length)
            {
                c = text[++i] switch { 'n' => '\n', 't' => '\t', var other => other };
            }
            result.Append(c);
        }
        throw new MultiParseException("Unclosed string.", text, position);
    }
}

public class MPBoolean : MPDataType
{
    public override bool TryRead(string text, int position, out int length, out object value)
    {
        var word = MPValues.ReadName(text, position);
        length = word.Length;
        value = word.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
            : word.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : null;
        return value != null;
    }
}

public class MPNull : MPDataType
{
    public override bool TryRead(string text, int position, out int length, out object value)
    {
        var word = MPValues.ReadName(text, position);
        length = word.Length;
        value = null;
        return word.Equals("null", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// A name that stands for a value: letters, digits, '_' and '.', not starting with a digit. The
/// value is looked up in <see cref="Variables"/> when the expression is read; an unknown name is
/// added with a null value when <see cref="AutoGenerate"/> is on and is an error otherwise.
/// </summary>
public class MPVariable : MPDataType
{
    public bool AutoGenerate { get; set; } = true;

    public Dictionary<string, MPVariableInstance> Variables { get; } = new(StringComparer.Ordinal);

    public override bool TryRead(string text, int position, out int length, out object value)
    {
        var name = MPValues.ReadName(text, position);
        length = name.Length;
        value = null;
        if (name.Length == 0)
        {
            return false;
        }
        if (!Variables.TryGetValue(name, out var variable))
        {
            if (!AutoGenerate)
            {
                throw new MultiParseException($"Unknown variable '{name}'.", text, position);
            }
            variable = new MPVariableInstance(null);
            Variables.Add(name, variable);
        }
        value = variable;
        return true;
    }
}

/// <summary>
/// The value a variable holds.
/// </summary>
public class MPVariableInstance
{
    private object _value;

    public MPVariableInstance(object value) => _value = value;

    public virtual object Value
    {
        get => _value;
        set => _value = value;
    }
}

/// <summary>
/// A variable whose value is asked of a delegate each time it is read.
/// </summary>
public class MPDynamicInstance : MPVariableInstance
{
    private readonly Func<object> _getter;

    public MPDynamicInstance(Func<object> getter) : base(null) => _getter = getter;

    public override object Value
    {
        get => _getter();
        set => throw new InvalidOperationException("A dynamic variable cannot be set.");
    }
}
