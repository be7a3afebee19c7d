using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valbera.Core.Agents;

/// <summary>
/// Targeted, formatting-preserving edits on a JSON configuration file.
///
/// The file is a JSON file that the user may have formatted by hand, with comments and blank lines
/// between the keys. Re-rendering it with a JSON serializer would throw all of that away on every edit.
/// This editor rewrites only the bytes of the member being changed: its name, the colon, its value and
/// the comma that belongs to it. Every other byte of the file stays in place, including comments (the
/// reader runs with <c>CommentHandling.Skip</c>, so it tolerates them) and blank lines.
///
/// Entries are addressed through a <paramref name="container"/>, a member of the root object whose
/// value is an object, and the entry named <paramref name="entry"/> inside it.
///
/// An empty or whitespace-only document has no root object; <see cref="Found.RootStart"/> stays
/// negative for it. A non-empty document that is not a single JSON object is refused with a
/// <see cref="JsonException"/> rather than being overwritten.
/// </summary>
public static class JsonConfigEditor
{
    private static readonly JsonReaderOptions ReaderOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    private static readonly JsonSerializerOptions ValueOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public sealed record Member(string Name, int NameStart, int ValueStart, int ValueEnd);

    /// <summary>
    /// Where the pieces of a configuration already live.
    /// </summary>
    /// <param name="RootStart">Start of the root object, or -1 for an empty document.</param>
    /// <param name="RootEnd">One past the end of the root object, or -1 when
    /// <paramref name="RootStart"/> is -1.</param>
    /// <param name="Container">The container member, or null when the file does not define it.</param>
    /// <param name="ContainerIsObject">Whether the container member's value is an object. A member that is
    /// not an object cannot hold entries of its own.</param>
    /// <param name="Entry">The entry inside the container, or null when the container does not define
    /// it.</param>
    /// <param name="EntryValue">The entry's value parsed as a node, or null when there is no entry.</param>
    public sealed class Found
    {
        public int RootStart { get; init; } = -1;
        public int RootEnd { get; init; } = -1;
        public Member? Container { get; init; }
        public bool ContainerIsObject { get; init; }
        public Member? Entry { get; init; }
        public JsonNode? EntryValue { get; init; }
    }

    /// <summary>
    /// The result of an edit.
    /// </summary>
    /// <param name="Text">The whole file, edited.</param>
    /// <param name="LinesAdded">The snippet the edit inserted, one entry per non-blank line. Empty for a
    /// removal.</param>
    /// <param name="LinesRemoved">The snippet the edit deleted, one entry per non-blank line. Empty for an
    /// insertion.</param>
    public sealed record Edit(
        string Text,
        IReadOnlyList<string> LinesAdded,
        IReadOnlyList<string> LinesRemoved);

    public static Found Read(string text, string container, string entry)
    {
        // The reader works on the text without its BOM; offset is 1 when one was stripped, and
        // OffsetMap adds it back so every returned position indexes the original text.
        var body = StripBom(text, out var offset);
        if (string.IsNullOrWhiteSpace(body))
        {
            return new Found();
        }

        var bytes = Encoding.UTF8.GetBytes(body);
        var map = new OffsetMap(body, bytes, offset);
        var (rootStart, rootEnd) = RootSpan(bytes);

        var found = Members(bytes, rootStart, rootEnd, map).FirstOrDefault(m => m.Name == container);
        if (found is null)
        {
            return new Found { RootStart = map.Char(rootStart), RootEnd = map.Char(rootEnd) };
        }

        var start = map.Byte(found.ValueStart);
        var end = map.Byte(found.ValueEnd);
        // The container's value start is a byte offset again here so its first byte can be
        // checked; only an object value is scanned for entries.
        var isObject = bytes[start] == (byte)'{';

        Member? current = null;
        JsonNode? value = null;
        if (isObject)
        {
            current = Members(bytes, start, end, map).FirstOrDefault(m => m.Name == entry);
            if (current is not null)
            {
                // Member offsets are already mapped to chars in the original text, so they slice
                // text rather than body.
                var memberText = text[current.ValueStart..current.ValueEnd];
                value = JsonNode.Parse(
                    memberText,
                    documentOptions: new JsonDocumentOptions
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = JsonCommentHandling.Skip
                    });
            }
        }

        return new Found
        {
            RootStart = map.Char(rootStart),
            RootEnd = map.Char(rootEnd),
            Container = found,
            ContainerIsObject = isObject,
            Entry = current,
            EntryValue = value
        };
    }

    /// <summary>
    /// Sets <paramref name="entry"/> inside <paramref name="container"/> to <paramref name="value"/>,
    /// appending a rendered member to the end of the container's object when it does not already exist.
    /// An existing entry has only its value rewritten in place and every other byte of the file is left
    /// where it was. A missing container is created at the end of the root object; an empty document
    /// becomes <c>{</c><paramref name="container"/>: {<paramref name="entry"/>: ...}}. A container member
    /// that exists but is not an object is left untouched and the edit throws, since an entry has no home.
    /// </summary>
    public static Edit Upsert(string? text, string container, string entry, JsonNode value)
    {
        text ??= "";
        var found = Read(text, container, entry);
        // The new text uses "\r\n" when the file already has one anywhere, else "\n".
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";

        if (found.RootStart < 0)
        {
            var root = new JsonObject { [container] = new JsonObject { [entry] = value.DeepClone() } };
            var rendered = Render(root, "", "  ", nl) + nl;
            // An empty document keeps its BOM when it had one.
            var body = (text.StartsWith('\uFEFF') ? "\uFEFF" : "") + rendered;
            return new Edit(body, Lines(rendered), []);
        }

        var unit = IndentUnit(text, found);

        if (found.Entry is not null)
        {
            // Nested lines of the new value are indented relative to the line that holds the
            // entry's name.
            var indent = LineIndent(text, found.Entry.NameStart);
            var renderedValue = Render(value, indent, unit, nl);
            var previous = text[found.Entry.ValueStart..found.Entry.ValueEnd];
            return new Edit(
                text[..found.Entry.ValueStart] + renderedValue
                    + text[found.Entry.ValueEnd..],
                Lines(indent + "\"" + entry + "\": " + renderedValue),
                Lines(indent + "\"" + entry + "\": " + previous));
        }

        if (found.Container is not null)
        {
            if (!found.ContainerIsObject)
            {
                throw new JsonException($"\"{container}\" is not an object.");
            }

            var indent = LineIndent(text, found.Container.NameStart);
            var members = MembersAt(text, found.Container.ValueStart, found.Container.ValueEnd);
            // New members copy the indentation of the first existing member; an empty object gets
            // its own indentation plus one unit.
            var innerIndent = members.Count > 0
                ? LineIndent(text, members[0].NameStart)
                : indent + unit;
            return Insert(
                text,
                found.Container.ValueStart,
                found.Container.ValueEnd,
                members,
                innerIndent,
                indent,
                nl,
                Quote(entry) + ": " + Render(value, innerIndent, unit, nl));
        }

        var rootIndent = LineIndent(text, found.RootStart);
        var rootMembers = MembersAt(text, found.RootStart, found.RootEnd);
        var memberIndent = rootMembers.Count > 0
            ? LineIndent(text, rootMembers[0].NameStart)
            : rootIndent + unit;
        return Insert(
            text,
            found.RootStart,
            found.RootEnd,
            rootMembers,
            memberIndent,
            rootIndent,
            nl,
            Quote(container) + ": " + Render(new JsonObject { [entry] = value.DeepClone() }, memberIndent, unit, nl));
    }

    /// <summary>
    /// Removes <paramref name="entry"/> from <paramref name="container"/>. The comma that separated the
    /// removed entry from its neighbours is taken with it, so the object stays valid JSON. Returns
    /// <c>null</c> when the file has no such entry. This never removes the containing member itself,
    /// even when it leaves the container empty.
    /// </summary>
    public static Edit? Remove(string text, string container, string entry)
    {
        var found = Read(text, container, entry);
        if (found.Entry is null)
        {
            return null;
        }

        var members = MembersAt(text, found.Container!.ValueStart, found.Container.ValueEnd);
        // Members are matched by the position of their name, so a repeated name still picks the
        // same member Read found.
        var index = members.FindIndex(m => m.NameStart == found.Entry.NameStart);
        return RemoveMember(text, found.Container.ValueStart, found.Container.ValueEnd, members, index);
    }

    /// <summary>
    /// Removes <paramref name="container"/> from the root object when it exists as an empty object.
    /// Refuses (returns <c>null</c>) when the container is missing, is not an object, or still has
    /// anything inside it.
    /// </summary>
    public static Edit? RemoveEmptyContainer(string text, string container)
    {
        // An empty entry name is passed because only the container is needed.
        var found = Read(text, container, "");
        if (found.Container is null || !found.ContainerIsObject)
        {
            return null;
        }

        // Everything between the braces, comments included, must be whitespace for the container
        // to count as empty.
        if (text.Substring(
                found.Container.ValueStart + 1,
                found.Container.ValueEnd - found.Container.ValueStart - 2)
            .Trim().Length > 0)
        {
            return null;
        }

        var members = MembersAt(text, found.RootStart, found.RootEnd);
        var index = members.FindIndex(m => m.NameStart == found.Container.NameStart);
        return RemoveMember(text, found.RootStart, found.RootEnd, members, index);
    }

    /// <summary>
    /// True when a configuration file carries no entries at all: it is empty, or it is an object with
    /// nothing in it. A comment, or anything else in the file, makes it non-empty.
    /// </summary>
    public static bool IsEmptyDocument(string text)
    {
        var body = StripBom(text ?? "", out _).Trim();
        if (body.Length == 0)
        {
            return true;
        }
        // Only a brace pair holding whitespace alone counts as empty; a comment anywhere makes the
        // file non-empty.
        if (!body.StartsWith('{') || !body.EndsWith('}'))
        {
            return false;
        }
        return body[1..^1].Trim().Length == 0;
    }

    private static Edit RemoveMember(
        string text,
        int objectStart,
        int objectEnd,
        List<Member> members,
        int index)
    {
        var member = members[index];
        var removedFrom = member.NameStart;
        var removedTo = member.ValueEnd;
        var last = index == members.Count - 1;
        var removed = text[member.NameStart..member.ValueEnd];

        // The last member, separated from the previous one by nothing but whitespace and a single comma:
        // cut from the end of the previous value, so that comma goes with it.
        if (last && index > 0)
        {
            // A comma after the last member is a trailing comma; in that case the general path
            // below removes it along with the member.
            var after = SkipSpaces(text, removedTo);
            if (after >= objectEnd || text[after] != ',')
            {
                var description = text[members[index - 1].ValueEnd..removedFrom];
                // Only whitespace and at most one comma between the previous value and this
                // member: cutting from the previous value's end drops that comma and the line
                // break. A comment in between fails this test and keeps the general path, so the
                // comment survives.
                if (description.Count(c => c == ',') <= 1
                    && description.All(c => c == ',' || char.IsWhiteSpace(c)))
                {
                    return new Edit(text[..members[index - 1].ValueEnd] + text[removedTo..], [], Lines(removed));
                }
            }
        }

        var separator = SkipSpaces(text, removedTo);
        var trailing = separator < objectEnd && text[separator] == ',';
        if (trailing)
        {
            removedTo = separator + 1;
        }

        var lineStart = removedFrom;
        // Walks back over the member's indentation only, never past the object's opening brace.
        while (lineStart > objectStart + 1
            && (text[lineStart - 1] == '\t' || text[lineStart - 1] == ' '))
        {
            lineStart--;
        }

        var lineEnd = SkipSpaces(text, separator + (trailing ? 1 : 0));
        // The member begins a line only when the character before its indentation is a line feed.
        var onOwnLine = lineStart > 0 && text[lineStart - 1] == '\n';
        // terminator is 1 for "\n", 2 for "\r\n", 0 when the member's line continues with other
        // content.
        var terminator = lineEnd < text.Length && text[lineEnd] == '\n'
            ? 1
            : lineEnd + 1 < text.Length && text[lineEnd] == '\r' && text[lineEnd + 1] == '\n'
                ? 2
                : 0;
        if (onOwnLine && terminator > 0)
        {
            // A member alone on its line: the whole line goes, indentation and terminator included.
            removedFrom = lineStart;
            removedTo = lineEnd + terminator;
        }
        else if (!onOwnLine && !trailing)
        {
            removedFrom = lineStart;
        }
        else if (!onOwnLine || !last)
        {
            removedTo = lineEnd;
        }
        else
        {
            // The last member on its own line: take the line break before it too, unless the line
            // above ends in a comment that would then swallow whatever follows.
            var at = lineStart - 1;
            if (at > 0 && text[at - 1] == '\r')
            {
                at--;
            }
            // With at equal to the line break before the member, this finds the start of the line
            // above so it can be checked for a line comment.
            var previousLineStart = text.LastIndexOf('\n', at - 1) + 1;
            if (!text[previousLineStart..at].Contains("//", StringComparison.Ordinal))
            {
                removedFrom = at;
            }
        }

        var comma = -1;
        // Without a trailing comma, the comma before the member separated it from the previous one
        // and must go too; FindComma skips whitespace and comments to reach it.
        if (!trailing && index > 0)
        {
            comma = FindComma(text, members[index - 1].ValueEnd, removedFrom);
        }

        var edited = comma < 0
            ? text[..removedFrom] + text[removedTo..]
            : text[..comma] + text[(comma + 1)..removedFrom] + text[removedTo..];
        // The object end moves left by every removed char, plus one for the separate comma, so
        // newEnd still points one past the closing brace.
        var removedLength = removedTo - removedFrom + (comma >= 0 ? 1 : 0);
        var newEnd = objectEnd - removedLength;
        // When the only member is removed, leftover whitespace inside the braces is collapsed, so
        // the object becomes "{}".
        if (members.Count == 1 && edited[(objectStart + 1)..(newEnd - 1)].Trim().Length == 0)
        {
            edited = edited[..(objectStart + 1)] + edited[(newEnd - 1)..];
        }

        return new Edit(edited, [], Lines(removed));
    }

    private static int EndOfLineComment(string text, int at)
    {
        var position = SkipSpaces(text, at);
        while (position + 1 < text.Length && text[position] == '/' && text[position + 1] == '*')
        {
            var close = text.IndexOf("*/", position + 2, StringComparison.Ordinal);
            // A block comment that spans lines, or is never closed, is not treated as an
            // end-of-line comment; the original position is returned.
            if (close < 0 || text.IndexOf('\n', position, close - position) >= 0)
            {
                return at;
            }
            position = SkipSpaces(text, close + 2);
        }

        if (position + 1 < text.Length && text[position] == '/' && text[position + 1] == '/')
        {
            while (position < text.Length && text[position] != '\n' && text[position] != '\r')
            {
                position++;
            }
        }

        // Returns the position of the line break after trailing comments, so an insertion goes
        // after them rather than inside them. When no line break follows, the original position is
        // returned.
        return position < text.Length && (text[position] == '\n' || text[position] == '\r')
            ? position
            : at;
    }

    private static int SkipSpaces(string text, int at)
    {
        while (at < text.Length && (text[at] == '\t' || text[at] == ' '))
        {
            at++;
        }
        return at;
    }

    private static int FindComma(string text, int from, int to)
    {
        var at = from;
        while (at < to)
        {
            if (char.IsWhiteSpace(text[at]))
            {
                at++;
                continue;
            }
            if (text[at] == ',')
            {
                return at;
            }
            // Line and block comments between a value and its comma are skipped; any other
            // non-whitespace char means no separating comma exists.
            if (text[at] == '/' && at + 1 < to && text[at + 1] == '/')
            {
                while (at < to && text[at] != '\n')
                {
                    at++;
                }
            }
            else if (text[at] == '/' && at + 1 < to && text[at + 1] == '*')
            {
                var close = text.IndexOf("*/", at + 2, StringComparison.Ordinal);
                at = close < 0 ? to : close + 2;
            }
            else
            {
                return -1;
            }
        }
        return -1;
    }

    private static Edit Insert(
        string text,
        int objectStart,
        int objectEnd,
        List<Member> members,
        string indent,
        string closingIndent,
        string nl,
        string property)
    {
        if (members.Count == 0)
        {
            var inside = text[(objectStart + 1)..(objectEnd - 1)];
            var line = nl + indent + property;
            // An empty or whitespace-only object is rebuilt with the member on its own line and
            // the closing brace on the next. When the object holds only comments, the member goes
            // right after the opening brace and the comments are kept.
            if (string.IsNullOrWhiteSpace(inside))
            {
                return new Edit(
                    text[..(objectStart + 1)] + line + nl + closingIndent + text[(objectEnd - 1)..],
                    Lines(indent + property),
                    []);
            }
            return new Edit(
                text[..(objectStart + 1)] + line + text[(objectStart + 1)..],
                Lines(indent + property),
                []);
        }

        var lastMember = members[^1];
        // A trailing comma after the last member is reused: the new member is inserted after it
        // with a comma of its own, so the file keeps its trailing-comma style.
        var comma = FindComma(text, lastMember.ValueEnd, objectEnd);
        if (comma >= 0)
        {
            var at = EndOfLineComment(text, comma + 1);
            return new Edit(
                text[..at] + nl + indent + property + "," + text[at..],
                Lines(indent + property),
                []);
        }

        var end = EndOfLineComment(text, lastMember.ValueEnd);
        // Without one, a comma is placed right after the last value, ahead of any comment on that
        // line, and the new member goes on the next line.
        return new Edit(
            text[..lastMember.ValueEnd] + "," + text[lastMember.ValueEnd..end] + nl + indent + property + text[end..],
            Lines(indent + property),
            []);
    }

    public static string Render(JsonNode? node, string indent, string unit, string nl)
    {
        switch (node)
        {
            case JsonObject obj:
            {
                if (obj.Count == 0)
                {
                    return "{}";
                }
                var inner = indent + unit;
                var members = obj.Select(p => inner + Quote(p.Key) + ": " + Render(p.Value, inner, unit, nl));
                return "{" + nl + string.Join("," + nl, members) + nl + indent + "}";
            }
            case JsonArray array:
            {
                // Arrays of scalars only stay on one line, e.g. [1, 2, 3]; an array holding any
                // object or array puts each item on its own line.
                if (array.All(i => i is not JsonObject && i is not JsonArray))
                {
                    return "[" + string.Join(", ", array.Select(i => i?.ToJsonString(ValueOptions) ?? "null")) + "]";
                }
                var itemIndent = indent + unit;
                return "[" + nl
                    + string.Join("," + nl, array.Select(i => itemIndent + Render(i, itemIndent, unit, nl)))
                    + nl + indent + "]";
            }
            case null:
                return "null";
            default:
                return node.ToJsonString(ValueOptions);
        }
    }

    private static string Quote(string name)
    {
        return JsonSerializer.Serialize(name, ValueOptions);
    }

    private static IReadOnlyList<string> Lines(string snippet)
    {
        return snippet.Replace("\r\n", "\n")
            .Split('\n')
            .Where(l => l.Trim().Length > 0)
            .ToList();
    }

    private static string LineIndent(string text, int position)
    {
        // Indentation of the line holding the given position: the run of spaces and tabs at that
        // line's start.
        var start = text.LastIndexOf('\n', Math.Max(0, position - 1)) + 1;
        var end = start;
        while (end < text.Length && (text[end] == ' ' || text[end] == '\t'))
        {
            end++;
        }
        return text[start..end];
    }

    private static string IndentUnit(string text, Found found)
    {
        var members = MembersAt(text, found.RootStart, found.RootEnd);
        if (members.Count > 0)
        {
            var rootIndent = LineIndent(text, found.RootStart);
            var memberIndent = LineIndent(text, members[0].NameStart);
            // The indent unit is the extra indentation of the first root member over the root's
            // line, used only when that member starts a later line than the brace. Example: root
            // at column 0 and member at 4 spaces give a unit of 4 spaces. Otherwise two spaces are
            // used.
            if (text.LastIndexOf('\n', Math.Max(0, members[0].NameStart - 1)) > found.RootStart
                && memberIndent.Length > rootIndent.Length
                && memberIndent.StartsWith(rootIndent, StringComparison.Ordinal))
            {
                return memberIndent[rootIndent.Length..];
            }
        }
        return "  ";
    }

    private static List<Member> MembersAt(string text, int objectStart, int objectEnd)
    {
        var body = StripBom(text, out var offset);
        var bytes = Encoding.UTF8.GetBytes(body);
        var map = new OffsetMap(body, bytes, offset);
        return Members(bytes, map.Byte(objectStart), map.Byte(objectEnd), map);
    }

    private static (int Start, int End) RootSpan(byte[] bytes)
    {
        var reader = new Utf8JsonReader(bytes, ReaderOptions);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("The file is not a JSON object.");
        }

        // Skip moves to the matching closing brace, so BytesConsumed is one past the root object;
        // any further token afterwards makes the file refuse the edit.
        var start = (int)reader.TokenStartIndex;
        reader.Skip();
        var end = (int)reader.BytesConsumed;
        if (reader.Read())
        {
            throw new JsonException("Unexpected content after the JSON object.");
        }
        return (start, end);
    }

    private static List<Member> Members(byte[] bytes, int start, int end, OffsetMap map)
    {
        var reader = new Utf8JsonReader(bytes.AsSpan(start, end - start), ReaderOptions);
        var members = new List<Member>();
        // The first Read consumes the opening brace of the span. The loop then stops at the
        // closing brace, since that token is not a property name.
        reader.Read();
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var name = reader.GetString()!;
            var nameStart = start + (int)reader.TokenStartIndex;
            reader.Read();
            var valueStart = start + (int)reader.TokenStartIndex;
            // Scalars end at BytesConsumed after one Read; objects and arrays are skipped to their
            // closing token so valueEnd lands one past it.
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            {
                reader.Skip();
            }
            var valueEnd = start + (int)reader.BytesConsumed;
            members.Add(new Member(name, map.Char(nameStart), map.Char(valueStart), map.Char(valueEnd)));
        }
        return members;
    }

    private static string StripBom(string text, out int offset)
    {
        offset = text.StartsWith('\uFEFF') ? 1 : 0;
        return text[offset..];
    }

    private sealed class OffsetMap
    {
        private readonly string _body;
        private readonly byte[] _bytes;
        private readonly int _offset;
        private readonly bool _ascii;

        public OffsetMap(string body, byte[] bytes, int offset)
        {
            _body = body;
            _bytes = bytes;
            _offset = offset;
            // Equal lengths mean every char encoded to a single byte, so byte and char offsets
            // differ only by the BOM shift.
            _ascii = bytes.Length == body.Length;
        }

        public int Char(int byteOffset)
        {
            // Byte offsets from the reader become char offsets into the original text, BOM
            // included. When every char took one byte, the two agree and no counting is needed;
            // otherwise the chars are counted up to that byte offset.
            return _offset + (_ascii ? byteOffset : Encoding.UTF8.GetCharCount(_bytes, 0, byteOffset));
        }

        public int Byte(int charOffset)
        {
            var local = charOffset - _offset;
            // Converts a char offset back to a byte offset; the char offset must include the BOM
            // shift, which is subtracted before counting the UTF-8 bytes of the body's prefix.
            return _ascii ? local : Encoding.UTF8.GetByteCount(_body.AsSpan(0, local));
        }
    }
}
