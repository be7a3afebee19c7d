/*
 * Preview data listing source and target entries, with a category icon and optional warning text.
 */
using Valbera.Integration.Meta;

namespace Valbera.Integration.Preview.FromToIcon;

public class FromToIconPreviewData
{
    public List<string> From { get; set; }
    public List<string> To { get; set; }
    public CategoryType Icon { get; set; }
    public string? Warning { get; set; }
}
