/*
 * Code-behind for the rating banner view, typed to BannerRatingViewModel, which only loads its
 * XAML layout.
 */
using Valbera.ViewModels.Banners;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Banners
{
    public partial class BannerRating : ReactiveUserControl<BannerRatingViewModel>
    {
        public BannerRating()
        {
            InitializeComponent(true);
        }
    }
}
