using Valbera.Utils;
using Newtonsoft.Json.Linq;

namespace Valbera.Core.Banner;

/// <summary>
///     Renders the "Thanks for:" suffix.
/// </summary>
public interface IBannerElement
{
    /// <summary>
    /// The text shown after the "Thanks for:" prefix.
    /// </summary>
    string Thanks { get; set; }
}
