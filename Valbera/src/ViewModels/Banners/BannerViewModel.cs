using System.Diagnostics.CodeAnalysis;
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Layout;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Banners;

public class BannerViewModel : ViewModelBase
{
    private bool _isVisible;
    private bool _isFaded;
    private string? _thanks;

    public Guid ViewId { get; set; }

    public HorizontalAlignment HorizontalAlignment { get; set; }

    public IBannerElementViewModel[] Elements { get; set; }

    [Reactive]
    [GeneratedCode("ReactiveUI.SourceGenerators.ReactiveGenerator", "3.0.0.0")]
    [ExcludeFromCodeCoverage]
    public bool IsVisible
    {
        get => _isVisible;
        set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    [Reactive]
    [GeneratedCode("ReactiveUI.SourceGenerators.ReactiveGenerator", "3.0.0.0")]
    [ExcludeFromCodeCoverage]
    public bool IsFaded
    {
        get => _isFaded;
        set => this.RaiseAndSetIfChanged(ref _isFaded, value);
    }

    [Reactive]
    [GeneratedCode("ReactiveUI.SourceGenerators.ReactiveGenerator", "3.0.0.0")]
    [ExcludeFromCodeCoverage]
    public string? Thanks
    {
        get => _thanks;
        [MemberNotNull("field")]
        set => this.RaiseAndSetIfChanged(ref _thanks, value);
    }

    public bool IsDebug { get; set; }

    public static BannerViewModel Empty()
    {
        return new BannerViewModel
        {
            IsVisible = false
        };
    }

    public static BannerViewModel FromModel(Core.Banner.Banner banner, Func<string, BannerViewModel, IBannerElementViewModel, Task> clickHandler)
    {
        var model = new BannerViewModel
        {
            ViewId = banner.ViewId,
            IsVisible = true,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        model.Elements = banner.Elements.Select(e => IBannerElementViewModel
            .FromModel(e, (uri, x) => clickHandler(uri, model, x)))
            .ToArray();
        return model;
    }
}
