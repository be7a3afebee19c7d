/*
 * Decides whether a free-text command asks to convert a file of a given type and, where it can,
 * which target type it names. IsMatch first normalises the command (lowercase, single spaces, one
 * trailing type word dropped, a leading source type rewritten), then tries an exact lookup among
 * the known file types and, failing that, a fixed sequence of regex patterns built from the verb
 * and noun lists; the first success decides. Application names given as the target are then mapped
 * to extensions. A true result may come with a null type when the matching pattern captured no
 * extension.
 */
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.Integration.Extensions;
using Valbera.Integration.Meta;
using Valbera.Integration.Utils;
using System.Text.RegularExpressions;

namespace Valbera.Core.Utils
{
    public class ConvertCommandMatcher
    {
        /// <summary>
        /// Convert with common misspellings and variants; two patterns accept only these, while the
        /// others take verbs, which adds the general verbs below.
        /// </summary>
        private static readonly string[] convertVerbs = ["convert", "conert", "conver", "covnert", "conevrt", "converd", "konvert", "cunvert", "convertir", "covert", "converter", "conveert", "conveer"];
        private static readonly string[] otherVerbs = ["change", "transfer", "transform", "save", "store", "write", "turn", "trn", "export"];
        private static readonly string[] verbs = [.. convertVerbs, .. otherVerbs];
        /// <summary>
        /// Words that may stand for the thing being converted, given to the pattern builder as
        /// alternatives, two-word entries included.
        /// </summary>
        private static readonly string[] nouns = ["file", "files", "image", "images", "document", "documents", "video", "videos", "audio", "songs", "song", "animation", "drawing", "drawings", "model", "format", "formats", "archive", "archives", "file type", "filetype"];
        public static string NormalizeCommand(string inFileType, string command)
        {
            return Normalize(inFileType, command);
        }
        // Keeps a trailing word like "file", which can name the type, as in "convert to pdf file".
        public static string NormalizeCommandKeepingTypeWords(string inFileType, string command)
        {
            return Normalize(inFileType, command, stripTrailingTypeWords: false);
        }
        /// <summary>
        /// Works in three steps: clean up case and spacing, optionally drop one trailing type word,
        /// then rewrite a leading source type. With inFileType png, "PNG to JPG file" becomes "png
        /// to jpg" and then "convert to jpg"; "convert from png to webp" becomes "convert to webp".
        /// </summary>
        private static string Normalize(string inFileType, string command, bool stripTrailingTypeWords = true)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                // Null, empty or blank commands come back as given, not trimmed.
                return command;
            }
            command = command.Trim().ToLower().NormalizeSpaces();
            if (stripTrailingTypeWords)
            {
                // Only the first matching suffix is removed, so "pdf files files" keeps one
                // "files"; " file" cannot match a command ending in "files", so the order of tests
                // does not hide the plural case.
                if (command.EndsWith(" file"))
                {
                    command = command[..^5];
                }
                else if (command.EndsWith(" files"))
                {
                    command = command[..^6];
                }
                else if (command.EndsWith(" document"))
                {
                    command = command[..^9];
                }
                else if (command.EndsWith(" documents"))
                {
                    command = command[..^10];
                }
                else if (command.EndsWith(" image"))
                {
                    command = command[..^6];
                }
                else if (command.EndsWith(" images"))
                {
                    command = command[..^7];
                }
            }
            string[] words = command.SplitToWords();
            // At least three words are needed so something follows "to"; the source type is
            // compared ignoring case because inFileType itself is not lowercased.
            if (
                words.Length >= 3
                && words[0].Equals(inFileType, StringComparison.CurrentCultureIgnoreCase)
                && words[1].Equals("to", StringComparison.CurrentCultureIgnoreCase)
            )
            {
                return "convert to " + string.Join(" ", words.Skip(2));
            }
            else if (words.Length >= 4 && (words[0].Equals("convert", StringComparison.OrdinalIgnoreCase) || words[0].Equals("change", StringComparison.OrdinalIgnoreCase) || words[0].Equals("transform", StringComparison.OrdinalIgnoreCase) || words[0].Equals("transfer", StringComparison.OrdinalIgnoreCase) || words[0].Equals("save", StringComparison.OrdinalIgnoreCase) || words[0].Equals("export", StringComparison.OrdinalIgnoreCase)))
            {
                // Applies only to the six verbs listed and to four or more words: verb, from,
                // source type and something after it. The verb is kept, so "export from png to
                // jpg" becomes "export to jpg".
                if (words[1].Equals("from", StringComparison.OrdinalIgnoreCase) && words[2].Equals(inFileType, StringComparison.CurrentCultureIgnoreCase))
                {
                    return words[0] + " " + string.Join(" ", words.Skip(3));
                }
            }
            // Any other command is returned cleaned but otherwise unchanged.
            return command;
        }
        public static bool IsMatch(string inFileType, string command, out string? outFileType)
        {
            outFileType = null;
            command = NormalizeCommand(inFileType, command);
            // A bare zip is rejected before any strategy runs, so it never counts as a conversion
            // even if zip is a listed type.
            if (command == "zip")
            {
                return false;
            }
            string[] words = command.SplitToWords();
            // The regex strategy runs only when the exact lookup fails, and whichever succeeds
            // leaves its type, possibly null, in outFileType.
            bool output = Strategy_FileTypeMatch(command, out outFileType)
                || Strategy_RegexBuilder(command, out outFileType);
            FileTypeSynonyms(ref outFileType);
            return output;
        }
        /// <summary>
        /// Maps application names to extensions, comparing in lower case, e.g. "Microsoft Word" to
        /// docx and "corel" to cdr; other values and null stay as they are.
        /// </summary>
        private static void FileTypeSynonyms(ref string? outFileType)
        {
            if (outFileType != null)
            {
                string local = outFileType.ToLower();
                if (local == "word" || local == "microsoft word")
                {
                    outFileType = "docx";
                    return;
                }
                if (local == "excel" || local == "microsoft excel")
                {
                    outFileType = "xlsx";
                    return;
                }
                if (local == "illustrator")
                {
                    outFileType = "ai";
                    return;
                }
                if (local == "corel draw" || local == "coreldraw" || local == "corel")
                {
                    outFileType = "cdr";
                    return;
                }
            }
        }
        /// <summary>
        /// Matches the whole normalised command, with leading dots removed, against the known file
        /// types. A name match anywhere in the list wins over an extension match, so ".pdf" and
        /// "pdf" both resolve, and the extension is returned either way.
        /// </summary>
        private static bool Strategy_FileTypeMatch(string command, out string? fileType)
        {
            var fileTypes = FileTypes.List.Value.Values;
            var noDot = command.TrimStart('.');
            var match = fileTypes.FirstOrDefault(e => e.Name.Equals(noDot, StringComparison.CurrentCultureIgnoreCase))
                ?? fileTypes.FirstOrDefault(e => e.Extension.Equals(noDot, StringComparison.CurrentCultureIgnoreCase));
            if (match != null)
            {
                fileType = match.Extension;
                return true;
            }
            fileType = null;
            return false;
        }
        /// <summary>
        /// Patterns are tried in the listed order and || stops at the first match, so reordering
        /// them can change both the result and which type is reported.
        /// </summary>
        private static bool Strategy_RegexBuilder(string command, out string? fileType)
        {
            fileType = null;
            return TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .OptionalOneOf("to", "top")
                    .OneOf(verbs)
                    .OptionalOneOf("it", "this", "the", "these")
                    .OptionalOneOf(nouns)
                    .OneOf("to", "as", "into", "in")
                    .OptionalOneOf("a", "an")
                    .Extension()
                    .OptionalOneOf(nouns), out fileType)
                || TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .OneOf(verbs)
                    .OneOf("it", "this", "these", "the", "to", "in"), out fileType)
                || TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .OneOf(convertVerbs)
                    .Extension(), out fileType)
                || TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .OneOf(convertVerbs), out fileType)
                || TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .OneOf(verbs)
                    .OneOf(nouns)
                    .OptionalOneOf("to", "as", "into", "in"), out fileType)

                || TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .OneOf(verbs)
                    .OneOf("to", "as", "into", "in"), out fileType)

                || TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .Extension(false), out fileType)

                || TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .Extension()
                    .OneOf(nouns), out fileType)
                || TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .OptionalOneOf(verbs)
                    .OptionalOneOf("from")
                    .Extension(true, false)
                    .Literal("to", false)
                    .Extension()
                    .OptionalOneOf(nouns), out fileType)
                || TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .Extension(true, false)
                    .Literal("to", false)
                    .Extension(), out fileType)
                || TryMatch(SequenceBuilder
                    .Create(RegexOptions.IgnoreCase)
                    .OptionalOneOf(verbs)
                    .OneOf("to", "as", "into", "in")
                    .Extension()
                    .OptionalOneOf(nouns), out fileType)
                ;

            // Matches the command with a space appended; on success it reads the first non-empty
            // value among groups whose names start with ext, in Groups.Keys order. A match with no
            // such value still returns true with a null result.
            bool TryMatch(SequenceBuilder builder, out string? result)
            {
                result = null;
                var regex = builder.ToRegex();
                var match = regex.Match(command + " ");
                result = null;
                if (match.Success)
                {
                    var key = match.Groups.Keys.Where(e => e.StartsWith("ext")).Select(key => match.Groups[key].Value).FirstOrDefault(value => !string.IsNullOrEmpty(value));
                    if (key != null)
                    {
                        result = key;
                    }
                    return true;
                }
                return false;
            }
        }

    }

}
