/*
 * Lets the user pick a file or folder for a file parameter through the platform service resolved
 * from Splat's locator. SelectFileCommand runs OnSelectFile, which builds dialog filters from the
 * parameter's DialogFilter text and opens a folder or file dialog depending on IsDirectory. The
 * chosen path is stored in FileName, where the controller reads it.
 */
using Valbera.Core.Plugins.Manifests.Parameters.File;
using Valbera.Integration.Utils;
using Valbera.Platform;
using Valbera.Services.Platform;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels.Parameters.File;

public partial class FileParameterViewModel : ParameterViewModel
{
    private readonly FileParameter _fileParameter;

    public FileParameterViewModel(FileParameter parameter) : base(parameter)
    {
        _fileParameter = parameter;
        
        SelectFileCommand = ReactiveCommand.CreateFromTask(OnSelectFile);
    }

    public ReactiveCommand<Unit, Unit> SelectFileCommand { get; }

    [Reactive]
    public partial string FileName { get; set; }

    private async Task OnSelectFile()
    {
        var platformService = Locator.Current.GetService<IPlatformService>();
        FileDialogFilter[] filters;
        if (!string.IsNullOrEmpty(_fileParameter.DialogFilter))
        {
            // DialogFilter is read as alternating name and pattern entries split on '|', so
            // "Images|*.png;*.jpg|Text|*.txt" gives an Images filter with *.png and *.jpg and a
            // Text filter with *.txt, each pattern passed through EatLeft("*."); a trailing name
            // without patterns forms a one-item chunk and is dropped.
            filters = _fileParameter.DialogFilter.Split("|")
                .Chunk(2)
                .Where(e => e.Length == 2)
                .Select(e => new FileDialogFilter
                    {
                        Name = e[0], 
                        Extensions = e[1].Split(";")
                            .Select(a => a.EatLeft("*."))
                            .ToList()
                    })
                .ToArray();
        }
        else
        {
            // Without a DialogFilter, a single All Files filter with the wildcard extension is
            // offered.
            filters =
            [
                new FileDialogFilter
                {
                    Name = "All Files",
                    Extensions = new List<string>
                    {
                        "*"
                    }
                }
            ];
        }
        // Folder mode does not use the filters built above.
        if (_fileParameter.IsDirectory)
        {
            var folder = await platformService.ShowOpenFolderDialogAsync(platformService.GetDesktopPath());
            // A cancelled or empty folder result leaves FileName unchanged.
            if (!string.IsNullOrEmpty(folder))
            {
                FileName = folder;
            }
        }
        else
        {
            var selectedFiles = await platformService.ShowOpenFileDialogAsync(
                platformService.GetDesktopPath(),
                filters
            );
            // Only the first selected file is used; a null or empty selection leaves FileName
            // unchanged.
            if (selectedFiles is { Length: > 0 })
                FileName = selectedFiles[0];
        }
    }
}
