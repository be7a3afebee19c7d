/*
 * Exception carrying the file concerned, which can be replaced later.
 */
namespace Valbera.Integration.Exceptions;

public class LockedFileException : Exception
{
    public LockedFileException(FileInfo file)
    {
        File = file;
    }

    public FileInfo? File { get; set; }
}
