using Valbera.Integration.Meta.FileTypeDetector;

namespace Valbera.Integration;

/// <summary>
/// One input file of a skill run: a file on disk, or content held in memory (written to a
/// temporary file the first time a path is asked for).
/// </summary>
public class FileInput
{
    private string? _contentPath;

    public FileInput(string path, string fileTypeId, string? folder = null, string? tag = null,
        FileTypeDetector.FileMatchType fileMatchType = FileTypeDetector.FileMatchType.Undetermined)
    {
        _contentPath = path;
        OriginalPath = path;
        FileTypeId = fileTypeId;
        Folder = folder;
        Tag = tag;
        FileMatchType = fileMatchType;
    }

    public FileInput(byte[] content, string fileTypeId)
    {
        Content = content;
        FileTypeId = fileTypeId;
        FileMatchType = FileTypeDetector.FileMatchType.Undetermined;
    }

    public string FileTypeId { get; set; }

    /// <summary>
    /// The path the file was given by; null for content held in memory.
    /// </summary>
    public string? OriginalPath { get; }

    public byte[]? Content { get; }

    /// <summary>
    /// The folder below the picked folder the file was found in, if it was found in one.
    /// </summary>
    public string? Folder { get; set; }

    public string? Tag { get; set; }

    public FileTypeDetector.FileMatchType FileMatchType { get; set; }

    /// <summary>
    /// The outputs of the earlier step this input was made from; null for an original file.
    /// </summary>
    public FileOutput[]? DerivedFrom { get; set; }

    /// <summary>
    /// The name the file would have if saved now, rendered from the step's path template.
    /// </summary>
    public string? IntermediaryFileName { get; set; }

    public string Extension => Meta.FileTypes.GetExtension(FileTypeId);

    /// <summary>
    /// The media type for the common extensions, else "application/octet-stream".
    /// </summary>
    public string MimeType => Extension switch
    {
        "pdf" => "application/pdf",
        "jpg" or "jpeg" => "image/jpeg",
        "png" => "image/png",
        "gif" => "image/gif",
        "txt" => "text/plain",
        "html" or "htm" => "text/html",
        "zip" => "application/zip",
        "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// The path holding the content, or null while the content is only in memory.
    /// </summary>
    public string? ContentPath => _contentPath;

    public bool HasContentPath() => _contentPath != null;

    public double GetFileSizeInMb()
    {
        var bytes = _contentPath != null ? new FileInfo(_contentPath).Length : Content?.Length ?? 0;
        return bytes / (1024d * 1024d);
    }

    /// <summary>
    /// Opens the file for reading once, so that a file the user may not read fails here as a
    /// NoPermissionException. A missing file is left to the caller to report.
    /// </summary>
    public Task EnsureAccess()
    {
        if (_contentPath != null && File.Exists(_contentPath))
        {
            try
            {
                using var stream = new FileStream(_contentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new Exceptions.NoPermissionException(e, new FileInfo(_contentPath));
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A path holding the content; in-memory content is written to a temporary file once.
    /// </summary>
    public async Task<string> GetContentPathAsync()
    {
        if (_contentPath == null)
        {
            var path = IntegrationUtils.GetTempFilePath(Extension);
            await File.WriteAllBytesAsync(path, Content!);
            _contentPath = path;
        }

        return _contentPath;
    }
}
