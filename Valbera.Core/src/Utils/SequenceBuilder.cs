/*
 * Builds an anchored regular expression, case-insensitive by default, from a chain of word pieces,
 * each of which must be followed by exactly one whitespace character. Each call appends to one
 * shared builder, so the pieces must appear in the order they were added, and ToRegex compiles the
 * result with the options chosen at Create.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Valbera.Core.Utils
{
    public class SequenceBuilder
    {
        private readonly StringBuilder _builder = new();
        private readonly RegexOptions _regexOptions;

        private SequenceBuilder(RegexOptions regexOptions)
        {
            _regexOptions = regexOptions;
        }

        public static SequenceBuilder Create(RegexOptions regexOptions = RegexOptions.IgnoreCase)
        {
            return new SequenceBuilder(regexOptions);
        }

        public SequenceBuilder OneOf(bool optional, params string[] words)
        {
            if (optional) _builder.Append("(?:");

            _builder.Append("(?:");
            // Words are joined as regex alternatives without escaping, unlike Literal, so any
            // regex characters in them keep their regex meaning.
            _builder.Append(string.Join("|", words));
            _builder.Append(")");
            _builder.Append("\\s"); // Ensure one whitespace after selection
            // Optional wraps the group and its whitespace together, so the word and its space are
            // skipped as one.
            if (optional) _builder.Append(")?");
            return this;
        }

        public SequenceBuilder OneOf(params string[] words)
        {
            return OneOf(false, words);
        }

        public SequenceBuilder OptionalOneOf(params string[] words)
        {
            return OneOf(true, words);
        }

        public SequenceBuilder Extension(bool dotOptional = true, bool capture = true)
        {
            _builder.Append("(?:");
            _builder.Append("(?:\\.(?"); // Match exactly one "."
            _builder.Append(capture ? "<ext1>" : ":");
            _builder.Append("\\w{1,8})\\s)"); // capture 1-8 chars

            // Example: ".pdf " matches the dotted alternative with ext1 = "pdf"; "png " is taken
            // as ext2; "images " is too long for ext2 and is taken as ext3, but a listed word of
            // two to four letters, such as "file", is captured as ext2 because that alternative is
            // tried first.
            if (dotOptional)
            {
                // Optional extension without a leading "."
                _builder.Append($"|(?:(?{(capture ? "<ext2>" : ":")}\\w{{2,4}})\\s)");

                // Optional file type extension
                _builder.Append($"|(?:(?{(capture ? "<ext3>" : ":")}corel draw|coreldraw|corel|numbers|markdown|geojson|pages|capcut|video|videos|file|files|image|images|raster|vector|picture|pictures|audio|music|song)\\s)");
            }

            _builder.Append(")");
            return this; // Explicitly return the current builder
        }

        public SequenceBuilder Literal(string literal, bool optional = false)
        {
            _builder.Append("(?:");
            _builder.Append(Regex.Escape(literal));
            _builder.Append("\\s"); // Ensure one whitespace after literal
            _builder.Append(")");

            if (optional)
            {
                _builder.Append("?");
            }

            return this;
        }

        public SequenceBuilder OptionalLiteral(string literal)
        {
            return Literal(literal, true);
        }

        /// <summary>
        /// Because every piece ends in \s and the pattern is anchored at both ends, the input must
        /// have a whitespace character after its last word to match.
        /// </summary>
        public override string ToString()
        {
            var extract = _builder.ToString();
            return $"^{extract}$";
        }

        public Regex ToRegex()
        {
            return new Regex(ToString(), _regexOptions);
        }
    }
}
