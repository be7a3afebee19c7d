using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Valbera.Core.PathTemplates.Tags;

/// <summary>
/// What an image's tags (EXIF, XMP) tell of where and when it was taken, as ImageTag renders it.
/// A tag that does not know gives null.
/// </summary>
public static class TagLibExtensions
{
    private static TagLib.Image.ImageTag? Image(TagLib.Tag tag) => tag as TagLib.Image.ImageTag;

    public static Task<string?> Latitude(this TagLib.Tag tag)
        => Task.FromResult(Image(tag)?.Latitude?.ToString(CultureInfo.InvariantCulture));

    public static Task<string?> Longitude(this TagLib.Tag tag)
        => Task.FromResult(Image(tag)?.Longitude?.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The capture time; for a file without one, null.
    /// </summary>
    public static Task<DateTime?> Taken(this TagLib.Tag tag)
        => Task.FromResult(Image(tag)?.DateTime);

    public static async Task<string?> Year(this TagLib.Tag tag)
        => (await tag.Taken())?.Year.ToString("0000") ?? (tag.Year > 0 ? tag.Year.ToString() : null);

    public static async Task<string?> Month(this TagLib.Tag tag)
        => (await tag.Taken())?.Month.ToString("00");

    public static async Task<string?> Day(this TagLib.Tag tag)
        => (await tag.Taken())?.Day.ToString("00");

    /// <summary>
    /// The nearest known place to where the image was taken.
    /// </summary>
    public static async Task<string?> Location(this TagLib.Tag tag)
    {
        var image = Image(tag);
        if (image?.Latitude is not { } latitude || image.Longitude is not { } longitude)
            return null;

        return await PathTemplates.Location.GetLocation(latitude, longitude);
    }
}
