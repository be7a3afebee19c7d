/*
 * Builds in code the row view that shows a JobFileViewModel: a show button on the left, an
 * optional tag on the right and a clickable file-name label in the space between.
 * AddFileListingResources registers two icon geometries, the data template and a label style on
 * this control. The template builder looks those geometries up, so registration must happen before
 * any file is templated. The style gives each FileListing label button a trimmed-text content
 * template and a bare control template.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Valbera.Core;
using Valbera.Theme.Controls;
using Valbera.ViewModels.Main.Jobs;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Path = Avalonia.Controls.Shapes.Path;

namespace Valbera.Views.Main.Jobs;

public partial class JobsView : ReactiveUserControl<JobsViewModel>
{
    /// <summary>
    /// Resources are stored under string keys on this control; BuildFileListing fetches them by the
    /// same keys, so renaming one side alone leaves the icon with no geometry.
    /// </summary>
    private void AddFileListingResources()
    {
        Resources["ViewerPlayGeometry"] = StreamGeometry.Parse("M8,5.5V18.5L18.5,12Z");
        Resources["ViewerShowGeometry"] = StreamGeometry.Parse("M5.5,4H18.5A2.5,2.5 0 0 1 21,6.5V17.5A2.5,2.5 0 0 1 18.5,20H5.5A2.5,2.5 0 0 1 3,17.5V6.5A2.5,2.5 0 0 1 5.5,4Z M10.6,9.5A1.6,1.6 0 1 1 7.4,9.5A1.6,1.6 0 1 1 10.6,9.5Z M21,15.5L16,10.5L5,20");

        // Registering the template on this control's DataTemplates lets any JobFileViewModel shown
        // as content inside this view be rendered by BuildFileListing.
        DataTemplates.Add(new FuncDataTemplate<JobFileViewModel>(BuildFileListing));

        // The selector matches only UnstyledButton instances that also carry the FileListingLabel
        // class, which is the label created in BuildFileListing.
        Styles.Add(new Style(x => x.OfType<UnstyledButton>().Class("FileListingLabel"))
        {
            Setters =
            {
                new Setter(ContentControl.ContentTemplateProperty, new FuncDataTemplate<object>(BuildFileListingLabelText)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<UnstyledButton>(BuildFileListingLabelTemplate))
            }
        });
    }

    private Control BuildFileListing(JobFileViewModel file, INameScope scope)
    {
        // The show button's parameter is the whole file view model, and it is hidden entirely when
        // CanShow is false; IsPlayable picks the play or show icon.
        var showButton = new Button
        {
            Classes = { "FileListingShow" },
            [!Visual.IsVisibleProperty] = new Binding("CanShow"),
            [!Button.CommandProperty] = new Binding("ShowCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new Viewbox
            {
                Child = new Panel
                {
                    Width = 24,
                    Height = 24,
                    Children =
                    {
                        new Path
                        {
                            // FindResource searches upward from this control, so it finds the keys
                            // added in AddFileListingResources; a missing key yields null and the
                            // icon draws nothing. Both paths sit in one 24×24 panel that the
                            // Viewbox scales to the button's size.
                            Data = this.FindResource("ViewerPlayGeometry") as Geometry,
                            [!Visual.IsVisibleProperty] = new Binding("IsPlayable")
                        },
                        new Path
                        {
                            Data = this.FindResource("ViewerShowGeometry") as Geometry,
                            [!Visual.IsVisibleProperty] = new Binding("!IsPlayable")
                        }
                    }
                }
            }
        };
        DockPanel.SetDock(showButton, Dock.Left);
        ToolTip.SetTip(showButton, "Show");

        // The tag is hidden whenever the view model's Tag is null. Its 18-pixel right margin
        // separates it from the panel edge.
        var tagText = new TextBlock
        {
            Classes = { "FileListingTag" },
            TextAlignment = TextAlignment.Right,
            [!TextBlock.TextProperty] = new Binding("Tag"),
            Margin = new Thickness(0, 0, 18, 0),
            [!Visual.IsVisibleProperty] = new Binding("Tag") { Converter = ObjectConverters.IsNotNull }
        };
        DockPanel.SetDock(tagText, Dock.Right);

        // The label's command comes from the enclosing DataGridCell's DataContext, so this listing
        // only opens files when hosted inside a DataGrid row; elsewhere the binding finds no
        // ancestor and the label does nothing. The command parameter is the button itself, with
        // its Tag carrying the file's FileInfo.
        var labelButton = new UnstyledButton
        {
            Classes = { "FileListingLabel" },
            [!ToolTip.TipProperty] = new Binding("FullName"),
            [!ContentControl.ContentProperty] = new Binding("Name"),
            [!Button.CommandProperty] = new Binding("DataContext.FileMenuCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGridCell) }
            },
            [!Button.CommandParameterProperty] = new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.Self) },
            [!Control.TagProperty] = new Binding("FileInfo")
        };
        // DockPanel fills its last child by default, so this Dock.Left setting does not limit the
        // label's width.
        DockPanel.SetDock(labelButton, Dock.Left);

        // Children dock in order: the show button claims the left edge, then the tag claims the
        // right, and the label, added last, takes whatever width remains. That leftover width is
        // why its text is ellipsis-trimmed.
        return new DockPanel
        {
            Children = { showButton, tagText, labelButton }
        };
    }

    /// <summary>
    /// The empty Binding takes the content itself, here the Name string the label binds. Text
    /// longer than the remaining width ends in an ellipsis.
    /// </summary>
    private static Control BuildFileListingLabelText(object value, INameScope scope)
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Padding = new Thickness(0, 1, 0, 0),
            FontSize = 14
        };
    }

    /// <summary>
    /// The template draws no border or background, only a left-aligned presenter. Template bindings
    /// forward the button's Content, ContentTemplate and Foreground, so the style's text template
    /// and colour reach the presenter.
    /// </summary>
    private static Control BuildFileListingLabelTemplate(UnstyledButton button, INameScope scope)
    {
        return new Grid
        {
            Children =
            {
                new ContentPresenter
                {
                    // This 1-pixel top margin adds to the label text's 1-pixel top padding,
                    // lowering the text 2 pixels in all.
                    Margin = new Thickness(0, 1, 0, 0),
                    [~ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                    [~ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                    [~TextBlock.ForegroundProperty] = new TemplateBinding(TemplatedControl.ForegroundProperty),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
    }
}
