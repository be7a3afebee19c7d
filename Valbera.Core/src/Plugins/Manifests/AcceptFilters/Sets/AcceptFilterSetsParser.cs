/*
 * Parses set-expression text with the GOLD parser engine, which loads its compiled grammar tables
 * from the embedded resource "SetsGrammar" on first use. Each reduction the engine reports is
 * replaced by an object built in CreateExpression, so parent rules see the objects already built
 * for their children, and the accepted reduction is the root expression. The class is a lazily
 * created singleton that holds one engine, so Expression and ErrorString describe the most recent
 * parse. TryParse serialises parses with a lock.
 */
using GOLD;
using System.Reflection;

namespace Valbera.Core.Plugins.Manifests.AcceptFilters.Sets;

public sealed class AcceptFilterSetsParser
{
    /// <summary>
    /// Lazy&lt;T&gt; with its default mode runs the factory once even when several threads call
    /// Instance at the same time.
    /// </summary>
    private static readonly Lazy<AcceptFilterSetsParser> lazy = new(() => new AcceptFilterSetsParser());

    public static AcceptFilterSetsParser Instance
    {
        get
        {
            return lazy.Value;
        }
    }

    public AbstractExpression? Expression { get; private set; }

    private readonly Parser _parser = new Parser();
    /// <summary>
    /// Guards the shared engine and the Expression and ErrorString results while TryParse runs.
    /// </summary>
    private readonly object _parseGate = new();

    private AcceptFilterSetsParser()
    {
    }

    /// <summary>
    /// Imports the rule set for the parser.
    /// </summary>
    private void EnsureGrammar()
    {
        // The tables are read only once, and later calls skip the resource lookup.
        if (!_parser.TablesLoaded())
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "SetsGrammar";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new Exception("Grammar not found.");

                using (var reader = new BinaryReader(stream))
                {
                    _parser.LoadTables(reader);
                }
            }
        }
    }

    public bool TryParse(TextReader reader, out AbstractExpression expression, out string error)
    {
        lock (_parseGate)
        {
            var result = Parse(reader);
            // Reading Expression or ErrorString inside the lock stops another thread's parse from
            // replacing it before it is returned. On failure the expression is null, and on
            // success the error is null.
            expression = result ? Expression! : null!;
            error = result ? null! : ErrorString;
            return result;
        }
    }

    /// <summary>
    /// Parses the input stream. Creates the Tree and Tree Nodes. Handles Error
    /// Events if they occur.
    /// </summary>
    public bool Parse(System.IO.TextReader reader)
    {
        /* Make sure that the grammar has been read in. */
        EnsureGrammar();

        /* Open the parser with a text reader. */
        _parser.Open(reader);

        /* Setting TrimReductions to True tells the Engine to follow the Pure Parse Tree 
         * algorithm for shaping the Tree. WARNING: If there is any Error- 
         * recovery needed then this property must be False. */
        _parser.TrimReductions = true;

        /* Parse the Tree. The Parse() return message 
         * will tell us what to do. */
        while (true)
        {
            switch (_parser.Parse())
            {
                case ParseMessage.LexicalError:
                    ErrorString = $"Lexical Error. Line {LineNumber}, Column {LinePosition}. Token {_parser.CurrentToken().Data} was not expected.";
                    return false;
                case ParseMessage.SyntaxError:
                    ErrorString = $"Syntax Error. Line {LineNumber}, Column {LinePosition}. Expecting: {_parser.ExpectedSymbols()}.";
                    return false;
                case ParseMessage.Reduction:
                    // Storing the built object back into CurrentReduction is what lets get_Data on
                    // a parent reduction return AbstractExpression or SymbolExpression values
                    // instead of raw reductions.
                    _parser.CurrentReduction = CreateExpression(_parser.CurrentReduction as Reduction);
                    break;
                case ParseMessage.Accept:
                    Expression = _parser.CurrentReduction as AbstractExpression;
                    return true;
                case ParseMessage.TokenRead:
                    break;
                case ParseMessage.NotLoadedError:
                case ParseMessage.GroupError:
                case ParseMessage.InternalError:
                    return false;
            }
        }
    }

    /// <summary>
    /// Both positions come from the engine's current position and are used only in the error
    /// messages.
    /// </summary>
    public int LineNumber => _parser.CurrentPosition().Line;

    public int LinePosition => _parser.CurrentPosition().Column;

    public string ErrorString { get; set; } = null!;

    private object CreateExpression(Reduction? r)
    {
        // The rule name is the head symbol of the production just reduced, for example
        // "unionExpression".
        var rule = r!.Parent.Head().Name();
        if (rule == "intersectionExpression")
        {
            // Binary rules hold the left operand at index 0, the operator token at 1 and the right
            // operand at 2. If either operand is not an expression, control falls through to the
            // final throw.
            if (r.get_Data(0) is AbstractExpression left)
            {
                if (r.get_Data(2) is AbstractExpression right)
                {
                    return new IntersectionExpression(left, right);
                }
            }
        }
        if (rule == "unionExpression")
        {
            if (r.get_Data(0) is AbstractExpression left)
            {
                if (r.get_Data(2) is AbstractExpression right)
                {
                    return new UnionExpression(left, right);
                }
            }
        }
        if (rule == "differenceExpression")
        {
            if (r.get_Data(0) is AbstractExpression left)
            {
                if (r.get_Data(2) is AbstractExpression right)
                {
                    return new DifferenceExpression(left, right);
                }
            }
        }
        if (rule == "complementExpression")
        {
            if (r.get_Data(1) is AbstractExpression right)
            {
                return new ComplementExpression(right);
            }
        }
        if (rule == "set-elements")
        {
            // Items sit at even indices, and the step of 2 skips the separator tokens at odd
            // indices. A nested list arrives already flattened as an array. For data [a, ",", [b,
            // c]], n is 3, i takes the values 0 and 2, and the result is [a, b, c].
            var n = ((TokenList)r).Count();
            var l = new List<SymbolExpression>();
            for (int i = 0; i < n; i += 2)
            {
                var e = r.get_Data(i);
                if (e is SymbolExpression se)
                {
                    l.Add(se);
                }
                else if (e is SymbolExpression[] symbols)
                {
                    l.AddRange(symbols);
                }
                else
                {
                    throw new Exception($"Unexpected type '{e.GetType().Name}' in set expression.");
                }
            }
            return l.ToArray();
        }
        if (rule == "setExpression")
        {
            // Index 1 is the content between the set's delimiters: one element arrives as a
            // SymbolExpression, and several arrive as an array built by set-elements.
            var data = r.get_Data(1);
            if (data is SymbolExpression se)
            {
                return new SetExpression(new[] { se });
            }
            else if (data is SymbolExpression[] symbols)
            {
                return new SetExpression(symbols);
            }
            else
            {
                throw new Exception($"Unexpected type '{data.GetType().Name}' in set expression.");
            }
        }
        if (rule == "symbol")
        {
            // Symbol text arrives as a raw token string and is wrapped as a leaf of the expression
            // tree.
            if (r.get_Data(0) is String s)
            {
                // The lexer may return a trailing horizontal tab or space.
                s = s.Trim();
                return new SymbolExpression(s);
            }
        }
        if (rule == "parenthesesExpression")
        {
            if (r.get_Data(1) is AbstractExpression e)
            {
                // Parentheses add no node, so the inner expression is passed up unchanged.
                return e;
            }
        }
        // This is reached for an unknown rule name, or when a known rule's data did not have the
        // expected types.
        throw new Exception($"Failed to create expression for rule: {rule}");
    }
}
