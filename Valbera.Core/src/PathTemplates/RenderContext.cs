/*
 * Per-render values read by fragments: file paths, position, whether numbering is forced, archive
 * path, extension, tag, title, and the parameter model used by "$" attributes.
 */
using Valbera.Integration;

namespace Valbera.Core.PathTemplates
{
    public class RenderContext
    {
        public string InputFile { get; set; }

        public string OutputFile { get; set; }

        public int Order { get; set; }
        
        public bool ForceOrder { get; set; }

        public string ArchivePath { get; set; }

        public string Extension { get; set; }

        public string Tag { get; set; }

        public string Title { get; set; }

        public ParameterModel ParameterModel { get; set; }
    }
}
