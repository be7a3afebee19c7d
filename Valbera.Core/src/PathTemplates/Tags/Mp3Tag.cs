using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valbera.Core.PathTemplates.Tags
{
    /// <summary>
    /// A field of the input's audio tags: &lt;Mp3 type="artist"/&gt; (or &lt;Mp3.Artist/&gt;) for title,
    /// artist, album, year, track or genre. A field the file lacks renders as "unknown"; a file
    /// without tags, or another type, as "error".
    /// </summary>
    public class Mp3Tag : AbstractTag
    {
        public Mp3Tag(Dictionary<string, string> args) : base(args)
        {
        }

        public override Task<string> Render(RenderContext context)
        {
            try
            {
                using var file = TagLib.File.Create(context.InputFile);
                var tag = file.Tag;
                var value = Attribute<string>("type", context.ParameterModel, null) switch
                {
                    "title" => tag.Title,
                    "artist" => tag.FirstPerformer,
                    "album" => tag.Album,
                    "year" => tag.Year > 0 ? tag.Year.ToString() : null,
                    "track" => tag.Track > 0 ? tag.Track.ToString() : null,
                    "genre" => tag.FirstGenre,
                    _ => throw new ArgumentException("Unknown mp3 field.")
                };
                return Task.FromResult(string.IsNullOrEmpty(value) ? "unknown" : value);
            }
            catch (Exception)
            {
                return Task.FromResult("error");
            }
        }
    }
}
