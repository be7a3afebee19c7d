/*
 * Renders the extension held in the render context, unlike InputExtensionTag, which derives it
 * from the input file name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valbera.Core.PathTemplates.Tags
{
    public class ExtensionTag : AbstractTag
    {
        public ExtensionTag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            return Task.FromResult(context.Extension);
        }
    }
}
