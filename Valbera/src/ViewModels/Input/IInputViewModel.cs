/*
 * Read-only view of one input file, exposing its label, directories, tag, file type data and
 * paths, and turning it into a FileInput through ToFileInput.
 */
using Valbera.Core.Recipes;
using Valbera.Integration;

namespace Valbera.ViewModels.Input
{
    public interface IInputViewModel
    {
        public string Label { get; }
        public string RelativeDirectory { get; }
        public string AbsoluteDirectory { get; }
        public string Tag { get; }
        public string FileTypeId { get; }
        public string FileTypeName { get; }
        public string Extension { get; }
        public string FullPath { get; }
        public string OriginalPath { get; }
        public FileInput ToFileInput();
    }
}
