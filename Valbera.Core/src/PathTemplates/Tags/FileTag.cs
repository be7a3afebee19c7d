/*
 * Renders the input file's creation time or last-write time, in local time, using an optional
 * format attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Valbera.Core.PathTemplates.Tags
{
    public class FileTag : AbstractTag
    {
        public FileTag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            var file = new FileInfo(context.InputFile);

            // The type normally comes from the dotted element name, as in "<File.Modified>". The
            // format defaults to empty, which DateTime formats with the culture's general pattern.
            var type = Attribute<string>("type", context.ParameterModel, null);
            var formatString = Attribute("format", context.ParameterModel, "");
            
            string GetOutput()
            {
                switch (type)
                {
                    case "created":
                        return file.CreationTime.ToString(formatString);
                    case "modified":
                        return file.LastWriteTime.ToString(formatString);
                }

                // Any other or missing type throws, which fails the render.
                throw new Exception();
            }

            return Task.FromResult(GetOutput());
        }
    }
}
