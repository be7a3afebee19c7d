/*
 * Keeps the job log grid auto-scrolled to the latest target the view model publishes, until the
 * user scrolls by wheel, scrollbar or navigation keys. Any such scroll clears the follow flag.
 * Each new target turns following back on if it or the previous target is visible, and the grid
 * scrolls only while following.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Valbera.ViewModels.Main.Jobs;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Main.Jobs;

/// <summary>
///     A view for job logs.
/// </summary>
public partial class JobsView : ReactiveUserControl<JobsViewModel>
{
    private DataGrid JobsDataGrid => this.FindControl<DataGrid>("JobsDataGrid")!;
    private bool _following = true;
    private JobViewModel? _lastTarget;

    /// <summary>
    ///     Initializes a new instance of the <see cref="JobsView" />.
    /// </summary>
    public JobsView()
    {
        InitializeComponent();
        InitializeLayout();
        AddFileListingResources();

        // The final true also delivers wheel events already handled by the grid's own scroller, so
        // user scrolling is always seen.
        JobsDataGrid.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => OnUserScroll(),
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
        JobsDataGrid.VerticalScroll += (_, _) => OnUserScroll();
        JobsDataGrid.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Up:
                case Key.Down:
                case Key.PageUp:
                case Key.PageDown:
                case Key.Home:
                case Key.End:
                    OnUserScroll();
                    break;
            }
        }, RoutingStrategies.Tunnel, true);

        this.WhenActivated(Subscriptions);
    }

    private void OnUserScroll() => _following = false;

    private void OnScrollIntoView(JobViewModel jobViewModel)
    {
        // Example: the user scrolls up, then back down until the last target's row shows again;
        // the next target restores following.
        if (!_following)
        {
            if (IsInView(jobViewModel)
                || IsInView(_lastTarget))
            {
                _following = true;
            }
        }

        // Recorded even when not following, so the next call can test whether the user has
        // returned to it.
        _lastTarget = jobViewModel;

        if (_following)
        {
            JobsDataGrid.ScrollIntoView(jobViewModel, JobsDataGrid.Columns[0]!);
        }
    }

    private bool IsInView(JobViewModel? job)
    {
        if (job == null)
        {
            return false;
        }

        var scrollViewer = JobsDataGrid.GetVisualDescendants()
            .OfType<DataGridRowsPresenter>()
            .FirstOrDefault();

        if (scrollViewer == null)
        {
            return false;
        }

        // Row bounds are relative to the rows presenter, so a viewport at the origin with its size
        // tests partial visibility.
        var viewportBounds = new Rect(scrollViewer.Bounds.Size);

        foreach (var container in scrollViewer.Children.OfType<DataGridRow>())
        {
            // Rows that are not realized are absent from Children, so off-screen jobs give false.
            if (container.IsVisible && container.DataContext == job)
            {
                return container.Bounds.Intersects(viewportBounds);
            }
        }

        return false;
    }

    [SuppressMessage("ReSharper", "ReturnValueOfPureMethodIsNotUsed")]
    private void Subscriptions(CompositeDisposable disposables)
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        // Repeats of the same target are dropped, so re-publishing it neither re-scrolls nor
        // re-checks visibility.
        viewModel.ScrollIntoViewSubject
            .Where(e => e != null)
            .DistinctUntilChanged()
            .Subscribe(OnScrollIntoView)
            .DisposeWith(disposables);
    }
}
