/*
 * Builds the jobs view's whole visual tree in code: it registers lazily created resources, adds
 * styles for file-listing controls, job status text, the listing scroll viewer and grid cells,
 * then assembles a bordered dock with a bottom navigation bar and a main area that layers a banner
 * over a titled job grid. Nearly every control gets its data through bindings on the inherited
 * DataContext, so the view model must expose paths such as Jobs, IsJobsFinished, JobsFinished,
 * JobsCount and Banner. Grid cells come from the CreateInputCell, CreateOutputCell and
 * CreateStatusCell factories, which each row's template calls with that row's JobViewModel. The
 * name scope is filled while the tree is built and is attached and completed only at the end, so
 * JobsDataGrid can be found by name afterwards.
 */
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using Valbera.Theme.Behaviors;
using Valbera.Theme.Controls;
using Valbera.Theme.Helpers;
using Valbera.ViewModels.Main.Jobs;
using Valbera.Views.Banners;
using Valbera.Views.Shared;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Main.Jobs;

public partial class JobsView : ReactiveUserControl<JobsViewModel>
{
    /// <summary>
    /// Each call appends another full set of styles and replaces Content with a newly built tree.
    /// </summary>
    private void InitializeLayout()
    {
        // AddDeferred stores a factory that runs on the first lookup of its key, so the two
        // geometries and the FileListingItem template are built only when something resolves them.
        var resources = (ResourceDictionary)Resources;
        resources.AddDeferred("ViewerPlayGeometry", _ => CreateViewerPlayGeometry());
        resources.AddDeferred("ViewerShowGeometry", _ => CreateViewerShowGeometry());
        resources.AddDeferred("FileListingItem", _ => CreateFileListingItemTemplate());

        // FileListingTag text is right-aligned, bold and 12 units high, with 3 units of top
        // padding.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("FileListingTag"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("ThemeFontBold")),
                new Setter(TextBlock.PaddingProperty, new Thickness(0, 3, 0, 0)),
            },
        });

        // A link-styled button for file names. Its background is a fully transparent brush (alpha
        // 0x00), not null, so the whole 27-unit-high area still takes pointer input. The content
        // template matches only string content and passes it to CreateFileListingLabelText, while
        // the control template comes from CreateFileListingLabelTemplate.
        Styles.Add(new Style(x => x.OfType<UnstyledButton>().Class("FileListingLabel"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HeightProperty, 27d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 7, 0)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("ThemeFontLight")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ThemeBrandBlueBrush")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.ContentTemplateProperty,
                    new FuncDataTemplate<string>((text, _) => CreateFileListingLabelText(text))),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<UnstyledButton>((button, scope) => CreateFileListingLabelTemplate(button, scope))),
            },
        });

        // A 24×24 icon button. The MinWidth and MinHeight of 0 stop theme minimums from enlarging
        // it. Hover and pressed colours are supplied through ControlHelper attached properties
        // rather than through Foreground, and ClipToBounds false lets the template draw past the
        // 24-unit box.
        Styles.Add(new Style(x => x.OfType<Button>().Class("FileListingShow"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 24d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF9A9CB0u)),
                new Setter(ControlHelper.PointerOverBackgroundProperty, new DynamicResourceExtension("ThemeDefaultControlPointerOverBackgroundBrush")),
                new Setter(ControlHelper.PointerOverForegroundProperty, new DynamicResourceExtension("ThemeBrandBlueBrush")),
                new Setter(ControlHelper.PressedBackgroundProperty, new DynamicResourceExtension("ThemeDefaultControlPointerOverBackgroundBrush")),
                new Setter(ControlHelper.PressedForegroundProperty, new DynamicResourceExtension("ThemeBrandBlueBrush")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Visual.ClipToBoundsProperty, false),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate((control, scope) => CreateFileListingShowTemplate(control, scope))),
            },
        });

        // The icon's Viewbox scales to 14×14, which leaves 10 of the button's 24 units free around
        // it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("FileListingShow").Descendant().OfType<Viewbox>())
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 14d),
                new Setter(Layoutable.HeightProperty, 14d),
            },
        });

        // Icon paths are drawn as strokes whose colour is bound to the nearest ancestor Button's
        // Foreground, so any Foreground change, including the pointer-over rule below, also
        // recolours the icon.
        Styles.Add(new Style(x => x.OfType<Button>().Class("FileListingShow").Descendant().OfType<Avalonia.Controls.Shapes.Path>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Shapes.Shape.StrokeProperty, new Binding("Foreground")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
                }),
                new Setter(Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty, 1.7),
                new Setter(Avalonia.Controls.Shapes.Shape.StrokeLineCapProperty, Avalonia.Media.PenLineCap.Round),
                new Setter(Avalonia.Controls.Shapes.Shape.StrokeJoinProperty, Avalonia.Media.PenLineJoin.Round),
            },
        });

        // On hover, Foreground becomes the brand blue, and the stroke binding above carries that
        // colour to the icon.
        Styles.Add(new Style(x => x.OfType<Button>().Class("FileListingShow").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ThemeBrandBlueBrush")),
            },
        });

        // Labels switch to the bold font while hovered. Their left alignment keeps the start of
        // the text in place while the width changes.
        Styles.Add(new Style(x => x.OfType<UnstyledButton>().Class("FileListingLabel").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("ThemeFontBold")),
            },
        });

        // Applies to every TextBlock anywhere inside a JobStatus TemplateSwitch, whatever template
        // is active.
        Styles.Add(new Style(x => x.OfType<TemplateSwitch>().Class("JobStatus").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("ThemeFontLight")),
                new Setter(TextBlock.PaddingProperty, new Thickness(0, 5, 0, 0)),
            },
        });

        // The listing stays between 45 and 117 units tall and scrolls vertically beyond that.
        // Horizontal scrolling is disabled, so content is measured to the available width.
        Styles.Add(new Style(x => x.OfType<ScrollViewer>().Class("FileListingScrollViewer"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 45d),
                new Setter(Layoutable.MaxHeightProperty, 117d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled),
            },
        });

        // Matches every DataGridCell in this view, not only the file listings. Content sticks to
        // the top, so cells of different heights in one row line up at their top edge.
        Styles.Add(new Style(x => x.OfType<DataGridCell>())
        {
            Setters =
            {
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Top),
            },
        });

        // Adds 10 units above and below the listing items.
        Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("FileListingItemsRepeater"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 10)),
            },
        });

        // Collects control names during construction; it is attached to the view only at the end.
        var nameScope = new NameScope();

        // The 24-unit top margin and the 1-unit light grey top border separate the view from what
        // sits above it.
        var rootBorder = new Border
        {
            Margin = new Thickness(0, 24, 0, 0),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE0E0E0u),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        // Assigning Content replaces anything the view showed before.
        Content = rootBorder;

        var rootDock = new DockPanel();
        // A dynamic resource, so the background follows theme resource changes.
        rootDock.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("ThemeDefaultBackgroundBrush"));
        rootBorder.Child = rootDock;

        // Navigation bar with the run and completion actions
        var navigationBar = new NavigationBar();
        // It is docked to the bottom and added before mainPanel. A DockPanel fills the remaining
        // space with its last child, so the main area takes everything above the bar.
        DockPanel.SetDock(navigationBar, Dock.Bottom);
        // Back navigation goes through BackCommand on the view model.
        navigationBar.Bind(NavigationBar.BackCommandProperty, new Binding("BackCommand"));
        rootDock.Children.Add(navigationBar);

        // A Panel stacks its children in one cell, so both action groups occupy the same spot in
        // the bar.
        var navigationContent = new Panel();
        navigationBar.Content = navigationContent;

        var runningActions = new StackPanel { Orientation = Orientation.Horizontal };
        // The running and completed action groups bind to opposite values of IsJobsFinished. They
        // share one Panel, so exactly one group is visible at a time.
        runningActions.Bind(Visual.IsVisibleProperty, new Binding("!IsJobsFinished"));
        navigationContent.Children.Add(runningActions);

        var progressBar = new ProgressBar
        {
            Margin = new Thickness(0, 0, 20, 0),
            Width = 150,
        };
        // Value and maximum come from JobsFinished and JobsCount; for example, 3 finished of 12
        // fills a quarter of the 150-unit bar. The bar lives inside the running group, so it shows
        // only while jobs are unfinished and ShowJobsProgress is true.
        progressBar.Bind(ProgressBar.ValueProperty, new Binding("JobsFinished"));
        progressBar.Bind(ProgressBar.MaximumProperty, new Binding("JobsCount"));
        progressBar.Bind(Visual.IsVisibleProperty, new Binding("ShowJobsProgress"));
        runningActions.Children.Add(progressBar);

        var abortButton = new Button
        {
            MaxWidth = 120,
            Margin = new Thickness(0, 0, 7, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = "Abort",
        };
        // Abort is reachable only while jobs are running, because its group hides once
        // IsJobsFinished is true.
        abortButton.Bind(Button.CommandProperty, new Binding("AbortCommand"));
        runningActions.Children.Add(abortButton);

        var completedActions = new StackPanel { Orientation = Orientation.Horizontal };
        completedActions.Bind(Visual.IsVisibleProperty, new Binding("IsJobsFinished"));
        navigationContent.Children.Add(completedActions);

        var automateButton = new Button
        {
            MaxWidth = 160,
            Margin = new Thickness(0, 0, 7, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = "Automate",
        };
        automateButton.Bind(Button.CommandProperty, new Binding("AutomateMenuCommand"));
        // The RelativeSource Self binding makes the button itself the command parameter, so
        // AutomateMenuCommand receives the clicked Button instance.
        automateButton.Bind(Button.CommandParameterProperty, new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
        // The Outlined class separates this button visually from Start Over.
        automateButton.Classes.Add("Outlined");
        completedActions.Children.Add(automateButton);

        var startOverButton = new Button
        {
            MaxWidth = 120,
            Margin = new Thickness(0, 0, 7, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = "Start Over",
        };
        startOverButton.Bind(Button.CommandProperty, new Binding("ResetCommand"));
        // As with Automate, ResetCommand receives the Start Over button itself as its parameter.
        startOverButton.Bind(Button.CommandParameterProperty, new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
        completedActions.Children.Add(startOverButton);

        // Main area with the title and the job list
        var mainPanel = new Panel();
        // Added last to rootDock, so it fills the space left above the navigation bar.
        rootDock.Children.Add(mainPanel);

        var jobsDock = new DockPanel();
        // jobsDock is added before bannerDock in the same Panel, so the banner overlay draws on
        // top of the title and grid.
        mainPanel.Children.Add(jobsDock);

        // The 38-unit side margins indent the title from the view's edges.
        var titlePanel = new StackPanel
        {
            Margin = new Thickness(38, 0, 38, 0),
            Orientation = Orientation.Horizontal,
        };
        DockPanel.SetDock(titlePanel, Dock.Top);
        jobsDock.Children.Add(titlePanel);

        var titleText = new TextBlock { Margin = new Thickness(0, 30, 0, 30) };
        titleText.Bind(TextBlock.TextProperty, new Binding("RecipeName"));
        titleText.Classes.Add("Heading1");
        // The heading shows RecipeName, and hovering it shows RecipeId as a tooltip.
        titleText.Bind(ToolTip.TipProperty, new Binding("RecipeId"));

        // Fires only on a right click with Control held. The title is DebugMenuCommand's parameter:
        // the debug menu opens at it.
        var rightClickTrigger = new RightClickEventTrigger { KeyModifiers = KeyModifiers.Control };
        // CommandParameter is assigned the TextBlock object directly, not through a binding.
        var rightClickAction = new InvokeCommandAction { CommandParameter = titleText };
        rightClickAction.Bind(InvokeCommandAction.CommandProperty, new Binding("DebugMenuCommand"));
        rightClickTrigger.Actions.Add(rightClickAction);
        Interaction.GetBehaviors(titleText).Add(rightClickTrigger);
        titlePanel.Children.Add(titleText);

        // The columns are fixed: no generated columns and no sorting, reordering or resizing, and
        // the grid-wide IsReadOnly also covers the Status column, which does not set its own flag.
        var jobsDataGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserReorderColumns = false,
            CanUserResizeColumns = false,
            CanUserSortColumns = false,
            IsReadOnly = true,
            Name = "JobsDataGrid",
        };
        // The Name property alone does not register the grid in the scope built here, so it is
        // registered explicitly under the same key.
        nameScope.Register("JobsDataGrid", jobsDataGrid);
        // Each row of the grid is one item of the view model's Jobs collection.
        jobsDataGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Jobs"));

        // All three columns use a star weight of 1, so each takes a third of the grid width.
        jobsDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Header = "Input",
            IsReadOnly = true,
            CellTemplate = new FuncDataTemplate<JobViewModel>((job, _) => CreateInputCell(job)),
        });
        jobsDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Header = "Output",
            IsReadOnly = true,
            CellTemplate = new FuncDataTemplate<JobViewModel>((job, _) => CreateOutputCell(job)),
        });
        jobsDataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Header = "Status",
            CellTemplate = new FuncDataTemplate<JobViewModel>((job, _) => CreateStatusCell(job)),
        });
        jobsDock.Children.Add(jobsDataGrid);

        // Banner overlay
        var bannerDock = new DockPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            LastChildFill = false,
        };
        mainPanel.Children.Add(bannerDock);

        var bannerPanel = new Panel { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The banner area shows only while Banner is non-null and collapses when it is cleared.
        bannerPanel.Bind(Visual.IsVisibleProperty, new Binding("Banner") { Converter = ObjectConverters.IsNotNull });
        DockPanel.SetDock(bannerPanel, Dock.Bottom);
        bannerDock.Children.Add(bannerPanel);

        var banner = new Banner();
        // The banner's DataContext is the Banner object, so its own bindings resolve against that
        // object rather than the jobs view model.
        banner.Bind(DataContextProperty, new Binding("Banner"));
        bannerPanel.Children.Add(banner);

        // The scope is attached before Complete, so the view's name lookups go through a scope
        // that already holds JobsDataGrid and is marked finished.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
