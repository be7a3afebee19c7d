/*
 * Collects property-change notices from core job models and later copies the changed values onto
 * the registered rows that share each model's Order. Add records which properties changed as bit
 * flags under a lock. It asks for a flush through the supplied callback once per batch. Flush
 * swaps out the pending map under that lock, then applies each entry outside it and counts rows
 * touched, newly finished and moved into Done. Values are read from the model at flush time, not
 * when Add runs, so the row receives the latest value of each flagged property.
 */
namespace Valbera.ViewModels.Main.Jobs;

using System.Collections.Generic;
using DynamicData;
using Valbera.Core;
using Valbera.Integration;

/// <summary>
/// Buffers property changes of core job models and applies them to the
/// registered <see cref="JobViewModel"/> rows, found by their order.
/// Repeated changes are merged into the pending entry, the latest value
/// winning per property, and <see cref="Flush"/> applies them in one go.
/// </summary>
public sealed class JobUpdates
{
    /// <summary>
    /// Guards _jobs, _pending and _flushScheduled; Register, Find, Add and the swap at the start of
    /// Flush each take it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by Order as it was at Register; registering another row with the same order replaces
    /// the first.
    /// </summary>
    private readonly Dictionary<int, JobViewModel> _jobs = new();
    private readonly Action _scheduleFlush;
    /// <summary>
    /// Not readonly: Flush replaces the map instead of clearing it, so Adds arriving while Flush
    /// applies changes go into a fresh map.
    /// </summary>
    private Dictionary<int, Pending> _pending = new();
    /// <summary>
    /// Set by the first Add after a flush and cleared when Flush begins; while it is set, later
    /// Adds only merge flags.
    /// </summary>
    private bool _flushScheduled;

    public JobUpdates(Action scheduleFlush)
    {
        // Add invokes this callback after releasing the lock, on Add's own thread, and not again
        // until Flush clears the scheduled flag.
        _scheduleFlush = scheduleFlush;
    }

    public void Register(JobViewModel job)
    {
        lock (_gate)
        {
            _jobs[job.Order] = job;
        }
    }

    public JobViewModel? Find(int order)
    {
        lock (_gate)
        {
            return _jobs.GetValueOrDefault(order);
        }
    }

    /// <summary>
    /// Defers a property's value until the next <see cref="Flush"/>.
    /// Property names without a mapping are dropped rather than queued.
    /// </summary>
    public void Add(Core.JobViewModel model, string propertyName)
    {
        // Mapping the name touches no shared state, so it runs before taking the lock, and
        // unmapped names never schedule a flush.
        var changes = ToChange(propertyName);
        if (changes == Changes.None)
        {
            return;
        }

        lock (_gate)
        {
            // The first change for an order creates the entry; later ones reuse it, keeping the
            // model reference stored first.
            if (!_pending.TryGetValue(model.Order, out var pending))
            {
                pending = new Pending(model);
                _pending[model.Order] = pending;
            }

            // Flags merge by OR: State, then Progress, then State again leaves State | Progress,
            // and each value is applied once.
            pending.Changes |= changes;

            // One flush answers however many callbacks land before it.
            var schedule = !_flushScheduled;
            _flushScheduled = true;

            if (!schedule)
            {
                return;
            }
        }

        // Runs outside the lock, so the callback never executes while _gate is held.
        _scheduleFlush();
    }

    /// <summary>
    /// Applies everything buffered since the last call to the registered rows.
    /// </summary>
    public FlushResult Flush()
    {
        Dictionary<int, Pending> drained;
        lock (_gate)
        {
            // Swapping the map and clearing the flag in one step means any Add after this point
            // starts a new batch and schedules another flush.
            drained = _pending;
            _pending = new Dictionary<int, Pending>();
            _flushScheduled = false;
        }

        var applied = 0;
        var newlyFinished = 0;
        var newlyGood = 0;

        foreach (var entry in drained.Values)
        {
            // Entries whose order has no registered row are discarded and do not count toward
            // Applied.
            var row = Find(entry.Model.Order);
            if (row is null)
            {
                continue;
            }

            // Applied counts rows, not properties: one entry carrying five flags adds one.
            applied++;
            Apply(entry.Model, row, entry.Changes, ref newlyFinished, ref newlyGood);
        }

        return new FlushResult(applied, newlyFinished, newlyGood);
    }

    private static void Apply(
        Core.JobViewModel model,
        JobViewModel row,
        Changes changes,
        ref int finished,
        ref int good)
    {
        // State is handled last, and its transition counts compare against the row's state from
        // before this flush.
        if (changes.HasFlag(Changes.SolutionId))
        {
            row.SolutionId = model.SolutionId;
        }

        if (changes.HasFlag(Changes.ConsumptionCredits))
        {
            row.ConsumptionCredits = model.ConsumptionCredits;
        }

        if (changes.HasFlag(Changes.Exception))
        {
            row.Exception = model.Exception;
        }

        if (changes.HasFlag(Changes.FailedMessage))
        {
            row.FailedMessage = model.FailedMessage;
        }

        if (changes.HasFlag(Changes.Step))
        {
            row.Step = model.Step;
        }

        if (changes.HasFlag(Changes.OutputLabel))
        {
            row.OutputLabel = model.OutputLabel;
        }

        if (changes.HasFlag(Changes.OutputDisplayType))
        {
            row.OutputDisplayType = model.OutputDisplayType;
        }

        if (changes.HasFlag(Changes.OutputFiles))
        {
            AddNewOutputFiles(model, row);
        }

        if (changes.HasFlag(Changes.Progress))
        {
            row.Progress = model.Progress;
        }

        if (changes.HasFlag(Changes.State))
        {
            var previous = row.State;
            var state = model.State;

            if (previous != state)
            {
                row.State = state;
                // Example: InProgress to Done adds one to finished and one to good; Queued to
                // Paused adds to neither.
                if (!IsFinished(previous) && IsFinished(state))
                {
                    finished++;
                }

                // Counted on any change into Done, including from another finished state, so
                // NewlyDone can exceed NewlyFinished.
                if (state == JobStates.Done)
                {
                    good++;
                }
            }
        }
    }

    /// <summary>
    /// Wraps only the files the model has beyond those the row already holds.
    /// </summary>
    private static void AddNewOutputFiles(Core.JobViewModel model, JobViewModel row)
    {
        // Only model entries at indices from the row's current count onward are wrapped. For
        // example, with 5 model files and 3 row files, indices 3 and 4 are added. A null list, or
        // one no longer than the row's, changes nothing.
        var all = model.OutputFiles;
        if (all is null)
        {
            return;
        }

        var count = all.Count;
        var known = row.OutputFileSource.Count;
        if (count <= known)
        {
            return;
        }

        var added = new List<JobFileViewModel>(count - known);
        for (var i = known; i < count; i++)
        {
            var file = all[i];
            // Each wrapper is given the row's ShowFileCommand, so the file menu's Show item can
            // run it.
            added.Add(new JobFileViewModel(
                file.FullPath,
                file.Tag,
                file.FileTypeId)
                { ShowCommand = row.ShowFileCommand });
        }

        // One AddRange produces a single change set for the bound collection; OutputView depends
        // on the count but raises nothing by itself, so the next line re-raises it.
        row.OutputFileSource.AddRange(added);
        row.OnOutputFilesChanged();
    }

    /// <summary>
    /// Any state other than these four counts as finished, Done included.
    /// </summary>
    public static bool IsFinished(JobStates state) =>
        state is not (JobStates.Normal or JobStates.InProgress or JobStates.Queued or JobStates.Paused);

    /// <summary>
    /// Unmatched names, null included, fall to the default arm and yield None.
    /// </summary>
    private static Changes ToChange(string propertyName) => propertyName switch
    {
        nameof(Core.JobViewModel.ConsumptionCredits) => Changes.ConsumptionCredits,
        nameof(Core.JobViewModel.SolutionId) => Changes.SolutionId,
        nameof(Core.JobViewModel.State) => Changes.State,
        nameof(Core.JobViewModel.OutputFiles) => Changes.OutputFiles,
        nameof(Core.JobViewModel.Progress) => Changes.Progress,
        nameof(Core.JobViewModel.Exception) => Changes.Exception,
        nameof(Core.JobViewModel.FailedMessage) => Changes.FailedMessage,
        nameof(Core.JobViewModel.Step) => Changes.Step,
        nameof(Core.JobViewModel.OutputLabel) => Changes.OutputLabel,
        nameof(Core.JobViewModel.OutputDisplayType) => Changes.OutputDisplayType,
        _ => Changes.None,
    };

    private sealed class Pending
    {
        public Pending(Core.JobViewModel model)
        {
            Model = model;
        }

        public Core.JobViewModel Model { get; }

        public Changes Changes;
    }

    /// <summary>
    /// Each member is its own bit, so OR in Add and HasFlag in Apply work per property.
    /// </summary>
    [Flags]
    private enum Changes
    {
        None = 0,
        ConsumptionCredits = 1 << 0,
        SolutionId = 1 << 1,
        State = 1 << 2,
        OutputFiles = 1 << 3,
        Progress = 1 << 4,
        Exception = 1 << 5,
        FailedMessage = 1 << 6,
        Step = 1 << 7,
        OutputLabel = 1 << 8,
        OutputDisplayType = 1 << 9,
    }

    /// <summary>
    /// NewlyDone holds the count of rows that moved into Done.
    /// </summary>
    public readonly record struct FlushResult(int Applied, int NewlyFinished, int NewlyDone);
}
