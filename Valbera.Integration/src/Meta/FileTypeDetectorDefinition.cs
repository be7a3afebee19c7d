namespace Valbera.Integration.Meta
{
    using System.Collections.Generic;

    /// <summary>
    /// One named content signature of a file type: byte patterns that all must be found for a full
    /// match.
    /// </summary>
    public class FileTypeDetectorDefinition
    {
        /// <summary>
        /// Where a pattern's position is counted from: the beginning or the end of the file.
        /// </summary>
        public enum PositionOrigin
        {
            BOF,
            EOF
        }

        public FileTypeDetectorDefinition(string name, List<MagicByteIdentifier> magicByteIdentifiers)
        {
            Name = name;
            MagicByteIdentifiers = magicByteIdentifiers ?? new List<MagicByteIdentifier>();
        }

        public string Name { get; }

        public List<MagicByteIdentifier> MagicByteIdentifiers { get; }

        /// <summary>
        /// A byte pattern as upper-case hex ("FFD8FF"), at a byte offset from the given origin.
        /// </summary>
        public class MagicByteIdentifier
        {
            public MagicByteIdentifier(string magicBytes, int position, PositionOrigin positionOrigin)
            {
                MagicBytes = magicBytes.ToUpperInvariant();
                Position = position;
                PositionOrigin = positionOrigin;
            }

            public string MagicBytes { get; }

            public int Position { get; }

            public PositionOrigin PositionOrigin { get; }

            /// <summary>
            /// Two hex characters make one byte.
            /// </summary>
            public int ByteLength => MagicBytes.Length / 2;
        }
    }
}
