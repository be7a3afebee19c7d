/*
 * Holds the root of a parsed template and renders it to a sanitized path, numbering the result
 * when the context forces an order.
 */
using System;
using System.Threading.Tasks;
using Valbera.Core.PathTemplates.Tags;
using Valbera.Integration.Utils;

namespace Valbera.Core.PathTemplates
{
    public class PathTemplate
    {
        private string _template;

        public AbstractFragment Root { get; set; }

        public PathTemplate(AbstractFragment root, string template)
        {
            Root = root;
            _template = template;
        }

        public async Task<string> Render(RenderContext context)
        {
            var result = await Root.Render(context);

            // Numbering is skipped when the tree already contains a page or order fragment. With
            // Order 0, "photo.jpg" becomes "photo_1.jpg", and "photo", which has no dot, becomes
            // "photo_1".
            if (context.ForceOrder && !Root.Contains(typeof(PageTag)) && !Root.Contains(typeof(OrderTag)))
            {
                var index = result.LastIndexOf('.');
                
                if (index != -1)
                {
                    result = result.Insert(index, $"_{context.Order + 1}");
                }
                else
                {
                    result = $"{result}_{context.Order + 1}";
                }
            }

            return FileUtils.SanitizePath(result);
        }
    }
}
