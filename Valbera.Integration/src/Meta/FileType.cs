namespace Valbera.Integration.Meta
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One entry of the FileTypes catalogue: an id, the extension files of this type carry, a
    /// display name, a popularity weight, the content signatures that recognise it and its tags.
    /// </summary>
    public class FileType
    {
        public FileType(string id, string extension, string name, double weight,
            List<FileTypeDetectorDefinition> detectorDefinitions, string[] tags, bool isFallback = false)
        {
            Id = id;
            Extension = extension;
            Name = name;
            Weight = weight;
            DetectorDefinitions = detectorDefinitions ?? new List<FileTypeDetectorDefinition>();
            Tags = tags;
            IsFallback = isFallback;
        }

        public string Id { get; }

        public string Extension { get; }

        public string Name { get; }

        public double Weight { get; }

        public List<FileTypeDetectorDefinition> DetectorDefinitions { get; }

        public string[] Tags { get; }

        /// <summary>
        /// The type chosen for its extension when none of the extension's other types matches by
        /// content.
        /// </summary>
        public bool IsFallback { get; }

        /// <summary>
        /// A variant (an id other than its extension, e.g. "smp-1" or "figma") names the main type
        /// of its extension as parent; a main type has none.
        /// </summary>
        public string? ParentId => Id == Extension ? null : Extension;

        /// <summary>
        /// Formats tagged "zip" are zip archives themselves (epub, docx, ...).
        /// </summary>
        public bool IsZip => Tags != null && Tags.Contains("zip");

        /// <summary>
        /// Whether the type carries the tag, e.g. "raster-image".
        /// </summary>
        public bool Is(string tag) => Tags != null && Tags.Contains(tag);

        /// <summary>
        /// The other ids of the same format: types of the same name, e.g. "jpeg" for "jpg".
        /// </summary>
        public string[] SynonymFileTypeIds => FileTypes.List.Value.Values
            .Where(e => e.Id != Id && e.Name == Name)
            .Select(e => e.Id)
            .ToArray();

        public override string ToString() => Id;
    }
}
