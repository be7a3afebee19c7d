/*
 * Builds pieces of the jobs list in code: two glyph geometries, file listing templates, the round
 * show button's template and the input, output and status cells of a job row. The input and output
 * cells are TemplateSwitch controls whose Value binds to a view property of the row's data
 * context, with cases keyed Label, Files and ScrolledFiles. The two listing cases each build their
 * own ItemsControl over the same files property, drawn with the FileListingItem resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Valbera.Theme.Controls;
using Valbera.ViewModels.Main.Jobs;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Main.Jobs;

/// <summary>
/// The builders InitializeLayout calls: the viewer glyphs, the file listing templates and the three cells of a job row.
/// </summary>
public partial class JobsView : ReactiveUserControl<JobsViewModel>
{
    /// <summary>
    /// StreamGeometry.Parse builds a new geometry on each call, so callers never share one.
    /// </summary>
    private static Geometry CreateViewerPlayGeometry() => StreamGeometry.Parse("M8,5.5V18.5L18.5,12Z");

    private static Geometry CreateViewerShowGeometry() => StreamGeometry.Parse("M5.5,4H18.5A2.5,2.5 0 0 1 21,6.5V17.5A2.5,2.5 0 0 1 18.5,20H5.5A2.5,2.5 0 0 1 3,17.5V6.5A2.5,2.5 0 0 1 5.5,4Z M10.6,9.5A1.6,1.6 0 1 1 7.4,9.5A1.6,1.6 0 1 1 10.6,9.5Z M21,15.5L16,10.5L5,20");

    /// <summary>
    /// Matches only items that are JobFileViewModel instances.
    /// </summary>
    private IDataTemplate CreateFileListingItemTemplate() => new FuncDataTemplate<JobFileViewModel>(BuildFileListing);

    /// <summary>
    /// Plain label text has no template, so the builder gets a fresh NameScope of its own.
    /// </summary>
    private static Control CreateFileListingLabelText(string text) => BuildFileListingLabelText(text, new NameScope());

    private static Control CreateFileListingLabelTemplate(UnstyledButton button, INameScope scope) => BuildFileListingLabelTemplate(button, scope);

    /// <summary>
    /// The round show button: its background (hover and pressed follow it) behind the centred glyph.
    /// </summary>
    private static Control CreateFileListingShowTemplate(TemplatedControl control, INameScope scope)
    {
        // Avalonia's ContentControl registers its presenter only when it is named
        // PART_ContentPresenter, so that name must stay.
        return new Border
        {
            CornerRadius = new CornerRadius(12),
            [~Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            Child = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                [~ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            },
        };
    }

    /// <summary>
    /// Input and output cells differ only in the two property names bound by the switch.
    /// </summary>
    private Control CreateInputCell(JobViewModel job) => CreateFileListingSwitch("InputView", "InputFiles");

    private Control CreateOutputCell(JobViewModel job) => CreateFileListingSwitch("OutputView", "OutputFiles");

    private static Control CreateStatusCell(JobViewModel job) => BuildStatusSwitch();

    /// <summary>
    /// The job's files by the view it names: "Label" (the output label), "Files", or "ScrolledFiles"
    /// (more than <see cref="JobViewModel.FilesWithoutScroller"/>, in a scroller).
    /// </summary>
    private TemplateSwitch CreateFileListingSwitch(string viewPath, string filesPath)
    {
        var fileSwitch = new TemplateSwitch { VerticalAlignment = VerticalAlignment.Top };
        fileSwitch.Bind(TemplateSwitch.ValueProperty, new Binding(viewPath));
        // Its fixed height of 45 matches the Files case's MinHeight of 45, so switching between
        // these cases does not shrink the cell below that.
        fileSwitch.Cases.Add(CreateStatusCase("Label", () => new TextBlock
        {
            Height = 45,
            Padding = new Thickness(0, 14, 0, 0),
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("OutputLabel"),
        }));
        fileSwitch.Cases.Add(CreateStatusCase("Files", () => new Panel { MinHeight = 45, Children = { CreateFileListing(filesPath) } }));
        fileSwitch.Cases.Add(CreateStatusCase("ScrolledFiles", () => new ScrollViewer
        {
            Classes = { "FileListingScrollViewer" },
            Content = CreateFileListing(filesPath),
        }));
        return fileSwitch;
    }

    private ItemsControl CreateFileListing(string filesPath)
    {
        // The as cast gives null for a missing resource or for one that is no IDataTemplate,
        // instead of throwing.
        return new ItemsControl
        {
            Classes = { "FileListingItemsRepeater" },
            ItemTemplate = this.FindResource("FileListingItem") as IDataTemplate,
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 9 }),
            [!ItemsControl.ItemsSourceProperty] = new Binding(filesPath),
        };
    }
}
