/*
 * Avalonia view for a MatchesViewModel that loads its markup, then registers an activation handler
 * with ReactiveUI.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.Matches;

namespace Valbera.Views.Main
{
    public partial class MatchesView : ReactiveUserControl<MatchesViewModel>
    {
        public MatchesView()
        {
            // Builds the XAML controls first, so any later activation bindings can reach them.
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
            });
        }
    }
}
