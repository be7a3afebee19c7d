namespace Valbera.Integration.Meta.FileTypeDetector
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Valbera.Integration.Utils;

    /// <summary>
    /// Identifies a file's type by its extension and by hex signatures read from the start and end
    /// of the file.
    /// </summary>
    public class FileTypeDetector
    {
        /// <summary>
        /// True only when every identifier of the definition matches, which is a 100 percent match.
        /// A missing file throws before any read.
        /// </summary>
        public static async Task<bool> IsOfType(FileInfo file, FileTypeDetectorDefinition definition)
        {
            if (!file.Exists)
            {
                throw new FileNotFoundException(file.FullName);
            }

            (string frontBlockAsHex, string backBlockAsHex) = await GetFileBlocks(file, new List<FileTypeDetectorDefinition>() { definition });

            var res = ScoreDefinition(definition, frontBlockAsHex, backBlockAsHex);

            // A partial match, even at 99 percent, counts as no match.
            return res.DefinitionMatchPercentage == Decimal.One * 100;
        }

        /// <summary>
        /// How a file's type was decided (or why it was not).
        /// </summary>
        public enum FileMatchType
        {
            /// <summary>Detection could not read the file, so no type was decided.</summary>
            None,
            /// <summary>The type was given, not detected.</summary>
            Undetermined,
            /// <summary>The extension decided.</summary>
            Extension,
            /// <summary>A content signature matched in full.</summary>
            MetaScore,
            /// <summary>No signature of the extension's types matched, so its fallback type.</summary>
            Fallback,
            /// <summary>A folder or other file system entry rather than a file.</summary>
            FileSystem,
            /// <summary>Content read from standard input.</summary>
            StandardInput,
            /// <summary>The input could not be taken in.</summary>
            Error
        }

        /// <summary>
        /// Returns a null type when no candidate qualifies. With useExtension false, or when no
        /// type has the file's extension, only full signature matches count.
        /// </summary>
        public static async Task<(FileType, FileMatchType)> GetBestMatch(FileInfo file, List<FileType> fileTypes, bool useExtension = true)
        {
            var fileName = file.FullName;
            var extensionMatches = new List<FileType>();
            if (useExtension && Path.HasExtension(fileName))
            {
                var ext = FileUtils.GetExtension(fileName);
                // The extension comparison is exact, so case differences between stored and read
                // extensions count as a mismatch.
                extensionMatches = fileTypes.Where(ft => ft.Extension.Equals(ext)).ToList();
            }

            if (extensionMatches.Any())
            {
                // if we find exactly one file type by its extension, we return it (no need to go through all file types)
                if (extensionMatches.Count() == 1)
                {
                    // A single extension hit is returned without reading the file, even if its
                    // bytes disagree.
                    return (extensionMatches.First(), FileMatchType.Extension);
                }

                var res = await MatchFileTypes(file, extensionMatches);

                // A fallback type always scores 0 at 0 percent, so it only serves as the default
                // when no signature fully matches.
                var fallback = res.FirstOrDefault(c => c.Match.IsFallback);
                if (fallback != null && res.All(y => y.Match.DefinitionMatchPercentage != Decimal.One * 100))
                {
                    return (fallback.FileType, FileMatchType.Fallback);
                }

                // Without a fallback there is no reference point on whether there is a match at
                // all, so the highest raw score wins; a longer matched signature beats a shorter
                // one. Only a full match counts as decided by content.
                var best = res
                    .OrderByDescending(m => m.Match.Score)
                    .FirstOrDefault();
                return (best?.FileType, best == null ? FileMatchType.None
                    : best.Match.DefinitionMatchPercentage == Decimal.One * 100 ? FileMatchType.MetaScore : FileMatchType.Extension);
            }
            else
            {
                // Without a known extension there is nothing to vouch for a type, so only full
                // signature matches count.
                var type = (await MatchFileTypes(file, fileTypes))
                    .Where(res => res.Match.DefinitionMatchPercentage == Decimal.One * 100)
                    .OrderByDescending(res => res.Match.Score)
                    .Select(y => y.FileType)
                    .FirstOrDefault();
                return (type, type == null ? FileMatchType.None : FileMatchType.MetaScore);
            }
        }

        /// <summary>
        /// Reads the file once for all definitions of all candidates. Types with no definitions are
        /// dropped unless they are fallbacks.
        /// </summary>
        public static async Task<List<FileTypeMatch>> MatchFileTypes(FileInfo file, List<FileType> fileTypes)
        {
            var detectorDefinitions = fileTypes.SelectMany(c => c.DetectorDefinitions).ToList();
            (string frontBlockAsHex, string backBlockAsHex) = await GetFileBlocks(file, detectorDefinitions);

            return fileTypes
                .Where(fileType => fileType.DetectorDefinitions.Any() || fileType.IsFallback)
                .Select(fileType => new FileTypeMatch(
                    fileType,
                    GetFileTypeScore(fileType, frontBlockAsHex, backBlockAsHex)))
                .ToList();
        }

        /// <summary>
        /// Each block is as long as the farthest-reaching identifier from its end. For example, 2
        /// bytes at position 4 from the start need a 6-byte front block.
        /// </summary>
        private static async Task<(string frontBlockAsHex, string backBlockAsHex)> GetFileBlocks(
            FileInfo file,
            List<FileTypeDetectorDefinition> definitions)
        {
            var allMagicBytes = definitions.SelectMany(def => def.MagicByteIdentifiers).ToList();

            int frontBlockSize = 0;
            int backBlockSize = 0;

            foreach (var magicBytes in allMagicBytes)
            {
                // Identifiers that reach past the file length do not widen a block, so a block
                // never exceeds the file.
                if (magicBytes.ByteLength + magicBytes.Position > file.Length)
                {
                    // skip if the magic bytes are not even included in the front or back block to begin with
                    continue;
                }

                if (magicBytes.PositionOrigin == FileTypeDetectorDefinition.PositionOrigin.BOF &&
                    magicBytes.ByteLength + magicBytes.Position > frontBlockSize)
                {
                    frontBlockSize = magicBytes.ByteLength + magicBytes.Position;
                }

                if (magicBytes.PositionOrigin == FileTypeDetectorDefinition.PositionOrigin.EOF &&
                    magicBytes.ByteLength + magicBytes.Position > backBlockSize)
                {
                    backBlockSize = magicBytes.ByteLength + magicBytes.Position;
                }
            }

            var frontBlock = new byte[frontBlockSize];
            var backBlock = new byte[backBlockSize];

            using (Stream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
            {
                if (frontBlockSize > 0)
                {
                    stream.Seek(0, SeekOrigin.Begin); // read once from the front
                    await stream.ReadAsync(frontBlock, 0, frontBlockSize);
                }

                if (backBlockSize > 0)
                {
                    // EOF positions count backwards, so the back block ends exactly at the last
                    // byte.
                    stream.Seek(stream.Length - backBlockSize, SeekOrigin.Begin); // read again from the back
                    await stream.ReadAsync(backBlock, 0, backBlockSize);
                }
            }

            // convert front and back block to hex string
            var frontBlockAsHex = BitConverter.ToString(frontBlock).Replace("-", "");
            // BitConverter yields uppercase hex, two characters per byte. Identifiers must be
            // uppercase to compare equal.
            var backBlockAsHex = BitConverter.ToString(backBlock).Replace("-", "");
            
            return (frontBlockAsHex, backBlockAsHex);
        }

        /// <summary>
        /// A type scores as its best definition, ranked first by percentage and then by raw score.
        /// A type with no definitions scores 0.
        /// </summary>
        private static MatchResult GetFileTypeScore(FileType fileType, string frontBlockHex, string backBlockHex)
        {
            if (fileType.IsFallback)
            {
                return new MatchResult(Decimal.Zero, 0, true);
            }

            return fileType.DetectorDefinitions
                .Select(def => ScoreDefinition(def, frontBlockHex, backBlockHex))
                .OrderByDescending(def => def.DefinitionMatchPercentage)
                .ThenByDescending(def => def.Score)
                .DefaultIfEmpty(new MatchResult(Decimal.Zero, 0))
                .FirstOrDefault();
        }
        
        /// <summary>
        /// The score is the number of hex characters of matched identifiers. The percentage is that
        /// score against the total of all identifiers. For example, with identifiers of 8 and 4 hex
        /// characters where only the first matches, the score is 8 and the percentage is 8/12*100,
        /// about 66.67.
        /// </summary>
        private static MatchResult ScoreDefinition(
            FileTypeDetectorDefinition definition,
            string frontBlockAsHex,
            string backBlockAsHex)
        {
            int score = definition.MagicByteIdentifiers.Aggregate(0, (sum, identifier) =>
            {
                if (identifier.PositionOrigin == FileTypeDetectorDefinition.PositionOrigin.BOF)
                {
                    // Positions are in bytes, while the hex string uses two characters per byte.
                    int startIndex = identifier.Position * 2;
                    if (startIndex + identifier.MagicBytes.Length <= frontBlockAsHex.Length && 
                        frontBlockAsHex.Substring(startIndex, identifier.MagicBytes.Length) == identifier.MagicBytes)
                    {
                        sum += identifier.MagicBytes.Length;
                    }
                }
                else if (identifier.PositionOrigin == FileTypeDetectorDefinition.PositionOrigin.EOF)
                {
                    // The position is measured back from the end of the block. For example, a
                    // 12-character back block, a 4-character identifier and position 2 give a
                    // start index of 12-4-4 = 4.
                    int startIndex = backBlockAsHex.Length - identifier.MagicBytes.Length - identifier.Position * 2;
                    // The bounds check guards against short back blocks when an identifier was
                    // skipped for exceeding the file length.
                    if (startIndex >= 0 && startIndex + identifier.MagicBytes.Length <= backBlockAsHex.Length &&
                        backBlockAsHex.Substring(startIndex, identifier.MagicBytes.Length) ==
                        identifier.MagicBytes)
                    {
                        sum += identifier.MagicBytes.Length;
                    }
                }

                return sum;
            });

            int max = definition.MagicByteIdentifiers.Sum(x => x.MagicBytes.Length);

            return new MatchResult((decimal)score / max * 100, score) { DefinitionName = definition.Name };
        }

        public class FileTypeMatch
        {
            public FileTypeMatch(FileType fileType, MatchResult score)
            {
                this.FileType = fileType;
                this.Match = score;
            }

            public FileType FileType { get; }

            public MatchResult Match { get; }
        }

        public class MatchResult
        {
            public MatchResult(decimal matchPercentage, int score, bool isFallback = false)
            {
                this.DefinitionMatchPercentage = matchPercentage;
                this.Score = score;
                this.IsFallback = isFallback;
            }

            public decimal DefinitionMatchPercentage { get; }

            public int Score { get; }

            public bool IsFallback { get; }

            /// <summary>The name of the definition that gave this result, if any.</summary>
            public string DefinitionName { get; init; }
        }
    }
}
