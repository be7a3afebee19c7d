/*
 * Extension methods that put a banner on, or take it off, any IBannerViewModel by replacing its
 * Banner property. Each show call throws away whatever banner was there before.
 */
using System;
using Avalonia.Layout;
using Valbera.ViewModels.Banners;
using ReactiveUI;

namespace Valbera.ViewModels;

public static class IBannerViewModelHelpers
{
    public static void ShowBanner(this IBannerViewModel viewModel, string markdown, Action<string> clickHandler)
    {
        viewModel.Banner = new BannerViewModel
        {
            IsVisible = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            Elements =
            [
                new BannerTextViewModel
                {
                    Markdown = markdown,
                    OnHyperlinkClick = ReactiveCommand.Create(clickHandler)
                }
            ]
        };
    }

    public static void HideBanner(this IBannerViewModel viewModel)
    {
        // Setting null removes the banner instance entirely instead of toggling its IsVisible.
        viewModel.Banner = null;
    }
}
