/*
 * Builds, in code rather than markup, the controls that show one agent row, one planned file
 * change and one agent outcome. Each builder makes a new control tree that looks up its values by
 * property name on whatever object becomes its DataContext, so nothing here holds state between
 * rows. The agent row is the one part that reaches outside its own data: its Remove button borrows
 * a command from the view model of the enclosing ItemsControl and passes the row's own object to
 * it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Valbera.Theme.Controls;
using Valbera.Theme.ReactiveUi;
using Valbera.ViewModels.Agents;
using Path = Avalonia.Controls.Shapes.Path;
using HyperlinkButton = Valbera.Theme.Controls.HyperlinkButton;

namespace Valbera.Views.Agents;

public partial class AgentsWindow : ReactiveChildWindow<AgentsWindowViewModel>
{
    /// <summary>
    /// The builder ignores the item and the parent passed to it and returns the same unbound layout
    /// each time; bindings pick up the item once Avalonia sets it as the DataContext, and the true
    /// argument lets the same control be recycled for another item.
    /// </summary>
    public static IDataTemplate AgentRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildAgentRow(), true);

    private static Control BuildAgentRow()
    {
        // The five column widths in order are the selection cell, the logo tile, the name and path
        // taking the rest, the "Add As" cell and the tag or Remove cell.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("26,40,*,140,110") };

        // The checkbox and the check mark below share column 0; which one shows depends on
        // CanChoose and IsAdded, and both appear together if both are true.
        var select = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(select, 0);
        select.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
        select.Bind(Visual.IsVisibleProperty, new Binding("CanChoose"));
        select.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        grid.Children.Add(select);

        var addedMark = new TextBlock
        {
            Text = "✓",
            Foreground = new ImmutableSolidColorBrush(0xFF1E7B45),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(addedMark, 0);
        addedMark.Classes.Add("Bold");
        addedMark.Bind(Visual.IsVisibleProperty, new Binding("IsAdded"));
        grid.Children.Add(addedMark);

        // The path is laid out on a 24 by 24 canvas without stretching, and the 18 by 18 Viewbox
        // scales that whole canvas down uniformly, so the logo geometry is drawn at three quarters
        // of its size.
        var icon = new Path { Width = 24, Height = 24, Stretch = Stretch.None };
        icon.Bind(Path.DataProperty, new Binding("Logo.Geometry"));
        icon.Bind(Path.FillProperty, new Binding("Logo.Brush"));
        var tile = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Viewbox { Width = 18, Height = 18, Child = icon }
        };
        Grid.SetColumn(tile, 1);
        tile.Classes.Add("Tile");
        grid.Children.Add(tile);

        var name = new TextBlock { FontSize = 14 };
        name.Classes.Add("Bold");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var path = new TextBlock();
        path.Classes.Add("Mono");
        path.Classes.Add("Path");
        path.Bind(TextBlock.TextProperty, new Binding("Location"));
        path.Bind(ToolTip.TipProperty, new Binding("LocationTip"));
        var names = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
            Children = { name, path }
        };
        Grid.SetColumn(names, 2);
        grid.Children.Add(names);

        var addAs = new ComboBox
        {
            Margin = new Thickness(0, 0, 16, 0),
            MinHeight = 0,
            Height = 32,
            Padding = new Thickness(10, 0, 10, 0),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(addAs, 3);
        addAs.Bind(ComboBox.ItemsSourceProperty, new Binding("KindOptions"));
        addAs.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedKind"));
        addAs.Bind(Visual.IsVisibleProperty, new Binding("HasKindChoice"));
        // The kind can only be changed while the row is ticked, though the box stays visible
        // whenever HasKindChoice is true.
        addAs.Bind(ComboBox.IsEnabledProperty, new Binding("IsChecked"));
        AutomationProperties.SetName(addAs, "Add As");
        grid.Children.Add(addAs);

        // Shares column 3 with the combo box and shows the chosen kind as plain text instead; the
        // MultiBinding shows it only when there is no kind choice to make and the row can be
        // chosen.
        var addAsText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(11, 0, 16, 0)
        };
        Grid.SetColumn(addAsText, 3);
        addAsText.Bind(TextBlock.TextProperty, new Binding("SelectedKind"));
        addAsText.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings = { new Binding("!HasKindChoice"), new Binding("CanChoose") }
        });
        grid.Children.Add(addAsText);

        // Column 4 holds both the tag and the Remove link; each has its own visibility flag, so
        // they overlap if HasTag and IsAdded are both true.
        var tagText = new TextBlock();
        tagText.Bind(TextBlock.TextProperty, new Binding("Tag"));
        var tag = new Border { HorizontalAlignment = HorizontalAlignment.Left, Child = tagText };
        Grid.SetColumn(tag, 4);
        tag.Classes.Add("Tag");
        tag.Bind(Visual.IsVisibleProperty, new Binding("HasTag"));
        tag.Bind(ToolTip.TipProperty, new Binding("TagTip"));
        grid.Children.Add(tag);

        var remove = new HyperlinkButton { Content = "Remove", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(remove, 4);
        remove.Bind(Visual.IsVisibleProperty, new Binding("IsAdded"));
        // The row's own DataContext is the agent, so the command is looked up on the DataContext
        // of the nearest ItemsControl above it; the empty Binding on the next line sends the agent
        // object itself as the parameter.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        remove.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(remove);

        var row = new Border { Child = grid };
        row.Classes.Add("Row");
        return row;
    }
    /// <summary>
    /// The spacing of 10 separates file entries.
    /// </summary>
    private static Panel BuildReviewFilesPanel() => new StackPanel { Spacing = 10 };

    /// <summary>One planned file change: the agent and file, what is done to it, and its lines.</summary>
    private static Control BuildReviewFile()
    {
        var panel = new StackPanel { Spacing = 4 };
        // A skipped change stays listed but drawn at half opacity, so 0.5 for skipped and 1
        // otherwise.
        panel.Bind(Visual.OpacityProperty, new Binding("IsSkipped") { Converter = new FuncValueConverter<bool, double>(skipped => skipped ? 0.5 : 1) });
        var header = new TextBlock();
        header.Classes.Add("Bold");
        // With AgentName "Agent" and File "config.json" the header reads "Agent: config.json".
        header.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Bindings = { new Binding("AgentName"), new Binding("File") },
            StringFormat = "{0}: {1}",
        });
        panel.Children.Add(header);
        var kind = new TextBlock { Opacity = 0.7 };
        kind.Bind(TextBlock.TextProperty, new Binding("Kind"));
        panel.Children.Add(kind);
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        // Only a null Summary hides this text; an empty string still leaves the block visible,
        // taking up its place in the spacing.
        summary.Bind(Visual.IsVisibleProperty, new Binding("Summary") { Converter = ObjectConverters.IsNotNull });
        panel.Children.Add(summary);
        // A SelectableTextBlock lets the user select and copy the planned lines, with the Mono
        // class applied.
        var lines = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        lines.Classes.Add("Mono");
        lines.Bind(TextBlock.TextProperty, new Binding("Lines"));
        panel.Children.Add(lines);
        return panel;
    }

    /// <summary>One agent's outcome: its mark, name, what was added and the note.</summary>
    private static Control BuildAgentResult()
    {
        // The four parts sit on one line, 8 apart, in the order mark, name, kinds, note, and
        // nothing wraps if the note is long.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var mark = new TextBlock();
        mark.Classes.Add("Bold");
        mark.Bind(TextBlock.TextProperty, new Binding("Mark"));
        row.Children.Add(mark);
        var name = new TextBlock();
        name.Classes.Add("Bold");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);
        // The added kinds are dimmed to 0.7 opacity, as the file kind is in BuildReviewFile.
        var kinds = new TextBlock { Opacity = 0.7 };
        kinds.Bind(TextBlock.TextProperty, new Binding("Kinds"));
        row.Children.Add(kinds);
        var note = new TextBlock();
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        row.Children.Add(note);
        return row;
    }
}
