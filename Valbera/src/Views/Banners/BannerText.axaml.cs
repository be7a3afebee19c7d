/*
 * Disables both scroll bars on every ScrollViewer inside this text banner, first when it loads and
 * again after each layout update, so viewers created later are covered too.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Valbera.ViewModels.Banners;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Banners
{
    public partial class BannerText : ReactiveUserControl<BannerTextViewModel>
    {
        public BannerText()
        {
            InitializeComponent(true);
        }
        
        protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnLoaded(e);
            HideScrollBars();
            // Layout can add new descendants, such as templated ScrollViewers, after load, so each
            // pass rescans the whole visual tree.
            LayoutUpdated += (_, _) => HideScrollBars();
        }
        
        private void HideScrollBars()
        {
            foreach (var scrollViewer in this.GetVisualDescendants().OfType<ScrollViewer>())
            {
                // Writes only when the value differs, so repeated passes leave already-disabled
                // properties untouched.
                if (scrollViewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
                    scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                if (scrollViewer.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled)
                    scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
        }
    }
}
