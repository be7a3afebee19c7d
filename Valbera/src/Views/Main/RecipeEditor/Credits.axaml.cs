/*
 * Avalonia user control typed to RecipeStepCreditsViewModel, built from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.RecipeEditor.Steps;

namespace Valbera.Views.Main.RecipeEditor;

public partial class Credits : ReactiveUserControl<RecipeStepCreditsViewModel>
{
    public Credits()
    {
        // Loads the XAML layout into this control.
        InitializeComponent();
    }
}
