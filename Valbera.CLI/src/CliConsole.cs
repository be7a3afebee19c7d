using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valbera.CLI;

/// <summary>
/// Where the command line writes: stdout for results and JSON documents, stderr for messages and
/// progress. Both writers can be replaced (the MCP server, tests); colour is only used on a real console.
/// </summary>
public static class CliConsole
{
    private static TextWriter _out;
    private static TextWriter _error;
    private static readonly object ColorLock = new();

    public static TextWriter Out
    {
        get => _out ?? Console.Out;
        set => _out = value;
    }

    public static TextWriter Error
    {
        get => _error ?? Console.Error;
        set => _error = value;
    }

    /// <summary>--json: stdout holds one JSON document, so every message goes to stderr.</summary>
    public static bool Json { get; set; }

    /// <summary>--progress json: stderr holds NDJSON progress events.</summary>
    public static bool ProgressJson { get; set; }

    /// <summary>Stdout is not a console: a pipe, a file or a replaced writer.</summary>
    public static bool IsOutputRedirected => _out != null || Console.IsOutputRedirected;

    /// <summary>Both stdout and stderr are a console a person reads.</summary>
    public static bool IsInteractive => !IsOutputRedirected && _error == null && !Console.IsErrorRedirected;

    /// <summary>The console's width, or 100 columns where there is no console to ask.</summary>
    public static int Width
    {
        get
        {
            try
            {
                return IsInteractive && Console.WindowWidth > 20 ? Console.WindowWidth - 1 : 100;
            }
            catch (Exception)
            {
                return 100;
            }
        }
    }

    private static readonly JsonSerializerOptions Indented = Options(true);
    private static readonly JsonSerializerOptions OneLine = Options(false);

    private static JsonSerializerOptions Options(bool indented) => new()
    {
        WriteIndented = indented,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>The value as JSON: camelCase names, enums by name, nulls left out.</summary>
    public static string ToJson(object value, bool indented = true)
        => JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), indented ? Indented : OneLine);

    /// <summary>The command's one JSON document on stdout.</summary>
    public static void WriteDocument(object document) => Out.WriteLine(ToJson(document));

    /// <summary>A JSON document on one line of stdout, for a command that writes another after it.</summary>
    public static void WriteLineDocument(object document)
    {
        Out.WriteLine(ToJson(document, false));
        Out.Flush();
    }

    /// <summary>One line, in the colour when the writer is the console itself.</summary>
    public static void WriteLine(TextWriter writer, string text, ConsoleColor? color = null)
    {
        if (color is { } c && IsConsole(writer))
        {
            lock (ColorLock)
            {
                var previous = Console.ForegroundColor;
                Console.ForegroundColor = c;
                writer.Write(text);
                Console.ForegroundColor = previous;
                writer.WriteLine();
            }
            return;
        }

        writer.WriteLine(text);
    }

    /// <summary>Text wrapped to the console's width; lines after the first start with the indent.</summary>
    public static void WriteWrapped(TextWriter writer, string text, ConsoleColor? color = null, string indent = "")
    {
        var lines = Wrap(text, Math.Max(20, Width - indent.Length));
        for (var i = 0; i < lines.Count; i++)
        {
            WriteLine(writer, i == 0 ? lines[i] : indent + lines[i], color);
        }
    }

    /// <summary>
    /// Splits text into lines of at most width characters at spaces; a word longer than that gets a line
    /// of its own, and a line break in the text starts a new line. Always at least one line.
    /// </summary>
    public static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        foreach (var paragraph in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = new StringBuilder();
            foreach (var word in paragraph.Split(' '))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > width)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }
                else if (line.Length > 0)
                {
                    line.Append(' ');
                }
                line.Append(word);
            }
            lines.Add(line.ToString());
        }
        return lines;
    }

    private static bool IsConsole(TextWriter writer)
        => ReferenceEquals(writer, Console.Out) && !Console.IsOutputRedirected
            || ReferenceEquals(writer, Console.Error) && !Console.IsErrorRedirected;
}
