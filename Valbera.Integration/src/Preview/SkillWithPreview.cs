namespace Valbera.Integration.Preview;

/// <summary>
/// A skill that shows a preview whose data is of type T (an image, properties, ...). Subclasses
/// render in GetPreviewSourceAsync and may react to a new input or size.
/// </summary>
public abstract class SkillWithPreview<T> : AbstractAssemblySkill, ISkillWithPreview
{
    public virtual bool IsLazyPreview => false;

    public FileInput PreviewFile { get; set; }

    public FileInput CurrentFileInput
    {
        get => PreviewFile;
        set => PreviewFile = value;
    }

    public Size PreviewSize { get; set; }

    public virtual Task PreviewFileChangedAsync(CancellationToken ct) => Task.CompletedTask;

    public virtual Task PreviewSizeChangedAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Renders the preview data for the model.
    /// </summary>
    public abstract Task<T> GetPreviewAsync(ParameterModel model, T previousSource, bool mutate, CancellationToken ct);

    public async Task<object> GetPreviewSourceAsync(ParameterModel model, object previousSource, bool mutate, CancellationToken ct)
    {
        return await GetPreviewAsync(model, previousSource is T previous ? previous : default, mutate, ct);
    }

    public override bool HasPreview() => true;

    public Task PreparePreview() => PreviewFileChangedAsync(CancellationToken.None);

    public Task Preview(ParameterModel model) => GetPreviewSourceAsync(model, null, false, CancellationToken.None);

    public Task PreviewSync(ParameterModel model) => Preview(model);
}
