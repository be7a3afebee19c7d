namespace Valbera.Integration.Preview.FromToIcon;

/// <summary>
/// A skill whose preview shows the formats it converts from and to.
/// </summary>
public abstract class SkillWithFromToIconPreview : SkillWithPreview<FromToIconPreviewData>
{
}
