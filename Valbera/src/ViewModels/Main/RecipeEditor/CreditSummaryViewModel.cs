using System.Windows.Input;
using Valbera.ViewModels.Main.RecipeEditor.Steps;

namespace Valbera.ViewModels.Main.RecipeEditor;

/// <summary>
/// What the credit summary view (CreditSummary.axaml) shows: the editor's summary under the view's
/// names. The summary is built whole and not changed afterwards, so this reads it through.
/// </summary>
public class CreditSummaryViewModel(RecipeEditorCreditSummaryViewModel summary) : ViewModelBase
{
    public bool HasAmount => summary.ShowCoin;

    public int Amount => summary.Credits;

    public bool IsEstimate => summary.IsEstimate;

    public string Prefix => summary.Prefix;

    public string Suffix => summary.Suffix;

    public string Description => summary.ToolTip;

    public bool IsUnderlined => summary.Underlined;

    /// <summary>
    /// The credit details open in a flyout over the coin.
    /// </summary>
    public bool HasDetails => summary.ShowCreditsPopover;

    public RecipeStepCreditsViewModel Details => summary.CreditsViewModel;

    /// <summary>
    /// Clicking opens the plans or the credit shop.
    /// </summary>
    public bool HasAction => summary.GotoPlans;

    public ICommand ActionCommand => summary.PurchaseCommand;

    public string PlaceholderText => summary.Text;
}
