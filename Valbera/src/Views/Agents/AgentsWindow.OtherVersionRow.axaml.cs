/*
 * Defines the agents child window, which loads its markup when constructed, and a builder that
 * makes one list row in code. The row is a Border with the class "Row" holding a four-column grid
 * whose controls bind to StatusSymbol, IsAvailable, Name, Version and Description on the row's
 * data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Valbera.Theme.ReactiveUi;
using Valbera.ViewModels.Agents;

namespace Valbera.Views.Agents;

public partial class AgentsWindow : ReactiveChildWindow<AgentsWindowViewModel>
{
    public AgentsWindow()
    {
        InitializeComponent();
    }

    private static Control BuildAgentRow()
    {
        var row = new Border();
        row.Classes.Add("Row");

        // The status column is a fixed 24 units wide, name and version size to their content, and
        // the description takes the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,Auto,Auto,*")
        };
        row.Child = grid;

        // Both marks sit in column 0 and show the same symbol. Their opposite IsAvailable bindings
        // mean only one is visible for a given boolean value, so availability is shown by colour
        // alone.
        var availableMark = new TextBlock();
        grid.Children.Add(availableMark);
        Grid.SetColumn(availableMark, 0);
        availableMark.Bind(TextBlock.TextProperty, new Binding("StatusSymbol"));
        availableMark.Classes.Add("Bold");
        availableMark.Foreground = new ImmutableSolidColorBrush(0xFF1E7B45);
        availableMark.Bind(Visual.IsVisibleProperty, new Binding("IsAvailable"));

        var unavailableMark = new TextBlock();
        grid.Children.Add(unavailableMark);
        Grid.SetColumn(unavailableMark, 0);
        unavailableMark.Bind(TextBlock.TextProperty, new Binding("StatusSymbol"));
        unavailableMark.Classes.Add("Bold");
        unavailableMark.Foreground = new ImmutableSolidColorBrush(0xFFC0392B);
        // The leading ! in the binding path negates the bound value.
        unavailableMark.Bind(Visual.IsVisibleProperty, new Binding("!IsAvailable"));

        var name = new TextBlock();
        grid.Children.Add(name);
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("Bold");
        name.FontSize = 14;
        name.Margin = new Thickness(0, 0, 8, 0);

        var version = new TextBlock();
        grid.Children.Add(version);
        Grid.SetColumn(version, 2);
        version.Bind(TextBlock.TextProperty, new Binding("Version"));
        version.FontSize = 14;

        var description = new TextBlock();
        grid.Children.Add(description);
        // The description fills the star column, right-aligned, and wraps so long text makes the
        // row taller instead of wider.
        Grid.SetColumn(description, 3);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Opacity = 0.6;
        description.HorizontalAlignment = HorizontalAlignment.Right;
        description.TextWrapping = TextWrapping.Wrap;
        description.Margin = new Thickness(12, 0, 0, 0);

        return row;
    }
}
