// Stand-in for the GOLD parser engine (not served by any registry here): the grammar reader and
// table builder. A grammar is plain text:
//   ! a comment line
//   start <nonterminal>
//   terminal Name /.NET regular expression/      a token read from the input
//   noise Name /.NET regular expression/         read and skipped (white space)
//   <head> ::= symbols | symbols                 a rule; a line starting with '|' adds alternatives
// In a rule, <name> is a nonterminal, 'text' a literal terminal and a bare Name a declared terminal.
// Productions are numbered in the order they are written. SLR(1) tables are built on load; a
// grammar whose tables would hold a conflict is refused.
using System.Text.RegularExpressions;

namespace GOLD;

internal enum ActionKind
{
    Shift,
    Reduce,
    Accept,
}

internal readonly record struct LRAction(ActionKind Kind, int Value);

internal class Grammar
{
    public List<Symbol> Symbols { get; } = new();
    public List<Production> Productions { get; } = new();
    public Symbol End { get; private set; }
    public Symbol Error { get; private set; }
    public Dictionary<Symbol, Regex> Patterns { get; } = new();
    public List<Dictionary<int, LRAction>> Actions { get; } = new();
    public List<Dictionary<int, int>> Gotos { get; } = new();

    private Symbol _start;

    /// <summary>
    /// GOLD's engine loads tables compiled by the GOLD Builder from a binary grammar file, whereas
    /// this stub takes grammar text and builds its tables itself.
    /// </summary>
    public static Grammar Read(string text)
    {
        var g = new Grammar();
        g.End = g._Add("EOF", SymbolType.End);
        g.Error = g._Add("Error", SymbolType.Error);

        var rules = new List<(string Head, List<string> Handle)>();
        string startName = null;
        string head = null;
        var lineNo = 0;
        foreach (var raw in text.Split('\n'))
        {
            lineNo++;
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('!'))
            {
                continue;
            }

            if (line.StartsWith("start "))
            {
                startName = _NonterminalName(line[6..].Trim(), lineNo);
            }
            else if (line.StartsWith("terminal ") || line.StartsWith("noise "))
            {
                var noise = line.StartsWith("noise ");
                var rest = line[(noise ? 6 : 9)..].Trim();
                var first = rest.IndexOf('/');
                var last = rest.LastIndexOf('/');
                if (first <= 0 || last <= first)
                {
                    throw new InvalidDataException($"Grammar line {lineNo}: expected 'Name /pattern/'.");
                }
                var symbol = g._Add(rest[..first].Trim(), noise ? SymbolType.Noise : SymbolType.Content);
                // GOLD scans with one DFA from its compiled tables, whereas here each declared
                // terminal gets its own .NET regex, anchored by \G so it matches only at the
                // position where matching starts.
                g.Patterns[symbol] = new Regex(@"\G(?:" + rest[(first + 1)..last] + ")", RegexOptions.CultureInvariant);
            }
            else if (line.StartsWith('<') && line.Contains("::="))
            {
                var at = line.IndexOf("::=", StringComparison.Ordinal);
                head = _NonterminalName(line[..at].Trim(), lineNo);
                foreach (var handle in _Alternatives(line[(at + 3)..], lineNo))
                {
                    rules.Add((head, handle));
                }
            }
            else if (line.StartsWith('|') && head != null)
            {
                foreach (var handle in _Alternatives(line[1..], lineNo))
                {
                    rules.Add((head, handle));
                }
            }
            else
            {
                throw new InvalidDataException($"Grammar line {lineNo}: cannot read '{line}'.");
            }
        }

        if (startName == null || rules.Count == 0)
        {
            throw new InvalidDataException("Grammar has no start symbol or no rules.");
        }

        // Literal terminals in the order they first appear, then the nonterminals.
        foreach (var item in rules.SelectMany(e => e.Handle).Where(e => e.StartsWith('\'')))
        {
            var name = item[1..^1];
            if (!g.Symbols.Any(e => e.IsLiteral && e.Name() == name))
            {
                g.Symbols.Add(new Symbol(name, SymbolType.Content, g.Symbols.Count, literal: true));
            }
        }
        foreach (var name in rules.Select(e => e.Head).Distinct())
        {
            g._Add(name, SymbolType.Nonterminal);
        }

        foreach (var (ruleHead, handle) in rules)
        {
            var symbols = handle.Select(item => g._Find(item)).ToList();
            g.Productions.Add(new Production(g._Find("<" + ruleHead + ">"), symbols, g.Productions.Count));
        }
        g._start = g._Find("<" + startName + ">");

        g._BuildTables();
        return g;
    }

    private Symbol _Add(string name, SymbolType type)
    {
        if (Symbols.Any(e => !e.IsLiteral && e.Name() == name))
        {
            throw new InvalidDataException($"Grammar symbol '{name}' is declared twice.");
        }
        var symbol = new Symbol(name, type, Symbols.Count);
        Symbols.Add(symbol);
        return symbol;
    }

    private Symbol _Find(string item)
    {
        Symbol found;
        if (item.StartsWith('<'))
        {
            found = Symbols.FirstOrDefault(e => e.Type == SymbolType.Nonterminal && e.Name() == item[1..^1]);
        }
        else if (item.StartsWith('\''))
        {
            found = Symbols.FirstOrDefault(e => e.IsLiteral && e.Name() == item[1..^1]);
        }
        else
        {
            found = Symbols.FirstOrDefault(e => e.Type == SymbolType.Content && !e.IsLiteral && e.Name() == item);
        }
        return found ?? throw new InvalidDataException($"Grammar symbol {item} is used but never defined.");
    }

    private static string _NonterminalName(string text, int lineNo)
    {
        if (text.Length < 3 || text[0] != '<' || text[^1] != '>')
        {
            throw new InvalidDataException($"Grammar line {lineNo}: '{text}' is no <nonterminal>.");
        }
        return text[1..^1];
    }

    /// <summary>
    /// Splits a rule's right side into alternatives, each a list of items: "&lt;name&gt;", "'text'"
    /// or a bare terminal name. An empty alternative is an empty handle.
    /// </summary>
    private static List<List<string>> _Alternatives(string text, int lineNo)
    {
        var result = new List<List<string>> { new() };
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '|')
            {
                result.Add(new());
                i++;
            }
            else if (c == '<' || c == '\'')
            {
                var close = text.IndexOf(c == '<' ? '>' : '\'', i + 1);
                if (close < 0)
                {
                    throw new InvalidDataException($"Grammar line {lineNo}: unclosed {c}.");
                }
                result[^1].Add(text[i..(close + 1)]);
                i = close + 1;
            }
            else
            {
                var start = i;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '-'))
                {
                    i++;
                }
                if (i == start)
                {
                    throw new InvalidDataException($"Grammar line {lineNo}: unexpected '{c}'.");
                }
                result[^1].Add(text[start..i]);
            }
        }
        return result;
    }

    // Rule -1 is the added start rule: S' ::= <start>.
    private int _Length(int rule) => rule < 0 ? 1 : Productions[rule].Handle().Count();

    private Symbol _At(int rule, int dot) => rule < 0 ? _start : Productions[rule].Handle()[dot];

    private void _BuildTables()
    {
        // Nullable and FIRST sets of the nonterminals (terminal indices).
        var nullable = new HashSet<Symbol>();
        var first = Symbols.Where(e => e.Type == SymbolType.Nonterminal).ToDictionary(e => e, _ => new HashSet<int>());
        var follow = first.Keys.ToDictionary(e => e, _ => new HashSet<int>());
        follow[_start].Add(End.TableIndex());

        bool changed;
        do
        {
            changed = false;
            foreach (var p in Productions)
            {
                var allNullable = true;
                foreach (var s in p.Handle())
                {
                    if (s.Type == SymbolType.Nonterminal)
                    {
                        foreach (var t in first[s])
                        {
                            changed |= first[p.Head()].Add(t);
                        }
                        if (nullable.Contains(s))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        changed |= first[p.Head()].Add(s.TableIndex());
                    }
                    allNullable = false;
                    break;
                }
                if (allNullable)
                {
                    changed |= nullable.Add(p.Head());
                }
            }
        } while (changed);

        do
        {
            changed = false;
            foreach (var p in Productions)
            {
                var handle = p.Handle();
                for (var i = 0; i < handle.Count(); i++)
                {
                    if (handle[i].Type != SymbolType.Nonterminal)
                    {
                        continue;
                    }
                    var restNullable = true;
                    for (var j = i + 1; j < handle.Count() && restNullable; j++)
                    {
                        var s = handle[j];
                        if (s.Type == SymbolType.Nonterminal)
                        {
                            foreach (var t in first[s])
                            {
                                changed |= follow[handle[i]].Add(t);
                            }
                            restNullable = nullable.Contains(s);
                        }
                        else
                        {
                            changed |= follow[handle[i]].Add(s.TableIndex());
                            restNullable = false;
                        }
                    }
                    if (restNullable)
                    {
                        foreach (var t in follow[p.Head()])
                        {
                            changed |= follow[handle[i]].Add(t);
                        }
                    }
                }
            }
        } while (changed);

        // The LR(0) item sets; an item is (rule, dot).
        var states = new List<HashSet<(int Rule, int Dot)>>();
        var keys = new Dictionary<string, int>();

        int StateOf(IEnumerable<(int Rule, int Dot)> kernel)
        {
            var items = _Closure(kernel);
            var key = string.Join(";", items.OrderBy(e => e.Rule).ThenBy(e => e.Dot).Select(e => $"{e.Rule},{e.Dot}"));
            if (!keys.TryGetValue(key, out var index))
            {
                index = states.Count;
                keys[key] = index;
                states.Add(items);
                Actions.Add(new());
                Gotos.Add(new());
            }
            return index;
        }

        StateOf([(-1, 0)]);
        for (var s = 0; s < states.Count; s++)
        {
            var items = states[s];
            foreach (var group in items.Where(e => e.Dot < _Length(e.Rule)).GroupBy(e => _At(e.Rule, e.Dot)))
            {
                var target = StateOf(group.Select(e => (e.Rule, e.Dot + 1)));
                if (group.Key.Type == SymbolType.Nonterminal)
                {
                    Gotos[s][group.Key.TableIndex()] = target;
                }
                else
                {
                    _SetAction(s, group.Key.TableIndex(), new LRAction(ActionKind.Shift, target));
                }
            }
            foreach (var item in items.Where(e => e.Dot == _Length(e.Rule)))
            {
                if (item.Rule < 0)
                {
                    _SetAction(s, End.TableIndex(), new LRAction(ActionKind.Accept, 0));
                    continue;
                }
                // Reductions go on every FOLLOW terminal of the rule's head, which is SLR(1); GOLD
                // builds LALR(1) tables, so some grammars GOLD accepts meet a conflict here.
                foreach (var t in follow[Productions[item.Rule].Head()])
                {
                    _SetAction(s, t, new LRAction(ActionKind.Reduce, item.Rule));
                }
            }
        }
    }

    private HashSet<(int Rule, int Dot)> _Closure(IEnumerable<(int Rule, int Dot)> kernel)
    {
        var items = new HashSet<(int Rule, int Dot)>(kernel);
        var work = new Stack<(int Rule, int Dot)>(items);
        while (work.Count > 0)
        {
            var (rule, dot) = work.Pop();
            if (dot >= _Length(rule))
            {
                continue;
            }
            var next = _At(rule, dot);
            if (next.Type != SymbolType.Nonterminal)
            {
                continue;
            }
            foreach (var p in Productions.Where(e => e.Head() == next))
            {
                if (items.Add((p.TableIndex(), 0)))
                {
                    work.Push((p.TableIndex(), 0));
                }
            }
        }
        return items;
    }

    private void _SetAction(int state, int terminal, LRAction action)
    {
        if (Actions[state].TryGetValue(terminal, out var existing) && existing != action)
        {
            throw new InvalidDataException(
                $"Grammar is not SLR(1): state {state} has both {existing.Kind} {existing.Value} and {action.Kind} {action.Value} on {Symbols[terminal].Text()}.");
        }
        Actions[state][terminal] = action;
    }
}
