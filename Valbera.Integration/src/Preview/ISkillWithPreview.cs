namespace Valbera.Integration.Preview
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Skills that can render a preview at PreviewSize for the current file input.
    /// </summary>
    public interface ISkillWithPreview
    {
        FileInput CurrentFileInput { get; set; }

        Size PreviewSize { get; set; }

        /// <summary>
        /// Runs before Preview so that setup work is not repeated for each parameter change.
        /// </summary>
        Task PreparePreview();

        Task Preview(ParameterModel model);

        Task PreviewSync(ParameterModel model);

        /// <summary>
        /// A lazy preview is rendered only on request, from the recipe's result.
        /// </summary>
        bool IsLazyPreview { get; }

        /// <summary>
        /// The input the preview is rendered from.
        /// </summary>
        FileInput PreviewFile { get; set; }

        Task PreviewFileChangedAsync(CancellationToken ct);

        Task PreviewSizeChangedAsync(CancellationToken ct);

        /// <summary>
        /// Renders the preview data for the model; previousSource is the earlier step's preview
        /// data when this step works on it, and mutate asks for the data changed by this step.
        /// </summary>
        Task<object> GetPreviewSourceAsync(ParameterModel model, object previousSource, bool mutate, CancellationToken ct);
    }
}
