using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Valbera.Core.PathTemplates.Methods;

namespace Valbera.Core.PathTemplates.Fragments
{
    /// <summary>
    /// The file name without its extension: of the output when it keeps its own name, else of the
    /// input.
    /// </summary>
    public class FilenameTag : AbstractTag
    {
        public FilenameTag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            return Task.FromResult(Path.GetFileNameWithoutExtension(context.OutputFile ?? context.InputFile));
        }
    }

    /// <summary>
    /// &lt;Case type="upper"&gt; (or &lt;Case.Upper&gt;): upper, lower or title case of its text.
    /// </summary>
    public class CaseMethod : AbstractTextMethod
    {
        public CaseMethod(Dictionary<string, string> args, AbstractFragment[] children) : base(args, children)
        {
        }

        protected override string Apply(string text, RenderContext context)
        {
            return Attribute<string>("type", context.ParameterModel, null)?.ToLower() switch
            {
                "upper" => text.ToUpperInvariant(),
                "lower" => text.ToLowerInvariant(),
                "title" => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant()),
                _ => text
            };
        }
    }
}
