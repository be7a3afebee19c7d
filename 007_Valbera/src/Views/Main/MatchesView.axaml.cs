using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.Matches;

namespace Valbera.Views.Main
{
    public class MatchesView : ReactiveUserControl<MatchesViewModel>
    {
        /// <summary>
        /// Set from the name scope after XAML loads; stays null if no ListBox named "Categories"
        /// exists or the control has no name scope yet.
        /// </summary>
        internal ListBox Categories;

        public MatchesView()
        {
            InitializeComponent();

            // Registering activation, even empty, lets ReactiveUI set ViewModel activation for
            // this view.
            this.WhenActivated(disposables =>
            {
            });
        }

        [MemberNotNull(nameof(Categories))]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
            Categories = this.FindNameScope()?.Find<ListBox>("Categories");
        }
    }
}
