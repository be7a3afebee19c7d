using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Valbera.Core.PathTemplates.Methods
{
    /// <summary>
    /// The children one after the other. A tag that renders something is wrapped in its prefix and
    /// suffix; one that renders nothing leaves them out too.
    /// </summary>
    public class ConcatMethod : AbstractMethod
    {
        public ConcatMethod(Dictionary<string, string> args, AbstractFragment[] children) : base(args, children)
        {
        }

        public override async Task<string> Render(RenderContext context)
        {
            var result = new StringBuilder();
            foreach (var child in Children)
            {
                var value = await child.Render(context);
                if (string.IsNullOrEmpty(value))
                    continue;

                if (child is AbstractTag tag)
                    result.Append(tag.Prefix).Append(value).Append(tag.Suffix);
                else
                    result.Append(value);
            }

            return result.ToString();
        }
    }

    /// <summary>
    /// Base of the methods that change the text of their (one) child.
    /// </summary>
    public abstract class AbstractTextMethod : AbstractMethod
    {
        protected AbstractTextMethod(Dictionary<string, string> args, AbstractFragment[] children) : base(args, children)
        {
        }

        public override async Task<string> Render(RenderContext context)
        {
            var text = await new ConcatMethod(null, Children).Render(context);
            return Apply(text, context);
        }

        protected abstract string Apply(string text, RenderContext context);
    }

    /// <summary>
    /// &lt;Trim&gt; removes white space at both ends, or the characters of its "chars" attribute.
    /// </summary>
    public class TrimMethod : AbstractTextMethod
    {
        public TrimMethod(Dictionary<string, string> args, AbstractFragment[] children) : base(args, children)
        {
        }

        protected override string Apply(string text, RenderContext context)
        {
            var chars = Attribute<string>("chars", context.ParameterModel, null);
            return string.IsNullOrEmpty(chars) ? text.Trim() : text.Trim(chars.ToCharArray());
        }
    }

    /// <summary>
    /// &lt;Substring start="0" length="8"&gt; keeps that part of the text; a start or length past
    /// the end keeps what there is.
    /// </summary>
    public class SubstringMethod : AbstractTextMethod
    {
        public SubstringMethod(Dictionary<string, string> args, AbstractFragment[] children) : base(args, children)
        {
        }

        protected override string Apply(string text, RenderContext context)
        {
            var start = Math.Clamp(Attribute("start", context.ParameterModel, 0), 0, text.Length);
            var length = Math.Clamp(Attribute("length", context.ParameterModel, text.Length - start), 0, text.Length - start);
            return text.Substring(start, length);
        }
    }

    /// <summary>
    /// &lt;Replace old=" " new="_"&gt; replaces every occurrence of "old" by "new".
    /// </summary>
    public class ReplaceMethod : AbstractTextMethod
    {
        public ReplaceMethod(Dictionary<string, string> args, AbstractFragment[] children) : base(args, children)
        {
        }

        protected override string Apply(string text, RenderContext context)
        {
            var oldValue = Attribute<string>("old", context.ParameterModel, null);
            return string.IsNullOrEmpty(oldValue) ? text : text.Replace(oldValue, Attribute("new", context.ParameterModel, ""));
        }
    }
}
