/*
 * Renders a path-template tag as one metadata field of the input file, picked by its "type"
 * attribute. The constructor maps each accepted type name to an async reader over the TagLib file.
 * Render opens the file, looks up the reader and awaits it. An empty or null result becomes
 * "unknown", while an unknown type or a thrown exception becomes "error".
 */
namespace Valbera.Core.PathTemplates.Tags;

public class ImageTag : AbstractTag
{
    /// <summary>
    /// Keys are the only accepted "type" values; lookup uses the default case-sensitive string
    /// comparer.
    /// </summary>
    private readonly Dictionary<string, Func<TagLib.File, RenderContext, Task<string>>> _typeToData;

    public ImageTag(Dictionary<string, string> args) : base(args)
    {
        _typeToData =
            new Dictionary<string, Func<TagLib.File, RenderContext, Task<string>>>
            {
                { "title", (file, _) => Task.FromResult(file.Tag.Title) },
                { "latitude", (file, _) => file.Tag.Latitude()! },
                { "longitude", (file, _) => file.Tag.Longitude()! },
                { "year", (file, _) => file.Tag.Year()! },
                { "month", (file, _) => file.Tag.Month()! },
                { "day", (file, _) => file.Tag.Day()! },
                { "location", async (file, _) => await file.Tag.Location()! },
                {
                    "taken",
                    async (file, context) =>
                        (await file.Tag.Taken()!)?.ToString("yyyy-MM-dd HH:mm:ss")
                },
            };
    }

    public override async Task<string> Render(RenderContext context)
    {
        var file = TagLib.File.Create(context.InputFile);

        var type = Attribute<string?>("type", context.ParameterModel);

        if (type == null || !_typeToData.ContainsKey(type))
        {
            return await Task.FromResult("error");
        }

        var processor = _typeToData[type];

        try
        {
            // Only the reader call is inside this try.
            var result = await processor(file, context);
            return string.IsNullOrEmpty(result) ? "unknown" : result;
        }
        catch (Exception)
        {
            return await Task.FromResult("error");
        }
    }
}
