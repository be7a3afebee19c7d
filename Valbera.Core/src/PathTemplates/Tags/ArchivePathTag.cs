/*
 * Leaf tag that renders the context's archive path unchanged, or null when none is set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MultiParse;

namespace Valbera.Core.PathTemplates.Tags
{
    public class ArchivePathTag : AbstractTag
    {
        public ArchivePathTag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            return Task.FromResult(context.ArchivePath);
        }
    }
}
