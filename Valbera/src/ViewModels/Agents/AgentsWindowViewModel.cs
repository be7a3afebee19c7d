using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Valbera.Core.Agents;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Agents;

public partial class AgentsWindowViewModel : ViewModelBase
{
    public const string TryPromptText = "Convert the HEIC photos in my Downloads folder to JPG";

    private readonly AgentInstaller _installer;
    private IReadOnlyList<PlannedChange> _plan = Array.Empty<PlannedChange>();
    private Dictionary<string, AgentStatus> _status = new();

    public ObservableCollection<AgentRowViewModel> Rows { get; } = new();
    public ObservableCollection<ReviewFileViewModel> ReviewFiles { get; } = new();
    public ObservableCollection<AgentResultViewModel> Results { get; } = new();

    /// <param name="onlyAgent">
    ///     Open with only this agent selected among the rows Valbera is not
    ///     already in. Null leaves each row's selection as it comes.
    /// </param>
    public AgentsWindowViewModel(AgentInstaller installer, string? onlyAgent = null)
    {
        _installer = installer;
        Load(onlyAgent);

        var scheduler = ReactiveUI.Primitives.Concurrency.ImmediateSequencer.Instance;
        var chosen = this.WhenAnyValue(x => x.SelectedCount, n => n > 0);

        ReviewCommand = ReactiveCommand.Create(Review, chosen, scheduler);
        BackCommand = ReactiveCommand.Create(() => { Step = AgentsStep.Choose; }, outputScheduler: scheduler);
        AddCommand = ReactiveCommand.Create(Add, outputScheduler: scheduler);
        RemoveCommand = ReactiveCommand.Create<AgentRowViewModel>(PlanRemove, outputScheduler: scheduler);
        CloseCommand = ReactiveCommand.Create(() => CloseRequested?.Invoke(), outputScheduler: scheduler);
        ChoosePlanCommand = ReactiveCommand.Create(() => ChoosePlan?.Invoke(), outputScheduler: scheduler);
        CopyPromptCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (CopyText is not null) await CopyText(TryPrompt);
            PromptCopied = true;
        }, outputScheduler: scheduler);
    }

    [Reactive] public partial AgentsStep Step { get; set; }
    [Reactive] public partial int SelectedCount { get; set; }
    [Reactive] public partial string ReviewButtonText { get; set; }
    [Reactive] public partial bool IsRemoval { get; set; }

    [Reactive] public partial string AddButtonText { get; set; }

    [Reactive] public partial string ReviewIntro { get; set; }
    [Reactive] public partial string DoneNote { get; set; }

    [Reactive] public partial bool ShowChoosePlan { get; set; }

    /// <summary>
    ///     Whether the user's plan includes agents. The Done step asks this
    ///     rather than caching the answer, because the plan can change while
    ///     this window is open.
    /// </summary>
    public Func<bool>? PlanIncludesAgents { get; set; }

    /// <summary>Opens the plan step.</summary>
    public Action? ChoosePlan { get; set; }
    public ReactiveCommand<Unit, Unit> ChoosePlanCommand { get; }

    [Reactive] public partial bool PromptCopied { get; set; }

    public bool HasAgents => Rows.Count > 0;

    /// <summary>Something the button can enable or disable.</summary>
    public bool HasChoices => Rows.Any(r => r.CanChoose);

    public string ChooseIntro
    {
        get
        {
            if (HasAgents)
            {
                if (!HasChoices)
                {
                    return Rows.All(r => r.IsAdded)
                        ? "Valbera is already in every AI agent it found on this computer."
                        : "There is nothing to add: Valbera is already in these agents, or they have a \"valbera\" entry of their own.";
                }
                return "Valbera found these AI agents on this computer. Choose where to add Valbera. "
                              + "The agents run Valbera here, so your files stay on this computer.";
            }
            return "Valbera found no AI agents on this computer. It also works in any agent that can run commands: "
                              + "run valberacli agent readme there.";
        }
    }

    /// <summary>With nothing to choose, Cancel and Close are the same window.</summary>
    public string CloseButtonText => HasChoices ? "Cancel" : "Close";

    [Reactive] public partial bool ShowTryIt { get; set; }
    public string TryPrompt => TryPromptText;
    public string TryPromptQuoted => "“" + TryPromptText + "”";

    public ReactiveCommand<Unit, Unit> ReviewCommand { get; }
    public ReactiveCommand<Unit, Unit> BackCommand { get; }
    public ReactiveCommand<Unit, Unit> AddCommand { get; }
    public ReactiveCommand<AgentRowViewModel, Unit> RemoveCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    public ReactiveCommand<Unit, Unit> CopyPromptCommand { get; }

    /// <summary>The view wires these: closing the window belongs to it.</summary>
    public Action? CloseRequested { get; set; }
    public Func<string, Task>? CopyText { get; set; }

    /// <summary>
    ///     The Review step was applied; the flag says whether any file was written.
    /// </summary>
    public Action<bool>? Applied { get; set; }

    /// <summary>
    ///     The agents that said they worked, for the caller to check their
    ///     tools against.
    /// </summary>
    public IReadOnlyList<string> IntegratedAgentIds
        => _status.Values.Where(s => s.Found && s.Working).Select(s => s.Agent.Id).ToList();


    private void Load(string? onlyAgent)
    {
        // Rows is refilled on every Reload, so the handlers on the old rows come off first;
        // otherwise a discarded row could still call Recount.
        foreach (var old in Rows) old.Changed -= Recount;
        Rows.Clear();

        // The lookup is keyed by agent id, which Add uses again for result status; two statuses
        // with the same id make ToDictionary throw.
        _status = _installer.Inspect().ToDictionary(s => s.Agent.Id);
        foreach (var status in _status.Values.Where(s => s.Found))
        {
            var row = new AgentRowViewModel(status);
            // Only rows Valbera is not already in have their box set: the named agent gets ticked
            // and every other such row is unticked. The name match ignores case.
            if (onlyAgent is not null && !row.IsAdded)
                row.IsChecked = string.Equals(row.AgentId, onlyAgent, StringComparison.OrdinalIgnoreCase);
            row.Changed += Recount;
            Rows.Add(row);
        }

        // Agents Valbera is already in, or that have an entry of their own,
        // sit at the bottom: the boxes to tick are at the top.
        var sorted = Rows.OrderBy(r => r.IsAdded || r.IsForeign ? 1 : 0).ToList();
        Rows.Clear();
        foreach (var row in sorted) Rows.Add(row);
        // Recount runs once by hand here, because ticks set at load time happen before the Changed
        // handler is attached.
        Recount();

        // These properties are computed from Rows and have no backing field, so the view only
        // learns of a new row set when they are raised by name.
        this.RaisePropertyChanged(nameof(HasAgents));
        this.RaisePropertyChanged(nameof(HasChoices));
        this.RaisePropertyChanged(nameof(ChooseIntro));
        this.RaisePropertyChanged(nameof(CloseButtonText));
    }

    private void Recount()
    {
        // Only rows that can be chosen are counted, so a ticked row that is already added or
        // foreign never enables Review.
        SelectedCount = Rows.Count(r => r.CanChoose && r.IsChecked);
        ReviewButtonText = $"Review Changes ({SelectedCount})";
    }

    public IReadOnlyList<AgentSelection> Selections()
        => Rows.Where(r => r.CanChoose && r.IsChecked).Select(r => new AgentSelection(r.AgentId, r.SelectedKinds)).ToList();

    private void Review()
    {
        IsRemoval = false;
        var plan = _installer.PlanInstall(Selections());
        // With nothing to write the button only moves on. "Update" is used only when every change
        // that writes updates an existing entry; one new entry makes it "Add".
        AddButtonText = !plan.Any(c => c.WillWrite) ? "Continue"
            : plan.Where(c => c.WillWrite).All(c => c.Action == ChangeAction.Update) ? "Update Valbera"
            : "Add Valbera";
        ReviewIntro = !plan.Any(c => c.WillWrite)
            ? "Valbera can't change anything here. The reasons are below."
            : "Valbera will make these changes."
              + (plan.Any(c => c.Backup) ? " Each file it edits is copied to a .bak first, and you can" : " You can")
              + " remove Valbera again here or with valberacli agent uninstall.";
        ShowPlan(plan);
    }

    private void PlanRemove(AgentRowViewModel row)
    {
        IsRemoval = true;
        AddButtonText = "Remove Valbera";
        // Changes that would write nothing are dropped here, so the removal review shows only the
        // files that actually change.
        var plan = _installer.PlanUninstall([row.AgentId])
            .Where(c => c.WillWrite)
            .ToList();
        ReviewIntro = $"Valbera will remove what it added to {row.Name}." + RemovalNote(plan);
        ShowPlan(plan);
    }

    private static string RemovalNote(IReadOnlyList<PlannedChange> plan)
    {
        // A backup takes the place of the .bak note: when the removal makes a new .bak, nothing is
        // said about deleting one.
        if (plan.Any(c => c.Backup)) return " Each file it edits is copied to a .bak first.";
        return plan.Any(c => c.AlsoDeletes.Any(p => p.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)))
            ? " The file goes back to how it was, so the .bak copy Valbera made is deleted."
            : "";
    }

    private void ShowPlan(IReadOnlyList<PlannedChange> plan)
    {
        // The plan is stored so that Add applies exactly what was reviewed, not a fresh plan taken
        // from the files as they are now.
        _plan = plan;
        ReviewFiles.Clear();
        foreach (var change in plan) ReviewFiles.Add(new ReviewFileViewModel(change));
        Step = AgentsStep.Review;
    }

    public IReadOnlyList<PlannedChange> Plan => _plan;

    private void Add()
    {
        var applied = _installer.Apply(_plan);
        // Statuses are read again after applying, so each result and IntegratedAgentIds reflect
        // the files as written.
        _status = _installer.Inspect().ToDictionary(x => x.Agent.Id);

        Results.Clear();
        // During an install, Remove actions in the plan are left out of the results; during a
        // removal every action is kept.
        foreach (var group in applied
                 .Where(a => a.Change.Action != ChangeAction.Remove || IsRemoval)
                 .GroupBy(a => a.Change.Agent))
        {
            // An agent missing from the fresh inspection gives a null status, and the result is
            // still added.
            _status.TryGetValue(group.Key, out var status);
            Results.Add(new AgentResultViewModel(group.First().Change.AgentName, group.ToList(), status, IsRemoval));
        }

        // With no plan check wired, the agents are assumed to be covered, so the "choose a plan"
        // prompt never appears.
        var willWork = PlanIncludesAgents?.Invoke() ?? true;
        // Only agents that succeeded are named in the restart note, for example "Restart A, B and
        // C so they load Valbera."
        var restart = Results.Where(r => r.Ok && r.RestartNeeded).Select(r => r.Name).ToList();
        DoneNote = IsRemoval
            ? restart.Count == 0 ? ""
                : $"Restart {Join(restart)} so {(restart.Count == 1 ? "it stops" : "they stop")} using Valbera."
            : (willWork
                ? "Agents use your Valbera plan on this computer."
                : "Valbera is added, but your current plan doesn't include agents. "
                  + "They can't convert files until you choose a plan.")
              + (restart.Count == 0 ? ""
                : $" Restart {Join(restart)} so {(restart.Count == 1 ? "it loads" : "they load")} Valbera.");

        // A removal always reports false, even when files were written.
        var wrote = !IsRemoval && applied.Any(a => a.Ok && a.Change.WillWrite);
        ShowTryIt = !IsRemoval && willWork && Results.Any(r => r.Ok);
        ShowChoosePlan = !IsRemoval && !willWork && Results.Any(r => r.Ok);
        Step = AgentsStep.Done;
        Applied?.Invoke(wrote);
    }

    // English joins lists with commas; the Done note reads as a sentence,
    // not a spreadsheet dump.
    internal static string Join(IReadOnlyList<string> names)
        => names.Count > 1
            ? string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
            : names.FirstOrDefault() ?? "";

    /// <summary>
    ///     Reads the agents again, so changes to their files since the window
    ///     opened are reflected.
    /// </summary>
    public void Reload()
    {
        // Passing null keeps the ticks as the rows build them, so a Reload never reapplies the
        // single-agent selection from the constructor.
        Load(null);
    }
}
