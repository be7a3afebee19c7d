/*
 * Plain data shapes for a banner: a view id, an ordered array of elements and an alignment that
 * defaults to "Center", with text, call-to-action and rating elements all implementing
 * IBannerElement.
 */
using System;

namespace Valbera.Core.Banner;

public class Banner
{
    /// <summary>
    /// The id passed back to ConvertedAsync and ClickedAsync to report a conversion or click for
    /// this banner view.
    /// </summary>
    public Guid ViewId { get; set; }
    public IBannerElement[] Elements { get; set; }
    public string Align { get; set; } = "Center";
}

public class BannerText : IBannerElement
{
    public string Markdown { get; set; }
    public string Thanks { get; set; }
}

public class BannerCta : IBannerElement
{
    public string Label { get; set; }
    public string Uri { get; set; }
    public string Thanks { get; set; }
}

public class BannerRating : IBannerElement
{
    public string Uri { get; set; }
    public string ToolTip1 { get; set; }
    public string ToolTip2 { get; set; }
    public string ToolTip3 { get; set; }
    public string ToolTip4 { get; set; }
    public string ToolTip5 { get; set; }
    public string Thanks { get; set; }
    public bool OpenWebpage { get; set; }
}
