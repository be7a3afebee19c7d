/*
 * Code-behind for a ReactiveUI Avalonia control typed to BannerCtaViewModel that only loads its
 * XAML markup.
 */
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Banners;

namespace Valbera.Views.Banners;

public partial class BannerCta : ReactiveUserControl<BannerCtaViewModel>
{
    public BannerCta()
    {
        InitializeComponent();
    }
}
