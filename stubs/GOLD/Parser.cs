// Stand-in for the GOLD parser engine (not served by any registry here): the parser. It reads the
// input into tokens with the grammar's patterns (longest match; a literal wins a tie) and runs the
// grammar's SLR(1) tables, handing each read token and each reduction to the caller in turn.
namespace GOLD;

public class Parser
{
    private Grammar _grammar;
    private string _text;
    private int _offset;
    private int _line;
    private int _column;
    private readonly Stack<(int State, Token Token)> _stack = new();
    private Token _input;
    private SymbolList _expected = new([]);

    /// <summary>
    /// When true, a production whose handle is one nonterminal is applied without a Reduction
    /// message: the child's data passes up unchanged.
    /// </summary>
    public bool TrimReductions { get; set; }

    public bool TablesLoaded() => _grammar != null;

    /// <summary>
    /// Reads a grammar in the plain text format (see Grammar.cs) and builds its tables.
    /// </summary>
    public void LoadTables(BinaryReader reader)
    {
        using var text = new StreamReader(reader.BaseStream, leaveOpen: true);
        _grammar = Grammar.Read(text.ReadToEnd());
    }

    /// <summary>
    /// Starts a new parse of the reader's whole text.
    /// </summary>
    public void Open(TextReader reader)
    {
        _text = reader.ReadToEnd();
        _offset = 0;
        _line = 1;
        _column = 1;
        _stack.Clear();
        _stack.Push((0, null));
        _input = null;
        _expected = new([]);
    }

    public Token CurrentToken() => _input;

    public Position CurrentPosition() => _input?.Position() ?? new Position(_line, _column);

    /// <summary>
    /// The terminals that would have been accepted where the last syntax error was found.
    /// </summary>
    public SymbolList ExpectedSymbols() => _expected;

    /// <summary>
    /// The data of the nonterminal last made: the Reduction, or the object the caller put in its
    /// place. On Accept, the data of the start symbol.
    /// </summary>
    public object CurrentReduction
    {
        get => _stack.Count > 1 ? _stack.Peek().Token.Data : null;
        set
        {
            if (_stack.Count > 1)
            {
                _stack.Peek().Token.Data = value;
            }
        }
    }

    public ParseMessage Parse()
    {
        if (_grammar == null)
        {
            return ParseMessage.NotLoadedError;
        }
        if (_text == null)
        {
            return ParseMessage.InternalError;
        }

        while (true)
        {
            if (_input == null)
            {
                _input = _ReadToken();
                return _input.Parent.Type == SymbolType.Error ? ParseMessage.LexicalError : ParseMessage.TokenRead;
            }
            if (_input.Parent.Type == SymbolType.Error)
            {
                return ParseMessage.LexicalError;
            }

            var state = _stack.Peek().State;
            if (!_grammar.Actions[state].TryGetValue(_input.Parent.TableIndex(), out var action))
            {
                _expected = new(_grammar.Actions[state].Keys.OrderBy(e => e).Where(_Shiftable).Select(e => _grammar.Symbols[e]));
                return ParseMessage.SyntaxError;
            }

            switch (action.Kind)
            {
                case ActionKind.Shift:
                    _stack.Push((action.Value, _input));
                    _input = null;
                    break;
                case ActionKind.Accept:
                    return ParseMessage.Accept;
                case ActionKind.Reduce:
                    var production = _grammar.Productions[action.Value];
                    var count = production.Handle().Count();
                    var tokens = new Token[count];
                    for (var i = count - 1; i >= 0; i--)
                    {
                        tokens[i] = _stack.Pop().Token;
                    }

                    var trim = TrimReductions && count == 1 && tokens[0].Parent.Type == SymbolType.Nonterminal;
                    var position = count > 0 ? tokens[0].Position() : _input.Position();
                    var head = trim
                        ? new Token(production.Head(), tokens[0].Data, position)
                        : new Token(production.Head(), null, position);
                    if (!trim)
                    {
                        head.Data = new Reduction(production, tokens);
                    }

                    _stack.Push((_grammar.Gotos[_stack.Peek().State][production.Head().TableIndex()], head));
                    if (!trim)
                    {
                        return ParseMessage.Reduction;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Whether the terminal would be shifted (or accepted) from the present stack once the
    /// reductions it calls for are done; the SLR table alone names more terminals than that.
    /// </summary>
    private bool _Shiftable(int terminal)
    {
        var states = new List<int>(_stack.Select(e => e.State).Reverse());
        while (_grammar.Actions[states[^1]].TryGetValue(terminal, out var action))
        {
            if (action.Kind != ActionKind.Reduce)
            {
                return true;
            }
            var production = _grammar.Productions[action.Value];
            states.RemoveRange(states.Count - production.Handle().Count(), production.Handle().Count());
            states.Add(_grammar.Gotos[states[^1]][production.Head().TableIndex()]);
        }
        return false;
    }

    /// <summary>
    /// The next token that is not noise; at the end of the text an EOF token, and where no pattern
    /// matches an Error token holding the character found.
    /// </summary>
    private Token _ReadToken()
    {
        while (true)
        {
            var position = new Position(_line, _column);
            if (_offset >= _text.Length)
            {
                return new Token(_grammar.End, "", position);
            }

            Symbol best = null;
            var bestLength = 0;
            foreach (var symbol in _grammar.Symbols)
            {
                int length;
                if (symbol.IsLiteral)
                {
                    var name = symbol.Name();
                    length = string.CompareOrdinal(_text, _offset, name, 0, name.Length) == 0 ? name.Length : 0;
                }
                else if (_grammar.Patterns.TryGetValue(symbol, out var pattern))
                {
                    var match = pattern.Match(_text, _offset);
                    length = match.Success ? match.Length : 0;
                }
                else
                {
                    continue;
                }

                if (length > bestLength || (length == bestLength && length > 0 && symbol.IsLiteral && !best.IsLiteral))
                {
                    best = symbol;
                    bestLength = length;
                }
            }

            if (best == null)
            {
                var bad = _text[_offset].ToString();
                _Advance(1);
                return new Token(_grammar.Error, bad, position);
            }

            var text = _text.Substring(_offset, bestLength);
            _Advance(bestLength);
            if (best.Type != SymbolType.Noise)
            {
                return new Token(best, text, position);
            }
        }
    }

    private void _Advance(int length)
    {
        for (var i = 0; i < length; i++, _offset++)
        {
            if (_text[_offset] == '\n')
            {
                _line++;
                _column = 1;
            }
            else
            {
                _column++;
            }
        }
    }
}
