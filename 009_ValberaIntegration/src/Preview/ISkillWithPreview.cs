namespace Valbera.Integration.Preview
{
    using System.Drawing;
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
    }
}
