/*
 * Turns core banner elements into view models whose commands send clicks back through one shared
 * handler. The interface's factory picks the view model by element type. Each concrete factory
 * copies the element's fields, then builds a command that calls the handler with a uri and the
 * view model itself, so the handler can read its Thanks text. The command is assigned after
 * construction so its closure captures the finished instance.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Valbera.Core.Banner;
using Valbera.Core.Settings;

namespace Valbera.ViewModels.Banners;

public interface IBannerElementViewModel
{
    string? Thanks { get; set; }

    public static IBannerElementViewModel FromModel(IBannerElement element,
        Func<string, IBannerElementViewModel, Task> clickHandler)
    {
        // Only the three element types have a case; any other element, including null, throws an
        // ArgumentException.
        return element switch
        {
            BannerText bannerText => BannerTextViewModel.FromModel(bannerText, clickHandler),
            BannerCta bannerCta => BannerCtaViewModel.FromModel(bannerCta, clickHandler),
            BannerRating bannerRating => BannerRatingViewModel.FromModel(bannerRating, clickHandler),
            _ => throw new ArgumentException()
        };
    }
}

public class BannerTextViewModel : IBannerElementViewModel
{
    public string? Markdown { get; set; }
    
    public string? Thanks { get; set; }
    
    public ReactiveCommand<string, Unit>? OnHyperlinkClick { get; set; }
    
    public static BannerTextViewModel FromModel(BannerText bannerText, Func<string, IBannerElementViewModel, Task> clickHandler)
    {
        var viewModel = new BannerTextViewModel
        {
            Markdown = bannerText.Markdown,
            Thanks = bannerText.Thanks
        };
        // The link's target uri arrives as the command parameter, so several links in one text
        // share this handler.
        viewModel.OnHyperlinkClick = ReactiveCommand.CreateFromTask<string>(uri => clickHandler(uri, viewModel));

        return viewModel;
    }
}

public class BannerCtaViewModel : IBannerElementViewModel
{
    public string? Label { get; set; }
    
    public string? Thanks { get; set; }
    
    public string? Uri { get; set; }
    
    public ReactiveCommand<Unit, Unit>? OnClick { get; set; }

    public static BannerCtaViewModel FromModel(BannerCta bannerCta, Func<string, IBannerElementViewModel, Task> clickHandler)
    {
        var viewModel = new BannerCtaViewModel
        {
            Label = bannerCta.Label,
            Uri = bannerCta.Uri,
            Thanks = bannerCta.Thanks
        };
        // The click reads the model's uri, not this view model's Uri property, so changing the
        // property does not redirect the click.
        viewModel.OnClick = ReactiveCommand.CreateFromTask(() => clickHandler(bannerCta.Uri!, viewModel));

        return viewModel;
    }
}

public class BannerRatingViewModel : IBannerElementViewModel
{
    public string? Uri { get; set; }
    
    public string? ToolTip1 { get; set; }
    
    public string? ToolTip2 { get; set; }
    
    public string? ToolTip3 { get; set; }
    
    public string? ToolTip4 { get; set; }
    
    public string? ToolTip5 { get; set; }
    
    public ReactiveCommand<int, Unit>? OnClick { get; set; }

    public string? Thanks { get; set; }

    /// <summary>
    /// The click handler checks this to send a rating in the background instead of opening the
    /// browser.
    /// </summary>
    public bool OpenWebPage { get; set; }

    public static BannerRatingViewModel FromModel(BannerRating bannerRating, Func<string, IBannerElementViewModel, Task> clickHandler)
    {
        var viewModel = new BannerRatingViewModel
        {
            Uri = bannerRating.Uri,
            ToolTip1 = bannerRating.ToolTip1,
            ToolTip2 = bannerRating.ToolTip2,
            ToolTip3 = bannerRating.ToolTip3,
            ToolTip4 = bannerRating.ToolTip4,
            ToolTip5 = bannerRating.ToolTip5,
            OpenWebPage = bannerRating.OpenWebpage,
            Thanks = bannerRating.Thanks
        };

        viewModel.OnClick = ReactiveCommand.CreateFromTask<int>(rating =>
        {
            string uri = bannerRating.Uri!;
            // The chosen star fills the placeholder, so rating 4 turns "rate/{Rating}" into
            // "rate/4". A uri without the placeholder is sent unchanged whichever star is chosen.
            if (uri.Contains("{Rating}"))
                uri = uri.Replace("{Rating}", rating.ToString());

            return clickHandler(uri, viewModel);
        });

        return viewModel;
    }
}
