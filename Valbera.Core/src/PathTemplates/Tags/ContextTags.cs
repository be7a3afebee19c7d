using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valbera.Core.PathTemplates.Tags
{
    /// <summary>
    /// Text written in the template as it is.
    /// </summary>
    public class LiteralTag : AbstractTag
    {
        private readonly string _value;

        public LiteralTag(string value) : base(null)
        {
            _value = value;
        }

        public override Task<string> Render(RenderContext context)
        {
            return Task.FromResult(_value);
        }
    }

    /// <summary>
    /// The one-based position of the output among the outputs of its input, with an optional
    /// number format ("000" gives 001).
    /// </summary>
    public class OrderTag : AbstractTag
    {
        public OrderTag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            return Task.FromResult((context.Order + 1).ToString(Attribute("format", context.ParameterModel, "")));
        }
    }

    /// <summary>
    /// The page (or slide) an output holds: its one-based position among the outputs of its input.
    /// </summary>
    public class PageTag : OrderTag
    {
        public PageTag(Dictionary<string, string> args) : base(args)
        {
        }
    }

    /// <summary>
    /// The tag the skill gave the output (or the input's), for example "thumbnail".
    /// </summary>
    public class TagTag : AbstractTag
    {
        public TagTag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            return Task.FromResult(context.Tag);
        }
    }

    /// <summary>
    /// The title the skill gave the output.
    /// </summary>
    public class TitleTag : AbstractTag
    {
        public TitleTag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            return Task.FromResult(context.Title);
        }
    }
}
