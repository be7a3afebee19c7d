/*
 * Evaluates a parsed sets expression tree to a set of file type ids and prints it back as text.
 * The leaves are SymbolExpression, which turns one name into a file type id or into the ids a tag
 * carries, and SetExpression, the union of its symbols. Intersection, difference and complement
 * nodes combine subtrees recursively and evaluate each child again on every call. Each Evaluate
 * override builds a new HashSet, and GetDisplayName writes into one shared TextWriter so that a
 * whole tree prints in a single pass.
 */
using Valbera.Integration.Meta;

namespace Valbera.Core.Plugins.Manifests.AcceptFilters.Sets;

/// <summary>
/// A node of a parsed sets expression; it evaluates to a set of file type ids.
/// </summary>
public abstract class AbstractExpression
{
    public abstract HashSet<string> Evaluate(string manifestId, IThroughResolver throughResolver);

    public abstract void GetDisplayName(TextWriter writer);

    /// <summary>
    /// Example: an intersection of {png, image} with the complement of jpg prints as "({png, image}
    /// &amp; !jpg)".
    /// </summary>
    public override string ToString()
    {
        var writer = new StringWriter();
        GetDisplayName(writer);
        return writer.ToString();
    }
}

/// <summary>
/// One name: a file type id stands for that file type, a tag for the file types that carry it.
/// </summary>
public class SymbolExpression(string symbol) : AbstractExpression
{
    public string Symbol { get; } = symbol;

    public override void GetDisplayName(TextWriter writer) => writer.Write(Symbol);

    public override HashSet<string> Evaluate(string manifestId, IThroughResolver throughResolver)
    {
        // Lower-casing first means "PNG" yields "png". A known file type id wins over a tag of the
        // same name, and a name that is neither comes back alone in the set rather than as an
        // error.
        var symbol = Symbol.ToLower();
        if (!FileTypes.List.Value.ContainsKey(symbol) && FileTypes.Tags.Value.TryGetValue(symbol, out var tagged))
            return tagged.ToHashSet();

        return [symbol];
    }
}

/// <summary>
/// A list of symbols in braces: "{png, image}".
/// </summary>
public class SetExpression(SymbolExpression[] symbols) : AbstractExpression
{
    public SymbolExpression[] Symbols { get; } = symbols;

    public override void GetDisplayName(TextWriter writer)
    {
        writer.Write("{");
        writer.Write(string.Join(", ", Symbols.Select(e => e.Symbol)));
        writer.Write("}");
    }

    public override HashSet<string> Evaluate(string manifestId, IThroughResolver throughResolver)
        => Symbols.SelectMany(e => e.Evaluate(manifestId, throughResolver)).ToHashSet();
}

public abstract class BinaryExpression(AbstractExpression left, AbstractExpression right) : AbstractExpression
{
    public AbstractExpression Left { get; } = left;

    public AbstractExpression Right { get; } = right;

    /// <summary>
    /// Each binary node wraps itself in parentheses, so nested operators print unambiguously; the
    /// complement adds no parentheses of its own.
    /// </summary>
    protected void WriteBinary(TextWriter writer, string op)
    {
        writer.Write("(");
        Left.GetDisplayName(writer);
        writer.Write(op);
        Right.GetDisplayName(writer);
        writer.Write(")");
    }
}

public class IntersectionExpression(AbstractExpression left, AbstractExpression right) : BinaryExpression(left, right)
{
    public override void GetDisplayName(TextWriter writer) => WriteBinary(writer, " & ");

    public override HashSet<string> Evaluate(string manifestId, IThroughResolver throughResolver)
        => Left.Evaluate(manifestId, throughResolver).Intersect(Right.Evaluate(manifestId, throughResolver)).ToHashSet();
}

public class DifferenceExpression(AbstractExpression left, AbstractExpression right) : BinaryExpression(left, right)
{
    public override void GetDisplayName(TextWriter writer) => WriteBinary(writer, " \\ ");

    public override HashSet<string> Evaluate(string manifestId, IThroughResolver throughResolver)
        => Left.Evaluate(manifestId, throughResolver).Except(Right.Evaluate(manifestId, throughResolver)).ToHashSet();
}

/// <summary>
/// Every known file type but the operand's.
/// </summary>
public class ComplementExpression(AbstractExpression operand) : AbstractExpression
{
    public AbstractExpression Operand { get; } = operand;

    public override void GetDisplayName(TextWriter writer)
    {
        writer.Write("!");
        Operand.GetDisplayName(writer);
    }

    /// <summary>
    /// Known ids are the keys of FileTypes.List, so the complement of a symbol that is not a known
    /// id is every known id.
    /// </summary>
    public override HashSet<string> Evaluate(string manifestId, IThroughResolver throughResolver)
        => FileTypes.List.Value.Keys.Except(Operand.Evaluate(manifestId, throughResolver)).ToHashSet();
}
