/*
 * Computes the cloud-credit cost panel for one recipe step. Update waits 100 ms and then pushes a
 * request into a subject. The constructor's pipeline throttles bursts of requests and runs
 * GetModel on the task pool. Switch keeps only the newest request's result, which is written to
 * the parent view model on the main thread before the editor's credit summary is refreshed.
 * GetModel hides the panel when the manifest is unpriced, no input is handled, there is no current
 * activation, no suitable currency cost exists, or the request is cancelled or hits a transient
 * network error.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Plugins;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Recipes;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.License.Client;
using Valbera.Utils;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Main.RecipeEditor.Steps;

public class RecipeStepCreditController
{
    
    private readonly string _skillId;
    private readonly string _command;
    private readonly string _subcommand;
    private readonly AbstractSkill _skill;
    private readonly AbstractSkillManifest _manifest;
    private readonly Blueprint _blueprint;
    private readonly RecipeStepViewModel _parentModel;
    private readonly RecipeStepController _parentController;
    private readonly IScheduler _mainThreadScheduler;
  
    [Locate] private readonly ILicenseService _licenseService;
    [Locate] private readonly IActivationService _activationService;
    
    private record UpdateMessage(
        IFileInputCollection Inputs,
        ParameterModel ParameterModel,
        CancellationToken CancellationToken);
    
    private ISubject<UpdateMessage> UpdateSubject { get; set; } = new Subject<UpdateMessage>();

    /// <summary>
    /// Resolves the license and activation services from the Splat locator, except in the designer,
    /// where both stay null.
    /// </summary>
    public RecipeStepCreditController()
    {
        if (!Design.IsDesignMode)
        {
            _licenseService = Locator.Current.GetService<ILicenseService>();
            _activationService = Locator.Current.GetService<IActivationService>();
        }
    }

    public RecipeStepCreditController(string skillId, string command, string subcommand, AbstractSkill skill, 
        AbstractSkillManifest manifest, Blueprint blueprint, RecipeStepViewModel parentModel, RecipeStepController parentController)
        : this()
    {
        _skillId = skillId;
        _command = command;
        _subcommand = subcommand;
        _skill = skill;
        _manifest = manifest;
        _blueprint = blueprint;
      
        _parentModel = parentModel;
        _parentController = parentController;
        
        // Kept in a field because both the result pipeline and the loading placeholder in GetModel
        // post to the main thread.
        _mainThreadScheduler = RxSchedulers.MainThreadScheduler.AsScheduler();
        
        var scheduler = RxSchedulers.TaskpoolScheduler;
        
        // Throttle emits only after 500 ms with no new message. For example, three Updates 200 ms
        // apart produce one GetModel call, using the third message.
        UpdateSubject
            .Throttle(TimeSpan.FromMilliseconds(500))
            .SubscribeOn(scheduler)
            .Select(async message =>
            {
                return await GetModel(
                    message.Inputs, 
                    message.ParameterModel, 
                    message.CancellationToken);
            })
            .Switch()
            .ObserveOn(_mainThreadScheduler)
            .Do(e =>
            {
                _parentModel.CreditsViewModel = e;
                _parentModel.RecipeEditor.UpdateCreditSummary();
            })
            .Subscribe();
    }

    public void Update(IFileInputCollection inputs, ParameterModel parameterModel, 
        CancellationToken ct)
    {
        // Both the delay and the continuation observe ct, so a request cancelled within the first
        // 100 ms never reaches the subject.
        Task.Delay(100, ct).ContinueWith(_ =>
        {
            UpdateSubject.OnNext(new UpdateMessage(inputs, parameterModel, ct));
        }, ct);
    }

    private async Task<RecipeStepCreditsViewModel> GetModel(IFileInputCollection inputs, ParameterModel parameterModel, 
        CancellationToken ct)
    {
        try
        {
            if (!_manifest.GetIsPriced())
            {
                return RecipeStepCreditsViewModel.Hidden();
            }

            // The recipe is built from the current parameter values on every call, so each update
            // prices what the user has entered now.
            var recipe = Recipe.FromCommand(_command, _subcommand, parameterModel.Dictionary, _skillId);

            // The search order prefers this step's skill. Only inputs the blueprint can handle are
            // priced, and their count is passed to the view model.
            var searchOrder = Solution.SearchOrderPreferring(_blueprint, _skillId);
            
            var handledInputs = Solution.InputsHandledBy(inputs, _blueprint, searchOrder);

            if (!handledInputs.FileTypeIds().Any())
            {
                return RecipeStepCreditsViewModel.Hidden();
            }
      
            var activationId = _activationService.CurrentId;

            if (activationId == null)
            {
                return RecipeStepCreditsViewModel.Hidden();
            }
            
            // The null check above guarantees a value here, so this simply unwraps the Guid.
            var guid = activationId.GetValueOrDefault();
            
            var solution = new Solution(handledInputs, _blueprint, recipe, _licenseService, searchOrder);
            
            var solutionTask = solution.CalculateSolutionCostAsync(guid, ct);

            // If pricing is still running after 2000 ms, a loading placeholder is posted to the
            // main thread. Completion is checked again there because the task may finish before
            // the scheduled action runs. The ??= keeps an existing panel in place instead of
            // replacing it with the placeholder.
            var res = await WaitIfNotCompleted(solutionTask, delayAction: () =>
            {
                _mainThreadScheduler.Schedule(() =>
                {
                    if (!solutionTask.IsCompleted)
                    {
                        _parentModel.CreditsViewModel ??= RecipeStepCreditsViewModel.Loading();
                    }
                });
            }, ms: 2000, ct);
         
            // our two currencies (ugly but works for now)
            var cr = res.CurrencyCosts.FirstOrDefault(e => e.CreditCurrencyId == 2) ??  
                     res.CurrencyCosts.FirstOrDefault(e => e.RequireSubscription);

            // The first cost with currency id 2 is used, otherwise the first cost that requires a
            // subscription. If neither exists, the panel is hidden.
            if (cr == null)
            {
                return RecipeStepCreditsViewModel.Hidden();
            }
            return new RecipeStepCreditsViewModel(_parentModel.RecipeEditor.HostScreen, res, 
                cr, handledInputs.Count());
        } catch (Exception e) when (e.IsTransientNetworkError(ct) || (e is OperationCanceledException && ct.IsCancellationRequested))
        {
            // Either the request was cancelled as part of regular Update cycles, or the user doesn't have Internet
            // connectivity. In both cases, hide the credit panel entirely so we don't block the user from proceeding.
            return RecipeStepCreditsViewModel.Hidden();
        } catch (Exception e)
        {
            // Errors that Describe recognises become a visible failure message. All other errors
            // are reported and the panel is hidden.
            var message = FileAccessErrors.Describe(e, "calculate cloud credits");
            if (message != null)
            {
                return RecipeStepCreditsViewModel.Failure(message);
            }
            ErrorReporter.Report(e).Submit();
            return RecipeStepCreditsViewModel.Hidden();
        }
    }

    /// <summary>
    /// Races the task against a delay. delayAction runs only when the delay wins, which includes ct
    /// cancelling the delay. The task is then awaited anyway, so its result or exception still
    /// reaches the caller.
    /// </summary>
    internal static async Task<T> WaitIfNotCompleted<T>(Task<T> task, Action delayAction, int ms, CancellationToken ct)
    {
        var waitTask = Task.Delay(ms, ct);
        if (await Task.WhenAny(waitTask, task) == waitTask)
        {
            delayAction();
        }
        return await task;
    }
}
