/*
 * Renders the extension of the input file path through FileUtils.GetExtension, independent of the
 * extension set on the render context.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Valbera.Integration.Utils;

namespace Valbera.Core.PathTemplates.Tags
{
    public class InputExtensionTag : AbstractTag
    {
        public InputExtensionTag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            return Task.FromResult(FileUtils.GetExtension(context.InputFile));
        }
    }
}
