/*
 * Receives a preview source object, which may be null.
 */
namespace Valbera.ViewModels.Parameters;

public interface IPreviewParameterController {
    public void SetPreviewSource(object? previewSource);
}
