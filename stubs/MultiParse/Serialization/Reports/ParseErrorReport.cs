// Stand-in for the MultiParse expression library (not served by any registry here): what an
// evaluation error tells about where it happened.
namespace MultiParse.Serialization.Reports;

public class ParseErrorReport
{
    public ParseErrorReport(string message, string expression, int position)
    {
        Message = message;
        Expression = expression;
        Position = position;
    }

    public string Message { get; }

    /// <summary>
    /// The expression text, when the error belongs to one.
    /// </summary>
    public string Expression { get; }

    /// <summary>
    /// 0-based position in <see cref="Expression"/>, or -1.
    /// </summary>
    public int Position { get; }

    public override string ToString()
        => Position < 0 ? Message : $"{Message} At {Position}: {Expression}";
}
