using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Valbera.Integration;

namespace Valbera.Platform.Common
{
    /// <summary>
    /// Finds a font's file from its family name and style among the fonts a platform lists: pairs of
    /// a name (a file name such as "arialbd", or a listed name such as "Arial Bold") and the file.
    /// </summary>
    public class FontResolver : IFontResolver
    {
        private static readonly string[] Extensions = { ".ttf", ".otf", ".ttc" };

        private readonly Lazy<List<KeyValuePair<string, string>>> _fonts;

        public FontResolver(Func<IEnumerable<KeyValuePair<string, string>>> fonts)
        {
            // The fonts are listed once, on the first font asked for.
            _fonts = new Lazy<List<KeyValuePair<string, string>>>(() => fonts().ToList());
        }

        public Task<string> Resolve(string fontName, bool bold, bool italic)
        {
            return Task.FromResult(Find(_fonts.Value, fontName, bold, italic));
        }

        /// <summary>
        /// The font files in the given folders and their subfolders, each named by its file name.
        /// Missing folders are skipped.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> FontFiles(IEnumerable<string> folders)
        {
            return folders
                .Where(folder => !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                .Where(file => Extensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                .Select(file => new KeyValuePair<string, string>(Path.GetFileNameWithoutExtension(file), file));
        }

        /// <summary>
        /// A font matches when its name starts with the family name; what follows the family name
        /// tells its style ("Bold", "Italic", "Oblique", or Windows' "bd", "i", "bi", "z"). Of the
        /// fonts with the style asked for, the one with the fewest other words wins, so "Arial"
        /// gives arial.ttf before "Arial Narrow". Null when no font has that style.
        /// </summary>
        public static string? Find(IEnumerable<KeyValuePair<string, string>> fonts, string fontName, bool bold, bool italic)
        {
            var family = Normalize(fontName);
            if (family.Length == 0)
                return null;

            return fonts
                .Select(font => (Tail: Normalize(font.Key), Path: font.Value))
                .Where(font => font.Tail.StartsWith(family, StringComparison.Ordinal))
                .Select(font => (Tail: font.Tail.Substring(family.Length), font.Path))
                .Where(font => IsBold(font.Tail) == bold && IsItalic(font.Tail) == italic)
                .OrderBy(font => Strip(font.Tail).Length)
                .ThenBy(font => font.Path, StringComparer.Ordinal)
                .Select(font => font.Path)
                .FirstOrDefault();
        }

        private static string Normalize(string name)
        {
            // "Times New Roman (TrueType)" is listed as "Times New Roman".
            var cut = name.IndexOf('(');
            if (cut >= 0)
                name = name.Substring(0, cut);

            return new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        private static bool IsBold(string rest) => rest.Contains("bold") || rest is "bd" or "b" or "bi" or "z";

        private static bool IsItalic(string rest) => rest.Contains("italic") || rest.Contains("oblique") || rest is "i" or "bi" or "z";

        /// <summary>What is left of a name's rest once its style words are taken out.</summary>
        private static string Strip(string rest)
        {
            if (rest is "bd" or "b" or "bi" or "z" or "i")
                return "";

            foreach (var word in new[] { "regular", "bold", "italic", "oblique", "book", "roman" })
                rest = rest.Replace(word, "");

            return rest;
        }
    }
}
