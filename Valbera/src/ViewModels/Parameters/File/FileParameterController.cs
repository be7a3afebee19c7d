/*
 * Mirrors a file parameter's FileName: SyncModel copies it into the view model, and a change to
 * FileName in the view model, such as a dialog pick, is written back and reported.
 */
using Valbera.Core.Plugins.Manifests.Parameters.File;

namespace Valbera.ViewModels.Parameters.File;

public class FileParameterController : AbstractParameterController<FileParameter, FileParameterViewModel>
{
    public FileParameterController(FileParameter parameter) : base(parameter, new FileParameterViewModel(parameter))
    {
    }

    internal override void SyncModel()
    {
        Model.FileName = Parameter.FileName;
    }

    public override void OnModelPropertyChanged(string property)
    {
        if (property == nameof(Model.FileName))
        {
            Parameter.FileName = Model.FileName;
            OnValueChanged(Parameter.FileName, null);
        }
    }
}
