// Stand-in for the GOLD parser engine (not served by any registry here): symbols, productions,
// tokens and reductions as the engine hands them to its caller.
using System.Collections;

namespace GOLD;

public enum SymbolType
{
    Nonterminal,
    Content,
    Noise,
    End,
    Error,
}

public enum ParseMessage
{
    TokenRead,
    Reduction,
    Accept,
    NotLoadedError,
    LexicalError,
    SyntaxError,
    GroupError,
    InternalError,
}

public class Symbol
{
    private readonly string _name;
    private readonly int _index;

    internal Symbol(string name, SymbolType type, int index, bool literal = false)
    {
        _name = name;
        Type = type;
        _index = index;
        IsLiteral = literal;
    }

    public SymbolType Type { get; }

    /// <summary>
    /// A terminal written in the grammar as a quoted literal, matched as that exact text.
    /// </summary>
    internal bool IsLiteral { get; }

    public string Name() => _name;

    public int TableIndex() => _index;

    public string Text() => Type switch
    {
        SymbolType.Nonterminal => $"<{_name}>",
        SymbolType.End => "(EOF)",
        SymbolType.Error => "(Error)",
        _ => IsLiteral ? $"'{_name}'" : _name,
    };

    public override string ToString() => Text();
}

public class SymbolList : IEnumerable<Symbol>
{
    private readonly List<Symbol> _symbols;

    internal SymbolList(IEnumerable<Symbol> symbols) => _symbols = symbols.ToList();

    public int Count() => _symbols.Count;

    public Symbol this[int index] => _symbols[index];

    public IEnumerator<Symbol> GetEnumerator() => _symbols.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => string.Join(", ", _symbols.Select(e => e.Text()));
}

public class Production
{
    private readonly Symbol _head;
    private readonly SymbolList _handle;
    private readonly int _index;

    internal Production(Symbol head, IEnumerable<Symbol> handle, int index)
    {
        _head = head;
        _handle = new SymbolList(handle);
        _index = index;
    }

    public Symbol Head() => _head;

    public SymbolList Handle() => _handle;

    public int TableIndex() => _index;

    public override string ToString() => $"{_head.Text()} ::= {string.Join(" ", _handle.Select(e => e.Text()))}";
}

public class Position
{
    internal Position(int line, int column)
    {
        Line = line;
        Column = column;
    }

    /// <summary>1-based line.</summary>
    public int Line { get; }

    /// <summary>1-based column.</summary>
    public int Column { get; }

    public override string ToString() => $"{Line}:{Column}";
}

public class Token
{
    private readonly Position _position;

    internal Token(Symbol parent, object data, Position position)
    {
        Parent = parent;
        Data = data;
        _position = position;
    }

    public Symbol Parent { get; }

    /// <summary>
    /// The text read for a terminal; for a nonterminal, the Reduction, or whatever the caller put in
    /// its place through Parser.CurrentReduction.
    /// </summary>
    public object Data { get; set; }

    public Position Position() => _position;

    public override string ToString() => $"{Parent.Text()} {Data}";
}

public class TokenList : IEnumerable<Token>
{
    private readonly List<Token> _tokens;

    internal TokenList(IEnumerable<Token> tokens) => _tokens = tokens.ToList();

    public int Count() => _tokens.Count;

    public Token this[int index] => _tokens[index];

    public IEnumerator<Token> GetEnumerator() => _tokens.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// The tokens of one applied production, in handle order.
/// </summary>
public class Reduction : TokenList
{
    internal Reduction(Production parent, IEnumerable<Token> tokens) : base(tokens) => Parent = parent;

    public Production Parent { get; }

    public object get_Data(int index) => this[index].Data;
}
