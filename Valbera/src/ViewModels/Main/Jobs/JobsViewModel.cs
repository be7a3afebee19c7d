/*
 * Holds the state of a recipe run's job list and hands initialization, running, abort and command
 * setup to a JobsController built around this instance. While the view is active, it derives
 * IsJobsFinished from the JobsFinished and JobsCount counters and calls the controller's
 * OnFinished once each time every job has ended with at least one done. While jobs are not
 * finished, it refreshes running times every 100 ms, and each second it pushes the first
 * in-progress or waiting job to ScrollIntoViewSubject.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Controls;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Theme.ReactiveUi;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.ViewModels.Banners;
using Valbera.ViewModels.Input;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Main.Jobs;

public partial class JobsViewModel : ViewModelBase, IRoutingViewModel
{
    private readonly JobsController _controller;
    public static readonly TimeSpan RunningTimeInterval = TimeSpan.FromMilliseconds(100);

    public List<JobViewModel> Jobs { get; set; }= [];
    public Subject<JobViewModel> ScrollIntoViewSubject { get; set; } = new();
    
    public JobsViewModel(IRoutingScreen hostScreen)
    {
        HostScreen = hostScreen;
        _controller = new JobsController(this);
            
        _controller.CreateCommands();
        
        this.WhenActivated(disposables =>
        {
            Jobs.Activate().DisposeWith(disposables);
            
            // True only when there is at least one job and JobsFinished has reached JobsCount, so
            // 3 jobs with 2 finished gives false and 3 finished gives true. It is recomputed only
            // when JobsFinished changes, so changing JobsCount alone does not update it.
            _isJobsFinishedHelper = this.WhenAnyValue(e => e.JobsFinished)
                .Select(_ => JobsCount > 0 && !(JobsCount > JobsFinished))
                .ToProperty(this, e => e.IsJobsFinished)
                .DisposeWith(disposables);
            
            // DistinctUntilChanged followed by Where makes OnFinished run only when the condition
            // turns from false to true, not on every JobsFinished change. While JobsDone is 0 the
            // condition stays false, so OnFinished is never called.
            this.WhenAnyValue(e => e.JobsFinished)
                .Select(_ => JobsCount <= JobsFinished && JobsDone > 0)
                .Publish()
                .RefCount()
                .DistinctUntilChanged()
                .Where(e => e)
                .Subscribe(_ => _controller.OnFinished())
                .DisposeWith(disposables);

            // Shared by both timers below; DistinctUntilChanged keeps a repeated value from
            // restarting a running timer.
            var isRunningObservable = this.WhenAnyValue(e => e.IsJobsFinished)
                .Select(isFinished => !isFinished)
                .DistinctUntilChanged();

            // Switch drops the previous timer whenever the running flag flips, so running-time
            // ticks stop as soon as IsJobsFinished becomes true.
            isRunningObservable
                .Select(isRunning => isRunning 
                    ? Observable.Interval(RunningTimeInterval, RxSchedulers.MainThreadScheduler.AsScheduler()) 
                    : Observable.Empty<long>())
                .Switch()
                .Subscribe(_ => JobViewModel.UpdateRunningTimes(Jobs))
                .DisposeWith(disposables);
            
            // Distinct remembers every job emitted during this activation, so each job is scrolled
            // into view at most once, even if it later becomes the first active job again.
            isRunningObservable
                .Select(isRunning => isRunning 
                    ? Observable.Interval(TimeSpan.FromSeconds(1), RxSchedulers.MainThreadScheduler.AsScheduler()) 
                    : Observable.Empty<long>())
                .Switch()
                .Select(_ => Jobs.FirstOrDefault(e => e.State == JobStates.InProgress
                                                      || e.State == JobStates.Waiting))
                .Where(job => job != null)
                .Distinct()
                .Subscribe(job => ScrollIntoViewSubject.OnNext(job!))
                .DisposeWith(disposables);
        });
    }
    
    public Task InitAsync(Recipe recipe, IInputViewModel[] inputs) => _controller.InitAsync(recipe, inputs);
    public Task RunAsync() => _controller.RunAsync();
    public bool IsCancellationRequested => _controller.IsCancellationRequested;
    
    public Task<bool> Abort(bool checkCredits) => _controller.OnAbort(checkCredits);

    public string? RecipeName { get; set; }
    public string? RecipeId { get; set; }
    
    public int JobsCount { get; set; }
    
    [Reactive]
    public partial int JobsFinished { get; set; }
    
    [Reactive]
    public partial int JobsDone { get; set; }
    
    [ObservableAsProperty(ReadOnly = false)]
    public partial bool IsJobsFinished { get; }

    /// <summary>
    /// Progress is shown only for three or more jobs.
    /// </summary>
    public bool ShowJobsProgress => JobsCount > 2;
    
    [Reactive]
    public partial BannerViewModel? Banner { get; set; }
    
    // commands
    
    public ReactiveCommand<Unit, Unit> BackCommand { get; set; }
    public ReactiveCommand<Unit, bool> AbortCommand { get; set; }
    public ReactiveCommand<Control, Unit> AutomateMenuCommand { get; set; }
    public ReactiveCommand<object, Unit> ResetCommand { get; set; }
    public ReactiveCommand<JobViewModel, Unit> ShowJobErrorCommand { get; set; }
    public ReactiveCommand<JobFileViewModel, Unit> ShowFileCommand { get; set; }
    public ReactiveCommand<JobFileViewModel, Unit> ShowInputFileCommand { get; set; }
    public ReactiveCommand<JobViewModel, Unit> ShowNotEnoughCreditsCommand { get; set; }
    public ReactiveCommand<Control, Unit> DebugMenuCommand { get; set; }
    
    // general properties
    public IRoutingScreen HostScreen { get; }
    public string UrlPathSegment { get; } = "JobsViewModel";
}
