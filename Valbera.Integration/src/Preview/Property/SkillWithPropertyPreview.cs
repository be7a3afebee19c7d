namespace Valbera.Integration.Preview.Property;

/// <summary>
/// A skill whose preview is a list of labelled values.
/// </summary>
public abstract class SkillWithPropertyPreview : SkillWithPreview<List<PropertyPreviewData>>
{
}
