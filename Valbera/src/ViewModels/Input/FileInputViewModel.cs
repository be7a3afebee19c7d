/*
 * Wraps one input file for display, deriving its label, extension, type name and directories from
 * the path once, at construction. It round-trips with FileInput: FromFileInput awaits the content
 * path, and ToFileInput builds a new FileInput from the stored fields.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Valbera.Integration;
using Valbera.Integration.Meta.FileTypeDetector;
using Valbera.Integration.Utils;

namespace Valbera.ViewModels.Input;

public class FileInputViewModel : ViewModelBase, IInputViewModel
{
    private readonly FileInfo _fileInfo;
    private readonly Lazy<long> _fileSizeLazy;

    public FileInputViewModel(
        string filepath,
        string fileTypeId,
        string relativeDirectory,
        string? tag,
        string? originalPath)
    {
        FullPath = filepath;
        // AbsoluteDirectory is taken from OriginalPath, so it names where the file came from
        // rather than the content path whenever the two differ.
        OriginalPath = originalPath ?? filepath;
        _fileInfo = new FileInfo(filepath);
        Label = _fileInfo?.Name;
        Extension = FileUtils.GetExtension(_fileInfo);
        FileTypeId = fileTypeId;
        FileNameWithoutExtension = FileUtils.GetFileNameWithoutExtension(filepath);

        FileTypeName = Valbera.Integration.Meta.FileTypes.GetName(fileTypeId) ?? "Unknown File Type";

        RelativeDirectory = relativeDirectory;
        AbsoluteDirectory = Path.GetDirectoryName(OriginalPath);
        Tag = tag;
        // The size is computed on the first SizeInKb access and then cached, so later changes to
        // the file are not seen. A missing file gives 0.
        _fileSizeLazy = new Lazy<long>(() =>
        {
            try
            {
                // Bytes are divided by 1024 and rounded by Convert.ToInt32, with halves going to
                // the even neighbour. For example, 1536 bytes is 1.5 and gives 2, and 2560 bytes
                // is 2.5 and also gives 2.
                return Convert.ToInt32(_fileInfo.Length / (double)1024);
            }
            catch (FileNotFoundException)
            {
                return 0;
            }
        });
    }

    public string Label { get; }

    public string RelativeDirectory { get; }
    public string AbsoluteDirectory { get; }
    public string? Tag { get; }

    public string FileTypeId { get; }

    public string FileNameWithoutExtension { get; }

    public string FileTypeName { get; }

    public string Extension { get; }

    public string FullPath { get; }

    public string OriginalPath { get; }

    public FileInput ToFileInput()
    {
        // No match type is stored here, so the rebuilt input always carries Undetermined.
        return new FileInput(FullPath, FileTypeId, RelativeDirectory, Tag, FileTypeDetector.FileMatchType.Undetermined);
    }

    public static async Task<IInputViewModel> FromFileInput(FileInput fileInput)
    {
        return new FileInputViewModel(
            await fileInput.GetContentPathAsync().ConfigureAwait(true),
            fileInput.FileTypeId,
            fileInput.Folder,
            fileInput.Tag,
            fileInput.OriginalPath);
    }

    public long SizeInKb => _fileSizeLazy.Value;

    public override string ToString()
    {
        return Label!;
    }
}
