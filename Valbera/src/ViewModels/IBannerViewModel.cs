using Valbera.ViewModels.Banners;

namespace Valbera.ViewModels;

/// <summary>
/// A screen with a banner; null hides it.
/// </summary>
public interface IBannerViewModel
{
    BannerViewModel? Banner { get; set; }
}
