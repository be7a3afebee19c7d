// Stand-in for the MultiParse expression library (not served by any registry here): an expression
// reader and evaluator. The language: literals and names of the enabled data types, function calls
// Name(a, b), parentheses, and by falling precedence the operators
//   ! -(unary)   * / %   + -   < <= > >=   == !=   &&   ^   ||   c ? a : b
// && and || evaluate their right side only when needed.
using MultiParse.Default;

namespace MultiParse;

public class Expression
{
    private readonly List<MPDataType> _dataTypes;
    private readonly MPDefault.Operators _operators;

    public Expression(MPDefault.DataTypes dataTypes, MPDefault.Operators operators, MPDefault.Functions functions)
    {
        _dataTypes = MPDefault.CreateDataTypes(dataTypes);
        _operators = operators;
        Functions = MPDefault.CreateFunctions(functions);
    }

    /// <summary>
    /// The callable functions; one added later wins over an earlier one of the same name.
    /// </summary>
    public List<MPFunction> Functions { get; }

    /// <summary>
    /// The enabled data types of the given type (or derived from it).
    /// </summary>
    public List<MPDataType> FindDataType(Type type) => _dataTypes.Where(type.IsInstanceOfType).ToList();

    public object Evaluate(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            throw new MultiParseException("The expression is empty.", expression, 0);
        }
        return new Reader(this, expression).ReadAll()();
    }

    private static object _Value(object value) => value is MPVariableInstance variable ? variable.Value : value;

    /// <summary>
    /// Reads the text by recursive descent into a tree of closures that evaluate it.
    /// </summary>
    private class Reader(Expression owner, string text)
    {
        private int _pos;

        public Func<object> ReadAll()
        {
            var node = _Conditional();
            _SkipSpace();
            if (_pos < text.Length)
            {
                throw _Error($"Unexpected '{text[_pos]}'.");
            }
            return node;
        }

        private Func<object> _Conditional()
        {
            var condition = _Or();
            if (!_Accept("?", MPDefault.Operators.Conditional))
            {
                return condition;
            }
            var whenTrue = _Conditional();
            if (!_Accept(":", MPDefault.Operators.Conditional))
            {
                throw _Error("Expected ':'.");
            }
            var whenFalse = _Conditional();
            return () => MPValues.ToBool(condition()) ? whenTrue() : whenFalse();
        }

        private Func<object> _Or()
        {
            var left = _ExclusiveOr();
            while (_Accept("||", MPDefault.Operators.Or))
            {
                var l = left;
                var r = _ExclusiveOr();
                left = () => MPValues.ToBool(l()) || MPValues.ToBool(r());
            }
            return left;
        }

        private Func<object> _ExclusiveOr()
        {
            var left = _And();
            while (_Accept("^", MPDefault.Operators.ExclusiveOr))
            {
                var l = left;
                var r = _And();
                left = () => MPValues.ToBool(l()) ^ MPValues.ToBool(r());
            }
            return left;
        }

        private Func<object> _And()
        {
            var left = _Equality();
            while (_Accept("&&", MPDefault.Operators.And))
            {
                var l = left;
                var r = _Equality();
                left = () => MPValues.ToBool(l()) && MPValues.ToBool(r());
            }
            return left;
        }

        private Func<object> _Equality()
        {
            var left = _Relational();
            while (true)
            {
                var l = left;
                if (_Accept("==", MPDefault.Operators.Equal))
                {
                    var r = _Relational();
                    left = () => MPValues.AreEqual(l(), r());
                }
                else if (_Accept("!=", MPDefault.Operators.NotEqual))
                {
                    var r = _Relational();
                    left = () => !MPValues.AreEqual(l(), r());
                }
                else
                {
                    return left;
                }
            }
        }

        private Func<object> _Relational()
        {
            var left = _Additive();
            while (true)
            {
                Func<int, bool> test;
                if (_Accept("<=", MPDefault.Operators.LessOrEqual)) test = c => c <= 0;
                else if (_Accept(">=", MPDefault.Operators.GreaterOrEqual)) test = c => c >= 0;
                else if (_Accept("<", MPDefault.Operators.Less)) test = c => c < 0;
                else if (_Accept(">", MPDefault.Operators.Greater)) test = c => c > 0;
                else return left;

                var l = left;
                var r = _Additive();
                left = () => test(MPValues.Compare(l(), r()));
            }
        }

        private Func<object> _Additive()
        {
            var left = _Multiplicative();
            while (true)
            {
                var l = left;
                if (_Accept("+", MPDefault.Operators.Add))
                {
                    var r = _Multiplicative();
                    left = () => _Add(l(), r());
                }
                else if (_Accept("-", MPDefault.Operators.Subtract))
                {
                    var r = _Multiplicative();
                    left = () => MPValues.ToNumber(l()) - MPValues.ToNumber(r());
                }
                else
                {
                    return left;
                }
            }
        }

        // Numbers add; when either side is text the two are joined as text.
        private static object _Add(object left, object right)
            => (left is string || right is string) && !(MPValues.IsNumberType(left) && MPValues.IsNumberType(right))
                ? MPValues.ToText(left) + MPValues.ToText(right)
                : MPValues.ToNumber(left) + MPValues.ToNumber(right);

        private Func<object> _Multiplicative()
        {
            var left = _Unary();
            while (true)
            {
                Func<decimal, decimal, decimal> op;
                if (_Accept("*", MPDefault.Operators.Multiply)) op = (a, b) => a * b;
                else if (_Accept("/", MPDefault.Operators.Divide)) op = (a, b) => a / b;
                else if (_Accept("%", MPDefault.Operators.Modulo)) op = (a, b) => a % b;
                else return left;

                var l = left;
                var r = _Unary();
                left = () => op(MPValues.ToNumber(l()), MPValues.ToNumber(r()));
            }
        }

        private Func<object> _Unary()
        {
            if (_Accept("!", MPDefault.Operators.Not))
            {
                var operand = _Unary();
                return () => !MPValues.ToBool(operand());
            }
            if (_Accept("-", MPDefault.Operators.Negate))
            {
                var operand = _Unary();
                return () => -MPValues.ToNumber(operand());
            }
            return _Primary();
        }

        private Func<object> _Primary()
        {
            _SkipSpace();
            if (_pos >= text.Length)
            {
                throw _Error("Unexpected end of the expression.");
            }

            if (text[_pos] == '(')
            {
                _pos++;
                var inner = _Conditional();
                _Expect(')');
                return inner;
            }

            var name = MPValues.ReadName(text, _pos);
            if (name.Length > 0 && _NextAfter(_pos + name.Length) == '(')
            {
                return _Call(name);
            }

            foreach (var dataType in owner._dataTypes)
            {
                if (dataType.TryRead(text, _pos, out var length, out var value))
                {
                    _pos += length;
                    return value is MPVariableInstance variable ? () => variable.Value : () => value;
                }
            }
            throw _Error(name.Length > 0 ? $"Unknown name '{name}'." : $"Unexpected '{text[_pos]}'.");
        }

        private Func<object> _Call(string name)
        {
            var at = _pos;
            var function = owner.Functions.LastOrDefault(e => e.Matches(name)) ?? throw _Error($"Unknown function '{name}'.");
            _pos += name.Length;
            _Expect('(');

            var args = new List<Func<object>>();
            if (_NextAfter(_pos) == ')')
            {
                _Expect(')');
            }
            else
            {
                do
                {
                    args.Add(_Conditional());
                    _SkipSpace();
                } while (_pos < text.Length && text[_pos] == ',' && ++_pos > 0);
                _Expect(')');
            }

            return () =>
            {
                var stack = new Stack<object>();
                foreach (var arg in args)
                {
                    stack.Push(arg());
                }
                function.Execute(stack, args.Count);
                if (stack.Count == 0)
                {
                    throw new MultiParseException($"Function {name}() gave no result.", text, at);
                }
                return _Value(stack.Pop());
            };
        }

        /// <summary>
        /// Takes the operator when it is next (and not the start of a longer one); an operator left
        /// out of the expression's set is an error.
        /// </summary>
        private bool _Accept(string op, MPDefault.Operators flag)
        {
            _SkipSpace();
            if (string.CompareOrdinal(text, _pos, op, 0, op.Length) != 0)
            {
                return false;
            }
            var next = _pos + op.Length < text.Length ? text[_pos + op.Length] : '\0';
            if (op is "<" or ">" or "!" && next == '=')
            {
                return false;
            }
            if (!owner._operators.HasFlag(flag))
            {
                throw _Error($"Operator '{op}' is not available.");
            }
            _pos += op.Length;
            return true;
        }

        private void _Expect(char c)
        {
            _SkipSpace();
            if (_pos >= text.Length || text[_pos] != c)
            {
                throw _Error($"Expected '{c}'.");
            }
            _pos++;
        }

        private char _NextAfter(int position)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
            return position < text.Length ? text[position] : '\0';
        }

        private void _SkipSpace()
        {
            while (_pos < text.Length && char.IsWhiteSpace(text[_pos])) _pos++;
        }

        private MultiParseException _Error(string message) => new(message, text, _pos);
    }
}
