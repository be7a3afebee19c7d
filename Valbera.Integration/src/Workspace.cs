/*
 * A scratch folder rooted at a temporary workspace path. It copies inputs into the folder and
 * makes new file paths there, handing both jobs to IntegrationUtils.
 */
namespace Valbera.Integration;

public class Workspace
{
    public string Root { get; }

    public static Workspace Create()
    {
        return new Workspace(IntegrationUtils.GetTempWorkspacePath());
    }
    
    private Workspace(string root)
    {
        Root = root;
    }

    public async Task<string> Copy(FileInput input)
    {
        // Resolves the input's content path first, then copies it using the input's own Extension.
        var path = await input.GetContentPathAsync();
        return Copy(path, input.Extension);
    }

    public string Copy(string inputPath, string? extension = null)
    {
        return IntegrationUtils.GetTempInputFile(inputPath, extension, Root);
    }
    
    public string New(string extension)
    {
        return IntegrationUtils.GetTempFilePath(extension, Root);
    }
}
