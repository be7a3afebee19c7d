/*
 * Abstract skill whose preview is image data, with a protected preview scale defaulting to 1.0.
 */
namespace Valbera.Integration.Preview.Image;

public abstract class SkillWithImagePreview: SkillWithPreview<ImagePreviewData>
{
    protected double PreviewScale { get; set; } = 1.0;
}
