using System.Text;
using System.Text.RegularExpressions;

namespace Valbera.Core.Agents;

/// <summary>
/// Edits TOML config files line-by-line without re-serialising the whole
/// document, so hand-written structure and comments survive.
/// </summary>
/// <remarks>
/// Every value in this format is ours (a command and its arguments), so only
/// the basic-string quoting in <see cref="Basic"/> is full TOML; absent
/// sections and other servers are left exactly as they are.
/// </remarks>
public static class TomlConfigEditor
{
    /// <summary>Written on the line above an added table.</summary>
    public const string Marker = "# Added by Valbera (valberacli agent install). Remove with: valberacli agent uninstall";

    public const string McpServersAssignedMessage =
        "mcp_servers is written as an inline table or dotted keys in this file; Valbera's [mcp_servers.valbera] " +
        "table cannot be added next to it. Add Valbera by hand, or write the servers as [mcp_servers.<name>] tables.";

    private static readonly Regex Header = new(@"^\s*\[\s*mcp_servers\s*\.\s*(?:""valbera""|'valbera'|valbera)\s*(\.[^\]]*)?\]\s*(#.*)?$");
    private static readonly Regex AnyHeader = new(@"^\s*\[");
    private static readonly Regex McpServersHeader = new(@"^\s*\[\s*mcp_servers\s*\]\s*(#.*)?$");
    private static readonly Regex ValberaKey = new(@"^\s*(?:""valbera""|'valbera'|valbera)\s*(=|\.)");
    private static readonly Regex DottedAtRoot = new(@"^\s*mcp_servers\s*\.\s*(?:""valbera""|'valbera'|valbera)\b");
    private static readonly Regex McpServersAtRoot = new(@"^\s*(?:mcp_servers|""mcp_servers""|'mcp_servers')\s*(=|\.)");
    private static readonly Regex StringToken = new(@"""((?:[^""\\]|\\.)*)""|'([^']*)'");

    public sealed class Found
    {
        /// <summary>
        /// Index of the marker line when there is one, otherwise of the first header; -1 when no
        /// header table is present.
        /// </summary>
        public int FirstLine { get; init; } = -1;
        public int LastLine { get; init; } = -1;

        /// <summary>Valbera's table, or an entry still spelled the other way.</summary>
        public bool DefinedElsewhere { get; init; }
        public string Command { get; init; }

        public IReadOnlyList<string> Args { get; init; } = Array.Empty<string>();

        public bool HasMarker { get; init; }
        public string Text { get; init; }
        public bool McpServersAssigned { get; init; }

        /// <summary>
        /// True for a header table, or for a dotted or inline valbera entry even without one.
        /// </summary>
        public bool Exists => FirstLine >= 0 || DefinedElsewhere;
    }

    public static Found Read(string text)
    {
        var lines = SplitLines(text ?? "");
        var first = -1;
        var last = -1;
        var rootTable = true;
        var inMcpServers = false;
        var dotted = false;
        var inline = false;

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Only the first run of valbera headers is taken; a later one past some other table
            // would make the range span that table.
            if (first < 0 && Header.IsMatch(line))
            {
                first = i;
                last = i;
                rootTable = false;
                inMcpServers = false;
                // Take a sub-table that belongs to this one too.
                var j = i + 1;
                // Keeps going through blank lines, keys and further valbera headers such as
                // [mcp_servers.valbera.env]; stops at the first header that belongs to anything
                // else.
                for (; j < lines.Count && (!AnyHeader.IsMatch(lines[j]) || Header.IsMatch(lines[j])); j++)
                {
                    if (lines[j].Trim().Length > 0 && !lines[j].TrimStart().StartsWith('#'))
                    {
                        last = j;
                    }
                    if (Header.IsMatch(lines[j])) last = j;
                }

                // Resumes the outer scan at the header that ended the block, so that header is
                // classified on the next pass.
                i = j - 1;
            }
            else if (AnyHeader.IsMatch(line))
            {
                rootTable = false;
                inMcpServers = McpServersHeader.IsMatch(line);
            }
            else
            {
                // Inside a bare [mcp_servers] table, a key like valbera = {...} or
                // valbera.command = ... defines the server without a header of its own.
                if (inMcpServers && ValberaKey.IsMatch(line)) dotted = true;
                // Root-level keys are checked only until the first header; after that a dotted
                // mcp_servers key would belong to some other table.
                if (rootTable && DottedAtRoot.IsMatch(line)) dotted = true;
                else if (rootTable && McpServersAtRoot.IsMatch(line)) inline = true;
            }
        }

        if (first < 0)
        {
            return new Found { DefinedElsewhere = dotted, McpServersAssigned = inline };
        }

        // The marker is claimed only when it sits directly above the first header, so the range
        // removed then includes it.
        var markerAt = first > 0 && IsMarker(lines[first - 1]);
        var start = markerAt ? first - 1 : first;
        // Command and Args are read from the header's block only, never from comment or marker
        // lines before it.
        var table = lines.Skip(first).Take(last - first + 1).ToList();
        return new Found
        {
            FirstLine = start,
            LastLine = last,
            HasMarker = markerAt,
            DefinedElsewhere = dotted,
            McpServersAssigned = inline,
            Command = StringValue(table, "command"),
            Args = ArrayValue(table, "args"),
            Text = string.Join("\n", table),
        };
    }

    public static IReadOnlyList<string> Table(McpServerCommand command) =>
    [
        Marker,
        "[mcp_servers.valbera]",
        "command = " + Basic(command.Command),
        "args = [" + string.Join(", ", command.Args.Select(Basic)) + "]",
        "tool_timeout_sec = 600",
    ];

    /// <summary>
    /// Adds the table, or replaces an existing one's command in place.
    /// Anything else the user put under it — an enabled flag, an env table —
    /// stays where they left it rather than being reformatted.
    /// </summary>
    public static Edit Upsert(string text, McpServerCommand command)
    {
        text ??= "";
        // A file with any CRLF is written back with CRLF for new lines; otherwise LF.
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var found = Read(text);
        var table = Table(command);

        // Either spelling is "already there" as far as the user is concerned —
        // never add a second [mcp_servers.valbera].
        if (found.DefinedElsewhere && found.FirstLine < 0)
        {
            throw new InvalidOperationException("A valbera MCP server is already defined in this file.");
        }

        // A header table cannot sit beside an mcp_servers inline table or dotted root key, so any
        // such form blocks the edit.
        if (found.McpServersAssigned) throw new InvalidOperationException(McpServersAssignedMessage);

        if (found.FirstLine >= 0) return UpdateCommand(text, found, command, nl);

        var inserted = new StringBuilder(text);
        // Ends the last existing line before appending, so the marker never joins the user's final
        // line.
        if (text.Length > 0 && !text.EndsWith("\n")) inserted.Append(nl);
        // A blank line before the new table so it reads as its own block.
        if (text.Trim().Length > 0) inserted.Append(nl);
        foreach (var line in table) inserted.Append(line).Append(nl);

        return new Edit(inserted.ToString(), table.ToList(), Array.Empty<string>());
    }

    /// <summary>
    /// Replaces (or adds) only the keys Valbera owns, where they already sit.
    /// </summary>
    private static Edit UpdateCommand(string text, Found found, McpServerCommand command, string nl)
    {
        var lines = SplitLines(text);
        var starts = LineStarts(text);
        // The marker line, when present, is one above the header that FirstLine points at.
        var header = found.HasMarker ? found.FirstLine + 1 : found.FirstLine;
        var last = header;
        // Only the header's own keys are edited; a sub-table header inside the range ends the
        // search, so keys like env.command are not touched.
        for (var i = header + 1; i <= found.LastLine && !AnyHeader.IsMatch(lines[i]); i++) last = i;

        int Find(string key)
        {
            for (var i = header + 1; i <= last; i++)
            {
                // The key is inserted into a regex unescaped; only plain word names are passed
                // here.
                if (Regex.IsMatch(lines[i], $@"^\s*{key}\s*="))
                {
                    return i;
                }
            }

            return -1;
        }

        var commandLine = "command = " + Basic(command.Command);
        var argsLine = "args = [" + string.Join(", ", command.Args.Select(Basic)) + "]";

        var c = Find("command");
        var a = Find("args");

        // args may span lines; replace the whole array.
        var argsEnd = a;
        // Stops at the first line holding ']' after the '=' (on the first line only), but never
        // past the table's last key line; a ']' inside a quoted argument ends the scan early.
        while (a >= 0 && argsEnd < last && !lines[argsEnd].Substring(argsEnd == a ? lines[a].IndexOf('=') : 0).Contains(']'))
        {
            argsEnd++;
        }

        var oldCommand = c >= 0 ? lines[c] : null;
        var oldArgs = a >= 0 ? lines.Skip(a).Take(argsEnd - a + 1).ToList() : null;

        int End(int line) => starts[line] + lines[line].Length;

        var edits = new List<(int Start, int End, string Replacement)>();
        if (a >= 0)
        {
            edits.Add((starts[a], End(argsEnd), argsLine));
        }
        if (c >= 0)
        {
            edits.Add((starts[c], End(c), commandLine));
        }
        if (c < 0 && a < 0)
        {
            // Inserted at the end of the header line, before its line break, so the new keys
            // become the first lines under the header in the file's own line ending.
            edits.Add((End(header), End(header), nl + commandLine + nl + argsLine));
        }
        else if (c < 0)
        {
            edits.Add((End(header), End(header), nl + commandLine));
        }
        else if (a < 0)
        {
            edits.Add((End(c), End(c), nl + argsLine));
        }

        var result = text;
        // Applied from the highest start offset down, so an earlier splice never shifts the
        // offsets of one still to come; the inserts at End(header) or End(c) sit after any
        // replacement on those lines.
        foreach (var (start, end, replacement) in edits.OrderByDescending(e => e.Start))
        {
            result = result[..start] + replacement + result[end..];
        }

        // LinesRemoved reports the original lines even when they match the new ones exactly.
        var lost = new List<string>();
        if (oldCommand is not null) lost.Add(oldCommand);
        if (oldArgs is not null) lost.AddRange(oldArgs);

        return new Edit(result, new List<string> { commandLine, argsLine }, lost);
    }

    public static Edit Remove(string text)
    {
        var found = Read(text);
        if (found.FirstLine < 0) return null;

        var lines = SplitLines(text);
        var first = found.FirstLine;
        var last = found.LastLine;
        // Blank lines inside the removed range are dropped from the report but still deleted from
        // the text.
        var removed = lines.Skip(first).Take(last - first + 1).Where(l => l.Trim().Length > 0).ToList();

        // Take the blank line that was separating us off with us, not both.
        if (first > 0 && lines[first - 1].Trim().Length == 0) first--;
        else if (last + 1 < lines.Count - 1 && lines[last + 1].Trim().Length == 0) last++;

        var starts = LineStarts(text);
        var from = starts[first];
        // The range runs through the next line's start, taking the trailing line break with it.
        var to = last + 1 < lines.Count ? starts[last + 1] : text.Length;
        // Where the table runs to the end of the file, drop back to the end of
        // the line before it rather than leaving a stray newline behind.
        if (last + 1 == lines.Count && first > 0) from = starts[first - 1] + lines[first - 1].Length;

        return new Edit(text[..from] + text[to..], Array.Empty<string>(), removed);
    }

    /// <summary>A basic string, with the control characters TOML forbids escaped.</summary>
    public static string Basic(string value)
    {
        var sb = new StringBuilder("\"");
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                default:
                    if (char.IsControl(ch))
                    {
                        sb.Append($"\\u{(int)ch:X4}");
                    }
                    else
                    {
                        sb.Append(ch);
                    }

                    break;
            }
        }

        return sb.Append('"').ToString();
    }

    private static bool IsMarker(string line) =>
        line.TrimStart().StartsWith("# Added by Valbera", StringComparison.Ordinal);

    /// <summary>
    /// Line indices line up with LineStarts because both count only '\n'; a trailing '\n' gives one
    /// final empty element.
    /// </summary>
    private static List<string> SplitLines(string text) =>
        text.Replace("\r\n", "\n").Split('\n').ToList();

    private static List<int> LineStarts(string text)
    {
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n') starts.Add(i + 1);
        }

        return starts;
    }

    private static string StringValue(List<string> table, string key)
    {
        var line = table.FirstOrDefault(l => Regex.IsMatch(l, $@"^\s*{key}\s*="));
        if (line is null) return null;
        var m = StringToken.Match(line[(line.IndexOf('=') + 1)..]);
        return m.Success ? Unescape(m) : null;
    }

    private static IReadOnlyList<string> ArrayValue(List<string> table, string key)
    {
        var start = table.FindIndex(l => Regex.IsMatch(l, $@"^\s*{key}\s*="));
        if (start < 0) return Array.Empty<string>();

        var sb = new StringBuilder(table[start][(table[start].IndexOf('=') + 1)..]);
        // Joins following lines until a ']' appears, so a multi-line array is read as one body.
        for (var i = start + 1; i < table.Count && !sb.ToString().Contains(']'); i++)
        {
            sb.Append(' ').Append(table[i]);
        }

        var body = sb.ToString();
        var end = body.IndexOf(']');
        if (end >= 0) body = body[..end];

        return StringToken.Matches(body).Select(Unescape).ToList();
    }

    private static string Unescape(Match m)
    {
        // A single-quoted literal string keeps its backslashes exactly.
        if (m.Groups[2].Success) return m.Groups[2].Value;

        // Unknown escapes keep the character after the backslash, so \" gives " and \\ gives \.
        return Regex.Replace(m.Groups[1].Value, @"\\(u[0-9A-Fa-f]{4}|.)", e =>
        {
            var body = e.Groups[1].Value;
            return body switch
            {
                "n" => "\n",
                "t" => "\t",
                "r" => "\r",
                _ when body.StartsWith('u') && body.Length == 5 => ((char)Convert.ToInt32(body[1..], 16)).ToString(),
                _ => body,
            };
        });
    }

    public sealed record Edit(string Text, IReadOnlyList<string> LinesAdded, IReadOnlyList<string> LinesRemoved);
}
