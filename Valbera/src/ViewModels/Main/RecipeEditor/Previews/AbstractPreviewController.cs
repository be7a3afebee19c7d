using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Valbera.Core;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Integration.Preview;
using Valbera.Services;
using Valbera.Theme.Controls.MessageBox;
using Valbera.ViewModels.Main.RecipeEditor.Steps;
using ReactiveUI;
using Size = Valbera.Integration.Preview.Size;
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Splat;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews;

/// <summary>
/// Drives one step's preview. Requests are throttled, rendered off the UI thread one at a time, and
/// applied on the dispatcher only while still the newest. In lazy mode requests are parked until a
/// refresh, which may first run the recipe in the background.
/// </summary>
public abstract class AbstractPreviewController<TSkill, TModel> : IPreviewController
    where TSkill : class, ISkillWithPreview
    where TModel : PreviewViewModel
{
    private readonly RecipeEditorViewModel _editorModel;
    private readonly RecipeStepViewModel _stepModel;
    private readonly RecipeExecutorFactory _recipeExecutorFactory;
    /// <summary>
    /// True when either the manifest or the skill asks for lazy preview; fixed for the controller's
    /// lifetime.
    /// </summary>
    private readonly bool _isLazy;

    private TModel? _model;
    private object? _lastPreviousSource;
    private object? _lastMutatedSource;
    private object? _lastParameterSource;
    /// <summary>
    /// Recipe XML of the last background run; an equal serialization means the recipe is unchanged.
    /// </summary>
    private string? _lastRecipeXml;
    /// <summary>
    /// Output of the last background run, reused while both the input and the recipe stay the same.
    /// </summary>
    private FileInput? _lastGeneratedFromPrevious;
    private FileInput? _lastInput;

    /// <summary>
    /// Created per lazy refresh; Abort cancels it, reaching both the background run and the render
    /// request built from it.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private UpdatePreviewRequest _lastUpdatePreviewRequest;

    /// <summary>
    /// Updated on every request, read by the post-body to drop results
    /// of superseded requests. Volatile so reads on the dispatcher don't
    /// see a thread-cached value.
    /// </summary>
    private volatile object? _latestRequestIdentity;

    /// <summary>
    /// The source the model currently shows; written only in the
    /// post-body (on the dispatcher), read by RenderAsync to skip
    /// preparing a source that is already shown.
    /// </summary>
    private volatile object? _shownSource;

    protected abstract TModel CreateModel();
    /// <summary>
    /// Receives the prepared model source, or null once when the model is first created.
    /// </summary>
    protected abstract void SetModelFromSkill(object? model);

    /// <summary>
    /// Drop a prepared model source that was never displayed.
    /// Default no-op.
    /// </summary>
    protected virtual void DiscardModelSource(object? model)
    {
    }

    /// <summary>
    /// Turn a preview source into what the model displays.
    /// Default returns the source itself.
    /// </summary>
    protected virtual Task<object?> PrepareModelSourceAsync(object? source, CancellationToken ct)
    {
        return Task.FromResult(source);
    }

    protected TSkill Skill { get; }

    protected AbstractPreviewController(TSkill skill, RecipeEditorViewModel editorModel, RecipeStepViewModel stepModel, RecipeExecutorFactory recipeExecutorFactory, bool isLazy)
    {
        _editorModel = editorModel;
        _stepModel = stepModel;
        _recipeExecutorFactory = recipeExecutorFactory;
        _isLazy = isLazy || skill.IsLazyPreview;
        Skill = skill;

    // Throttle passes on only the last request of a burst, e.g. five size changes 20 ms apart
    // render once, 100 ms after the last.
    _updateSubject
            .Throttle(TimeSpan.FromMilliseconds(100))
            .SubscribeOn(RxSchedulers.TaskpoolScheduler)
            // Only the newest request renders: Switch cancels the
            // in-flight render when a newer request arrives, and the
            // post-body discards results that lost a race or are
            // already the shown source.
            .Select(request => Observable.FromAsync(ct => RenderAsync(request, ct)))
            .Switch()
            .Where(result => result != null)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(result =>
            {
                if (result.Request.Identity != _latestRequestIdentity)
                {
                    // A newer request superseded this render: its
                    // outcome will never be shown, so release what it
                    // prepared.
                    DiscardOutcome(result);
                    return;
                }
                try
                {
                    // A cancelled render leaves the shown source and error state untouched;
                    // IsRefreshing still clears in finally.
                    if (result.Cancelled)
                    {
                        return;
                    }
                    if (result.Error != null)
                    {
                        // The previously shown source stays on screen beside the failure.
                        DiscardOutcome(result);
                        Model.Exception = result.Error;
                        Model.ExceptionFile = result.ExceptionFile;
                        Model.IsFailed = true;
                        return;
                    }
                    if (!result.Updated && result.Source == _shownSource)
                    {
                        // The control already shows exactly this
                        // source — a refresh that changed nothing.
                        DiscardOutcome(result);
                    }
                    else
                    {
                        // The model now owns ModelSource; nulling it stops the catch block from
                        // discarding it if PostUpdate throws.
                        SetModelFromSkill(result.ModelSource!);
                        result.ModelSource = null;
                        _shownSource = result.Source;
                        result.Request.PostUpdate?.Invoke(result.Source);
                    }
                    // Any successful or no-op render clears an earlier failure.
                    Model.Exception = null;
                    Model.ExceptionFile = null;
                    Model.IsFailed = false;
                }
                catch (Exception ex)
                {
                    // PostUpdate is caller-supplied; surface its failure
                    // on the preview.
                    DiscardOutcome(result);
                    Model.Exception = ex;
                    Model.ExceptionFile = result.ExceptionFile;
                    Model.IsFailed = true;
                }
                finally
                {
                    // Only the newest request's post-body ends the
                    // busy state.
                    if (result.Request.Identity == _latestRequestIdentity)
                    {
                        Model.IsRefreshing = false;
                    }
                }
            },
                ex => ErrorReporter.Report(ex).Tag("kind", "preview").Submit());
    }

    /// <summary>
    /// One render: the source plus the bits the post-body needs
    /// (source to compare against the shown one, error capture for
    /// the failed state).
    /// </summary>
    private sealed class PreviewOutcome
    {
        public UpdatePreviewRequest Request;
        public object? Source;
        public object? ModelSource;
        public bool Updated;
        /// <summary>
        /// Set when the render was superseded or its request token cancelled.
        /// </summary>
        public bool Cancelled;
        public Exception? Error;
        public string? ExceptionFile;
    }

    private readonly Subject<UpdatePreviewRequest> _updateSubject = new();
    /// <summary>
    /// Serializes renders, since GetPreviewSourceAsync mutates the memo fields and the skill, and
    /// Switch may start the next render before the last one has observed cancellation.
    /// </summary>
    private readonly SemaphoreSlim _renderLock = new(1, 1);

    PreviewViewModel IPreviewController.Model => Model;

    protected TModel Model
    {
        get
        {
            if (_model == null)
            {
                _model = CreateModel();
                _model.LazyRefreshCommand = ReactiveCommand.CreateFromTask(OnLazyRefresh);
                _model.AbortCommand = ReactiveCommand.Create(OnAbort);
                _model.ShowFailedCommand = ReactiveCommand.CreateFromTask(OnShowFailed);
                SetModelFromSkill(null);
            }

            return _model;
        }
    }

    private bool IsLazy() => _isLazy;

    /// <summary>
    /// PreviewSize is a callback so the size is read when the render runs, not when requested.
    /// </summary>
    private struct UpdatePreviewRequest
    {
        public readonly RecipeStepController? StepController;
        public readonly FileInput FileInput;
        public readonly ParameterModel ParameterModel;
        public readonly Func<Size> PreviewSize;
        public readonly bool Force;
        public readonly Action<object?>? PostUpdate;
        public readonly CancellationToken CancellationToken;

        /// <summary>
        /// Per-request identity, compared by the post-body to drop
        /// results of requests that a newer one superseded.
        /// </summary>
        public readonly object Identity;

        public UpdatePreviewRequest(
            RecipeStepController? stepController,
            FileInput fileInput,
            ParameterModel parameterModel,
            Func<Size> previewSize,
            bool force,
            Action<object?>? postUpdate,
            CancellationToken ct,
            object? identity = null)
        {
            StepController = stepController;
            FileInput = fileInput;
            ParameterModel = parameterModel;
            PreviewSize = previewSize;
            Force = force;
            PostUpdate = postUpdate;
            CancellationToken = ct;
            // Only reference equality is used, so two requests with equal fields still differ.
            Identity = identity ?? new object();
        }

        /// <summary>
        /// Return a copy with a different cancellation token, keeping
        /// the identity.
        /// </summary>
        public UpdatePreviewRequest WithCancellationToken(CancellationToken ct)
            => new(StepController, FileInput, ParameterModel, PreviewSize, Force, PostUpdate, ct, Identity);
    }

    private void DiscardOutcome(PreviewOutcome outcome)
    {
        // With the default PrepareModelSourceAsync both are the same object, so nothing is
        // released.
        if (outcome.ModelSource != null && outcome.ModelSource != outcome.Source)
        {
            DiscardModelSource(outcome.ModelSource);
        }
    }

    /// <summary>
    /// superseded is the token Switch cancels for a newer request; linked with the request's own
    /// token, either stops the render. Failures and cancellation are returned in the outcome, not
    /// thrown.
    /// </summary>
    private async Task<PreviewOutcome> RenderAsync(UpdatePreviewRequest request, CancellationToken superseded)
    {
        var outcome = new PreviewOutcome { Request = request };
        var locked = false;
        try
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(superseded, request.CancellationToken);
                // A superseded render queued behind a slow one gives up here without rendering.
                await _renderLock.WaitAsync(cts.Token);
                // Set only after the wait succeeds, so a cancelled wait never releases a lock it
                // did not take.
                locked = true;
                var (source, updated) = await GetPreviewSourceAsync(request.StepController, request.FileInput, request.ParameterModel, request.PreviewSize, request.Force, true, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                outcome.Source = source;
                outcome.Updated = updated;
                // The post-body checks this again on the dispatcher, as _shownSource may change
                // meanwhile.
                if (!updated && source == _shownSource)
                {
                    return outcome;
                }
                outcome.ModelSource = await PrepareModelSourceAsync(source, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                return outcome;
            }
            catch (OperationCanceledException)
            {
                DiscardOutcome(outcome);
                outcome.ModelSource = null;
                outcome.Cancelled = true;
                return outcome;
            }
            catch (Exception ex)
            {
                outcome.Error = ex;
                try
                {
                    outcome.ExceptionFile = await request.FileInput.GetContentPathAsync();
                }
                catch (Exception)
                {
                    // The file path is informational only.
                }
                return outcome;
            }
        }
        finally
        {
            if (locked)
            {
                _renderLock.Release();
            }
        }
    }

    /// <summary>
    /// Computes the skill's preview source for the given input, size and
    /// parameters. Re-renders only when something changed; otherwise the
    /// memoized source is returned with updated false.
    /// </summary>
    public async Task<(object? Source, bool Updated)> GetPreviewSourceAsync(RecipeStepController? stepController, FileInput fileInput, ParameterModel parameterModel, Func<Size> previewSize, bool force, bool mutate, CancellationToken ct)
    {
        // -1 without a step controller; both -1 and the first step (index 0) skip the
        // previous-step lookup.
        var index = stepController?.GetIndex() ?? -1;
        var _previewSize = previewSize.Invoke();
        // A zero width or height renders nothing; null with updated true passes a null source to
        // the model.
        if (_previewSize.Width == 0 || _previewSize.Height == 0)
        {
            return (null, true);
        }

        object? previousSource = null;
        // In lazy mode the refresh supplies this step's input instead of a live previous-step
        // render.
        if (index > 0 && !IsLazy())
        {
            ct.ThrowIfCancellationRequested();
            // The previous step renders at the size captured above.
            previousSource = await stepController!.GetPreviousPreviewSourceAsync(() => _previewSize);
            if (previousSource == null)
            {
                // The previous step's output isn't available; reuse the
                // last generated input if neither the input nor the
                // recipe changed, otherwise mark the preview dirty.
                if (!ReferenceEquals(_lastGeneratedFromPrevious, null) && fileInput.Equals(_lastInput) && !IsRecipeChanged().Changed)
                {
                    // Without a step controller the index becomes -1, so this recursion cannot
                    // come back here.
                    return await GetPreviewSourceAsync(null, _lastGeneratedFromPrevious, parameterModel, previewSize, force, mutate, ct);
                }
                OnMainThread(() => _model!.IsDirty = true);
                // Parked for a later lazy refresh, with no post-update callback and no
                // cancellation token.
                _lastUpdatePreviewRequest = new UpdatePreviewRequest(null, fileInput, parameterModel, previewSize, force, null, CancellationToken.None);
                return (null, true);
            }
        }

        var update = force;
        // Forces the size notification below for a new file even when the size is unchanged.
        var fit = false;

        if (previousSource != null)
        {
            // Compared by reference: a new source object counts as a change even if equal in
            // content.
            if (_lastPreviousSource == null || _lastPreviousSource != previousSource)
            {
                _lastPreviousSource = previousSource;
                update = true;
            }
        }
        else
        {
            ct.ThrowIfCancellationRequested();
            var oldPath = Skill.PreviewFile != null ? await Skill.PreviewFile.GetContentPathAsync() : null;
            var newPath = await fileInput.GetContentPathAsync();
            // Files are compared by content path, so a new FileInput with the same path is no
            // change.
            if (!string.Equals(oldPath, newPath))
            {
                Skill.PreviewFile = fileInput;
                try
                {
                    await Skill.PreviewFileChangedAsync(ct);
                }
                catch (Exception)
                {
                    // Reset so the next call retries the renderer; the
                    // exception still propagates.
                    Skill.PreviewFile = null!;
                    throw;
                }
                update = true;
                fit = true;
            }
        }

        // Differences up to 0.5 per dimension are ignored: 800.3 against 800 keeps the memo, 801
        // against 800 re-renders.
        if (Skill.PreviewSize == null || (Math.Abs(Skill.PreviewSize.Width - _previewSize.Width) > 0.5 || Math.Abs(Skill.PreviewSize.Height - _previewSize.Height) > 0.5) || fit)
        {
            update = true;
            // Store the size first so repeated calls with an unchanged
            // size don't re-notify the skill.
            Skill.PreviewSize = _previewSize;
            try
            {
                ct.ThrowIfCancellationRequested();
                await Skill.PreviewSizeChangedAsync(ct);
            }
            catch (Exception)
            {
                // Same recovery as the preview-file branch above.
                Skill.PreviewSize = null!;
                throw;
            }
        }

        if (mutate)
        {
            // Hit the memo only when no input changed.
            if (!update && _lastMutatedSource != null)
            {
                return (_lastMutatedSource, false);
            }

            ct.ThrowIfCancellationRequested();
            // Drop the reference before the next render allocates a
            // fresh one.
            _lastMutatedSource = null;
            _lastMutatedSource = await Skill.GetPreviewSourceAsync(parameterModel, previousSource, true, ct);
            // Drop the unmutated memo so it can't return a render that
            // predates the latest parameter values.
            _lastParameterSource = null;
            return (_lastMutatedSource, true);
        }
        else
        {
            // Same gate as mutate: a change must always re-render.
            if (!update && _lastParameterSource != null)
            {
                return (_lastParameterSource, false);
            }

            ct.ThrowIfCancellationRequested();
            // Drop the reference before the next render allocates a
            // fresh one.
            _lastParameterSource = null;
            _lastParameterSource = await Skill.GetPreviewSourceAsync(parameterModel, previousSource, false, ct);
            return (_lastParameterSource, true);
        }
    }

    /// <summary>
    /// Xml and Recipe are set whenever the recipe has steps, so an unchanged recipe can still run for
    /// a new input; the caller, not this method, stores _lastRecipeXml.
    /// </summary>
    private (bool Changed, string? Xml, Recipe Recipe) IsRecipeChanged()
    {
        var recipe = _editorModel.GetRecipe(_editorModel.SelectedIndex);

        // A recipe with no steps is never run, so there is nothing to change.
        if (!recipe.RecipeSequence.Any())
        {
            return (false, null, null!);
        }

        var xml = recipe.SaveAsXml();
        if (_lastRecipeXml != null && _lastRecipeXml.Equals(xml))
        {
            return (false, xml, recipe);
        }
        return (true, xml, recipe);
    }

    /// <summary>
    /// Runs inline on the UI thread, otherwise queues the action without waiting.
    /// </summary>
    private static void OnMainThread(Action set)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            set();
            return;
        }
        Scheduler.Schedule(RxSchedulers.MainThreadScheduler.AsScheduler(), set);
    }

    /// <summary>
    /// Model must have been read before, because _model is used directly.
    /// </summary>
    public void RequestPreviewUpdate(RecipeStepController stepController, FileInput fileInput, ParameterModel parameterModel, Func<Size> previewSize, bool force, Action<object?>? invokePostUpdate, CancellationToken ct)
    {
        var request = new UpdatePreviewRequest(stepController, fileInput, parameterModel, previewSize, force, invokePostUpdate, ct);
        // Recorded before queuing, so an in-flight render is dropped even in lazy mode, where
        // nothing new is queued.
        _latestRequestIdentity = request.Identity;
        if (IsLazy())
        {
            Abort();
            _model!.IsRefreshing = false;
            _model.IsDirty = true;

            _lastUpdatePreviewRequest = request;
        }
        else
        {
            _model!.IsDirty = false;
            _model.IsAborting = false;
            _updateSubject.OnNext(request);
        }
    }

    /// <summary>
    /// Cancels only the latest lazy refresh; live requests carry their own tokens.
    /// </summary>
    public void Abort() => _cancellationTokenSource?.Cancel();

    private async Task OnShowFailed()
    {
        if (_model!.Exception != null)
        {
            await MessageBoxServiceExtensions.ShowException(Locator.Current.GetService<IMessageBoxService>()!, _model.Exception);
        }
    }

    private void OnAbort()
    {
        _model!.IsDirty = true;
        _model.IsAborting = true;
        Abort();
    }

    /// <summary>
    /// Replays the parked request; for later steps it may first run the recipe in a background
    /// executor and preview the first job's first output file.
    /// </summary>
    private async Task OnLazyRefresh()
    {
        var pending = _lastUpdatePreviewRequest;

        _model!.IsFailed = false;
        _model.Exception = null;
        _model.ExceptionFile = null;

        _model.IsDirty = false;
        _model.IsRefreshing = true;
        _model.IsAborting = false;

        _cancellationTokenSource = new CancellationTokenSource();
        var inputFile = pending.FileInput;

        try
        {
            // On the first step the recipe's input file is the preview
            // input; later steps run the recipe in the background first,
            // unless neither the input nor the recipe changed.
            if (_editorModel.SelectedIndex != 0)
            {
                // Evaluated at most once and shared by the reuse check and the run below.
                var recipeChanged = new Lazy<(bool Changed, string? Xml, Recipe Recipe)>(IsRecipeChanged);

                if (!ReferenceEquals(_lastGeneratedFromPrevious, null)
                    && object.Equals(pending.FileInput, _lastInput)
                    && !recipeChanged.Value.Changed)
                {
                    inputFile = _lastGeneratedFromPrevious;
                }
                else
                {
                    var (_, xml, recipe) = recipeChanged.Value;
                    // When xml is null nothing runs and the parked input is previewed as is.
                    if (xml != null)
                    {
                        _lastRecipeXml = xml;
                        recipe.OutputDirectory = IntegrationUtils.GetTempWorkspacePath();
                        var recipeExecutor = _recipeExecutorFactory.CreateBackgroundExecutor();

                        // Recorded before the run, so the reuse check compares against the input
                        // that produced the stored output; the older output is dropped, so a run
                        // that fails or is aborted is run again on the next refresh.
                        _lastInput = inputFile;
                        _lastGeneratedFromPrevious = null;

                        await recipeExecutor.InitAsync(recipe, [inputFile], _cancellationTokenSource);

                        var runner = recipeExecutor.Runner;
                        if (runner is DefaultRunner defaultRunner)
                        {
                            // Cleared first: a failed job or one without output previews nothing
                            // and leaves the step dirty.
                            inputFile = null;
                            _model.IsRefreshing = true;
                            await recipeExecutor.RunAsync(_cancellationTokenSource.Token);

                            var job = defaultRunner.Jobs.FirstOrDefault();
                            if (job is { State: JobStates.Done })
                            {
                                var file = defaultRunner.Jobs.FirstOrDefault()?.OutputFiles?.FirstOrDefault();
                                if (file != null)
                                {
                                    inputFile =
                                        new FileInput(file.FullPath, file.FileTypeId);
                                }
                            }
                            else
                            {
                                _model.IsFailed = true;
                                _model.Exception = job?.Exception;
                                _model.ExceptionFile = (await _lastInput!.GetContentPathAsync());
                            }
                        }
                    }
                }
            }

            if (inputFile != null)
            {
                // Stored even when it is the parked input itself, so a refresh with the same input
                // and recipe reuses it.
                _lastGeneratedFromPrevious = inputFile;

                var request = new UpdatePreviewRequest(pending.StepController, inputFile, pending.ParameterModel, pending.PreviewSize, pending.Force, pending.PostUpdate, _cancellationTokenSource.Token);
                _latestRequestIdentity = request.Identity;
                _updateSubject.OnNext(request);
            }
            else
            {
                _model.IsDirty = true;
                _model.IsRefreshing = false;
            }
        }
        catch (TaskCanceledException)
        {
            // Cancellation leaves the preview dirty without marking it failed.
            _model.IsDirty = true;
            _model.IsRefreshing = false;
        }
        catch (Exception ex)
        {
            _model.Exception = ex;
            _model.ExceptionFile = inputFile != null ? await inputFile.GetContentPathAsync() : null;
            _model.IsDirty = true;
            _model.IsFailed = true;
            _model.IsRefreshing = false;
        }
    }
}
