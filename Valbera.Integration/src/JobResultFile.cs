/*
 * Describes a file produced by a job: its path, a FileInfo for it, a file type id and an optional
 * tag.
 */
namespace Valbera.Integration;

public class JobResultFile
{
    public JobResultFile(string fullPath, string fileTypeId, string? tag = null)
    {
        // FileInfo is built once from the path and does not change if FullPath is set later.
        FileInfo = new(fullPath);
        FullPath = fullPath;
        FileTypeId = fileTypeId;
        Tag = tag;
    }

    public FileInfo FileInfo { get; set; }
    public string FullPath { get; set; }
    public string FileTypeId { get; set; }
    public string? Tag { get; set; }
}
