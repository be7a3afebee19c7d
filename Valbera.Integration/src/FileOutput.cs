namespace Valbera.Integration;

/// <summary>
/// One result file of a skill run: a file on disk (ContentPath) or content held in memory.
/// </summary>
public class FileOutput
{
    public FileOutput(string contentPath, string? extension = null)
    {
        ContentPath = contentPath;
        Extension = extension ?? Utils.FileUtils.GetExtension(contentPath);
    }

    public FileOutput(byte[] content, string extension)
    {
        Content = content;
        Extension = extension;
    }

    public string? ContentPath { get; set; }

    public byte[]? Content { get; set; }

    public string Extension { get; set; }

    private string? _fileTypeId;

    /// <summary>
    /// The output's file type; unless set, the type named by its extension.
    /// </summary>
    public string FileTypeId
    {
        get => _fileTypeId ?? Extension;
        set => _fileTypeId = value;
    }

    /// <summary>
    /// The file name to save under, in place of the path template's.
    /// </summary>
    public string? FileName { get; set; }

    public string? Title { get; set; }

    public string? Tag { get; set; }

    /// <summary>
    /// The output's path inside the archive it was extracted from, if any.
    /// </summary>
    public string? ArchivePath { get; set; }

    /// <summary>
    /// The content path is someone else's file (e.g. an input passed through): it is copied to the
    /// output, not moved.
    /// </summary>
    public bool Copy { get; set; }

    /// <summary>
    /// The inputs this output was made from.
    /// </summary>
    public FileInput[]? DerivedFrom { get; set; }

    /// <summary>
    /// False when the output's own file name means nothing (e.g. a temporary name), so the path
    /// template names it.
    /// </summary>
    public bool KeepFileName { get; set; } = true;

    /// <summary>
    /// Numbers the output even when it is the only one, e.g. a page of a split.
    /// </summary>
    public bool ForceOrder { get; set; }
}
