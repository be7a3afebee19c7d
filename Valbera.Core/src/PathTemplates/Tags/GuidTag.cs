/*
 * Renders a new random GUID in hyphenated 36-character form on every render, so one template
 * yields a different name each time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valbera.Core.PathTemplates.Tags
{
    public class GuidTag : AbstractTag
    {
        public GuidTag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            var guid = Guid.NewGuid();

            return Task.FromResult(guid.ToString());
        }
    }
}
