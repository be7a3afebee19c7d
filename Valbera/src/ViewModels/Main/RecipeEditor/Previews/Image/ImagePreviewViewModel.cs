/*
 * Holds the image a preview shows; assigning Source raises change notification.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews.Image;

public partial class ImagePreviewViewModel : PreviewViewModel
{
    [Reactive]
    public partial IImage? Source { get; set; }
}
