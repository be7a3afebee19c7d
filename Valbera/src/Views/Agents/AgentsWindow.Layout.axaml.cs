/*
 * Builds the agents wizard window entirely in code. It has a header of step pills, three step
 * panels (choose, review, done) and a footer of buttons. All three step panels sit in the same
 * grid row. Each panel and button is shown or hidden by a binding from the view model's Step
 * property through StepIs. Text, lists and commands come from bindings by property name on the
 * DataContext. Theme brushes come through dynamic resources, and a NameScope holding the agent
 * list is attached and completed after the whole tree is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Valbera.Theme;
using Valbera.Theme.ReactiveUi;
using Valbera.ViewModels.Agents;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using Binding = Avalonia.Data.Binding;
using Control = Avalonia.Controls.Control;

namespace Valbera.Views.Agents;

public partial class AgentsWindow : ReactiveChildWindow<AgentsWindowViewModel> {
    /// <summary>
    /// Comma-separated fallback list: the first family installed on the machine is used, ending at
    /// the generic monospace family.
    /// </summary>
    private const string MonoFontFamily = "Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,monospace";

    /// <summary>
    /// Styles are added before any child exists. The root grid's rows are header (Auto), step
    /// content (*), footer (Auto); all three step panels go into row 1 and overlap, relying on
    /// their Step bindings so only the current one is visible. The name scope is attached and
    /// completed last, after CreateChooseStep has registered AgentRows in it.
    /// </summary>
    private void InitializeComponent() {
        var nameScope = new NameScope();

        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 720;
        Height = 740;
        MinWidth = 640;
        MinHeight = 480;
        Title = "Use Valbera From Your AI Agents";

        AddStyles();

        var root = new Grid {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(26, 0, 26, 16),
        };
        Content = root;

        root.Children.Add(CreateHeader());
        root.Children.Add(CreateChooseStep(nameScope));
        root.Children.Add(CreateReviewStep());
        root.Children.Add(CreateDoneStep());
        root.Children.Add(CreateFooter());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Styles live on the window, so they reach every descendant including templated list rows;
    /// brushes use Resource so they follow theme switches.
    /// </summary>
    private void AddStyles() {
        // Base look for the step pills built by CreateStepPill.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Pill"),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
            new Setter(Decorator.PaddingProperty, new Thickness(10, 2, 10, 2)),
            new Setter(Border.BackgroundProperty, Resource("ThemeDefaultControlPointerOverBackgroundBrush"))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Pill").Descendant().OfType<TextBlock>(),
            new Setter(TextBlock.FontSizeProperty, 12d),
            new Setter(TextBlock.ForegroundProperty, Resource("ThemeForegroundBrush")),
            new Setter(Visual.OpacityProperty, 0.6)));

        // Added after the base pill styles, so for a pill that also has On, these values take over
        // the background and, below, the text opacity (0.6 becomes 1).
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Pill").Class("On"),
            new Setter(Border.BackgroundProperty, Resource("ThemeBrandBlueBrush"))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Pill").Class("On").Descendant().OfType<TextBlock>(),
            new Setter(TextBlock.ForegroundProperty, Resource("ThemeBrandBlueForegroundBrush")),
            new Setter(Visual.OpacityProperty, 1d)));

        // ClipToBounds keeps child content from painting over the rounded 8px corners.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("List"),
            new Setter(Border.BorderBrushProperty, Resource("ThemeDefaultControlBorderBrush")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
            new Setter(Border.BackgroundProperty, Resource("ThemeDefaultPanelBrush")),
            new Setter(Visual.ClipToBoundsProperty, true)));

        // Only the bottom edge is drawn, giving a one-pixel separator under each row.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Row"),
            new Setter(Border.BorderBrushProperty, Resource("ThemeDefaultControlBorderBrush")),
            new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
            new Setter(Decorator.PaddingProperty, new Thickness(12, 8, 12, 8))));

        // Fixed 30x30 tile with a literal white background that does not change with the theme.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Tile"),
            new Setter(Layoutable.WidthProperty, 30d),
            new Setter(Layoutable.HeightProperty, 30d),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
            new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            new Setter(Border.BorderBrushProperty, Resource("ThemeDefaultControlBorderBrush")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1))));

        // Tag colours are literal light-green and dark-green brushes, not theme resources.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Tag"),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
            new Setter(Decorator.PaddingProperty, new Thickness(8, 1, 8, 1)),
            new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE3F6EA)),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Tag").Descendant().OfType<TextBlock>(),
            new Setter(TextBlock.FontSizeProperty, 11d),
            new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF1E7B45))));

        // OfType matches the exact type only, so SelectableTextBlock needs its own selector; the
        // TextBlock rule below would not reach it.
        Styles.Add(CreateStyle(x => x.OfType<SelectableTextBlock>().Class("Mono"),
            new Setter(TextBlock.FontFamilyProperty, new FontFamily(MonoFontFamily)),
            new Setter(TextBlock.FontSizeProperty, 12d)));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("Mono"),
            new Setter(TextBlock.FontFamilyProperty, new FontFamily(MonoFontFamily)),
            new Setter(TextBlock.FontSizeProperty, 12d)));

        // Ellipsis trimming only takes effect when the text's width is constrained by its parent.
        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("Path"),
            new Setter(Visual.OpacityProperty, 0.6),
            new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)));
    }

    private Control CreateHeader() {
        var header = new StackPanel {
            Margin = new Thickness(0, 0, 0, 10),
            Spacing = 10,
        };
        // Row 0 of the root grid, above the step content.
        Grid.SetRow(header, 0);

        var title = new TextBlock {
            Text = "Use Valbera From Your AI Agents",
            FontSize = 16,
        };
        title.Classes.Add("Bold");
        // Bound rather than assigned, so the title colour updates when the brand brush resource
        // changes.
        title.Bind(TextBlock.ForegroundProperty, Resource("ThemeBrandBlueBrush"));
        header.Children.Add(title);

        var steps = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        // Each pill is lit when Step equals its step; e.g. with Step = Review only the "2 Review"
        // pill gets the On class.
        steps.Children.Add(CreateStepPill("1 Choose", AgentsStep.Choose));
        steps.Children.Add(CreateStepPill("2 Review", AgentsStep.Review));
        steps.Children.Add(CreateStepPill("3 Done", AgentsStep.Done));
        header.Children.Add(steps);

        return header;
    }

    private static Control CreateStepPill(string text, AgentsStep step) {
        var pill = new Border {
            Child = new TextBlock { Text = text },
        };
        pill.Classes.Add("Pill");
        // BindClass adds "On" while the binding yields true and removes it when false.
        pill.BindClass("On", StepIs(step), null);
        return pill;
    }

    /// <summary>
    /// Intro text in row 0, the scrolling agent list in row 1 and hints in row 2; the whole grid
    /// shows only during the Choose step.
    /// </summary>
    private Control CreateChooseStep(NameScope nameScope) {
        var choose = new Grid {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
        };
        Grid.SetRow(choose, 1);
        choose.Bind(Visual.IsVisibleProperty, StepIs(AgentsStep.Choose));

        var intro = new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetRow(intro, 0);
        intro.Bind(TextBlock.TextProperty, new Binding("ChooseIntro"));
        choose.Children.Add(intro);

        // The template ignores its item argument; each generated row takes its DataContext from
        // the ItemsControl container, which is the AgentRowViewModel item.
        var agentRows = new ItemsControl {
            Name = "AgentRows",
            ItemTemplate = new FuncDataTemplate<AgentRowViewModel>((_, _) => BuildAgentRow()),
        };
        agentRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // Registered in the window's scope so the list can be looked up by the name "AgentRows".
        nameScope.Register("AgentRows", agentRows);

        // The ScrollViewer inside the bordered box lets the list scroll within the star row while
        // the border and rounded frame stay fixed.
        var list = new Border {
            Child = new Grid {
                Children = {
                    new ScrollViewer { Content = agentRows },
                },
            },
        };
        Grid.SetRow(list, 1);
        list.Classes.Add("List");
        // Without agents the list and the hints are hidden, while the intro text stays visible.
        list.Bind(Visual.IsVisibleProperty, new Binding("HasAgents"));
        choose.Children.Add(list);

        var hints = new StackPanel {
            Margin = new Thickness(0, 10, 0, 0),
            Spacing = 4,
        };
        Grid.SetRow(hints, 2);
        hints.Bind(Visual.IsVisibleProperty, new Binding("HasAgents"));

        var kindsHint = new TextBlock {
            FontSize = 13,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            Text = "A skill tells an agent that can run commands how to use Valbera. An MCP server gives an agent Valbera as tools. Recommended is the best fit for that agent.",
        };
        // The skill/MCP explanation appears only when HasChoices is true; the "Not listed?" hint
        // depends only on HasAgents.
        kindsHint.Bind(Visual.IsVisibleProperty, new Binding("HasChoices"));
        hints.Children.Add(kindsHint);

        hints.Children.Add(new TextBlock {
            FontSize = 13,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            Text = "Not listed? Valbera also works in any agent that can run commands: valberacli agent readme.",
        });
        choose.Children.Add(hints);

        return choose;
    }

    /// <summary>
    /// Summary text in an Auto row, file list in the star row inside a ScrollViewer so long reviews
    /// scroll.
    /// </summary>
    private Control CreateReviewStep() {
        var review = new Grid {
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        Grid.SetRow(review, 1);
        review.Bind(Visual.IsVisibleProperty, StepIs(AgentsStep.Review));

        var summary = new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetRow(summary, 0);
        summary.Bind(TextBlock.TextProperty, new Binding("ReviewIntro"));
        review.Children.Add(summary);

        // The items panel is produced by BuildReviewFilesPanel each time the template is
        // instantiated.
        var files = new ItemsControl {
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildReviewFilesPanel()),
            ItemTemplate = new FuncDataTemplate<ReviewFileViewModel>((_, _) => BuildReviewFile()),
        };
        files.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReviewFiles"));

        var scroller = new ScrollViewer { Content = files };
        Grid.SetRow(scroller, 1);
        review.Children.Add(scroller);

        return review;
    }

    /// <summary>
    /// A StackPanel rather than a grid: results, plan panel and try-it panel stack vertically with
    /// no scrolling of their own.
    /// </summary>
    private Control CreateDoneStep() {
        var done = new StackPanel {
            Spacing = 12,
        };
        Grid.SetRow(done, 1);
        done.Bind(Visual.IsVisibleProperty, StepIs(AgentsStep.Done));

        var results = new ItemsControl {
            ItemTemplate = new FuncDataTemplate<AgentResultViewModel>((_, _) => BuildAgentResult()),
        };
        results.Bind(ItemsControl.ItemsSourceProperty, new Binding("Results"));

        var resultsList = new Border { Child = results };
        resultsList.Classes.Add("List");
        done.Children.Add(resultsList);

        // Both panels show DoneNote; ShowChoosePlan and ShowTryIt decide which of them is visible.
        done.Children.Add(CreatePlanPanel());
        done.Children.Add(CreateTryItPanel());

        return done;
    }

    private static Control CreatePlanPanel() {
        var planText = new TextBlock {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
        };
        planText.Bind(TextBlock.TextProperty, new Binding("DoneNote"));

        var choosePlan = new Button {
            Content = "Choose a Plan",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Command resolved by name on the DataContext inherited from the window.
        choosePlan.Bind(Button.CommandProperty, new Binding("ChoosePlanCommand"));

        var plan = new Border {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new StackPanel {
                Spacing = 8,
                Children = { planText, choosePlan },
            },
        };
        plan.Bind(Border.BackgroundProperty, Resource("ThemeDefaultControlPointerOverBackgroundBrush"));
        plan.Bind(Visual.IsVisibleProperty, new Binding("ShowChoosePlan"));

        return plan;
    }

    private static Control CreateTryItPanel() {
        var heading = new TextBlock {
            FontSize = 14,
        };
        // Built from separate runs so only "Try It" takes the ThemeFontBold font, with the rest of
        // the heading in the normal font.
        var headingRun = new Run { Text = "Try It" };
        headingRun.Bind(TextElement.FontFamilyProperty, Resource("ThemeFontBold"));
        heading.Inlines!.Add(headingRun);
        heading.Inlines.Add(" ");
        heading.Inlines.Add(new Run { Text = "· Ask your agent:" });

        var prompt = new TextBlock {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
        };
        // Prompt fills the star column; the Copy button sits in the Auto column beside it.
        Grid.SetColumn(prompt, 0);
        prompt.Bind(TextBlock.TextProperty, new Binding("TryPromptQuoted"));

        var copy = new Button {
            Content = "Copy",
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(copy, 1);
        copy.Classes.Add("Outlined");
        copy.Bind(Button.CommandProperty, new Binding("CopyPromptCommand"));

        var promptBox = new Border {
            Padding = new Thickness(12, 6, 6, 6),
            Child = new Grid {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { prompt, copy },
            },
        };
        // Reuses the List border style for a framed box around the prompt.
        promptBox.Classes.Add("List");

        var note = new TextBlock {
            FontSize = 12,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
        };
        note.Bind(TextBlock.TextProperty, new Binding("DoneNote"));

        var tryIt = new Border {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new StackPanel {
                Spacing = 6,
                Children = { heading, promptBox, note },
            },
        };
        tryIt.Bind(Border.BackgroundProperty, Resource("ThemeDefaultControlPointerOverBackgroundBrush"));
        tryIt.Bind(Visual.IsVisibleProperty, new Binding("ShowTryIt"));

        return tryIt;
    }

    /// <summary>
    /// Column 0 holds Back, column 1 is a flexible spacer pushing the rest right, column 2 holds
    /// the close-style cancel, column 3 holds the primary action.
    /// </summary>
    private static Control CreateFooter() {
        var footer = new Grid {
            Margin = new Thickness(0, 14, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
        };
        Grid.SetRow(footer, 2);

        var cancel = new Button {
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(cancel, 2);
        cancel.Classes.Add("Outlined");
        cancel.Bind(ContentControl.ContentProperty, new Binding("CloseButtonText"));
        cancel.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        // Cancel shares CloseCommand with the Done-step Close button and exists only during
        // Choose.
        cancel.Bind(Visual.IsVisibleProperty, StepIs(AgentsStep.Choose));
        footer.Children.Add(cancel);

        var next = new Button();
        Grid.SetColumn(next, 3);
        next.Bind(ContentControl.ContentProperty, new Binding("ReviewButtonText"));
        next.Bind(Button.CommandProperty, new Binding("ReviewCommand"));
        // Next, Add and Close all occupy column 3; each is tied to a different step, so at most
        // one shows. Next also needs HasChoices, e.g. Step = Choose with HasChoices false hides
        // it.
        next.Bind(Visual.IsVisibleProperty, new MultiBinding {
            Converter = BoolConverters.And,
            Bindings = {
                StepIs(AgentsStep.Choose),
                new Binding("HasChoices"),
            },
        });
        footer.Children.Add(next);

        var back = new Button {
            Content = "Back",
        };
        Grid.SetColumn(back, 0);
        back.Classes.Add("Outlined");
        back.Bind(Button.CommandProperty, new Binding("BackCommand"));
        // Back only appears on the Review step, returning toward Choose via BackCommand.
        back.Bind(Visual.IsVisibleProperty, StepIs(AgentsStep.Review));
        footer.Children.Add(back);

        var install = new Button();
        Grid.SetColumn(install, 3);
        install.Bind(ContentControl.ContentProperty, new Binding("AddButtonText"));
        install.Bind(Button.CommandProperty, new Binding("AddCommand"));
        install.Bind(Visual.IsVisibleProperty, StepIs(AgentsStep.Review));
        footer.Children.Add(install);

        var close = new Button {
            Content = "Close",
        };
        Grid.SetColumn(close, 3);
        close.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        close.Bind(Visual.IsVisibleProperty, StepIs(AgentsStep.Done));
        footer.Children.Add(close);

        return footer;
    }

    /// <summary>
    /// The Style constructor calls the selector function with a null starting selector, and the
    /// setters are copied in order.
    /// </summary>
    private static Style CreateStyle(Func<Selector?, Selector> selector, params SetterBase[] setters) {
        var style = new Style(selector);
        foreach (var setter in setters) {
            style.Setters.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// Produces a fresh binding per call, since each target needs its own instance. EnumEqualsTo
    /// compares Step with the parameter; e.g. Step = Done gives true for StepIs(Done) and false for
    /// StepIs(Choose).
    /// </summary>
    private static Binding StepIs(AgentsStep step) {
        return new Binding("Step") {
            Converter = ThemeConverters.EnumEqualsTo,
            ConverterParameter = step,
        };
    }

    /// <summary>
    /// Bound via Bind, the extension looks the key up in the resource tree and re-applies the value
    /// when the resource changes, such as on a theme switch.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) {
        return new DynamicResourceExtension(key);
    }
}
