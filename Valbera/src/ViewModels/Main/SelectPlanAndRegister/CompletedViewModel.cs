/*
 * Builds the last page of the plans flow from the activation service's current product, read once
 * at construction. It holds the plan name and a note saying when the plan renews or, failing that,
 * when it expires. Its command pops the router back to the start screen.
 */
#nullable enable

using System.Reactive;
using Valbera.Core.Activations;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.ViewModels.Main.Start;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

/// <summary>
/// The last page of the plans and register flow: the plan the activation now holds, and a
/// button back to the start screen.
/// </summary>
public class CompletedViewModel : ViewModelBase, IRoutingViewModel
{
    public CompletedViewModel(IRoutingScreen hostScreen)
        : this(hostScreen, Locator.Current.GetService<IActivationService>())
    {
    }

    public CompletedViewModel(IRoutingScreen hostScreen, IActivationService? activationService)
    {
        HostScreen = hostScreen;
        var product = activationService?.Current?.CurrentProduct;
        PlanName = product?.Name;
        // Renews takes precedence over Expires. With neither date, or with no service or product,
        // NoteTitle and Note stay null.
        if (product?.Renews is { } renews)
        {
            NoteTitle = "Renews:";
            Note = renews.ToLongDateString();
        }
        else if (product?.Expires is { } expires)
        {
            NoteTitle = "Expires:";
            Note = expires.ToLongDateString();
        }

        ContinueCommand = ReactiveCommand.Create(() =>
        {
            // Removes every page above the start view model from the navigation stack.
            HostScreen.Router.Edit().PopTo<StartViewModel>().Execute();
        });
    }

    public string UrlPathSegment { get; } = nameof(CompletedViewModel);

    public IRoutingScreen HostScreen { get; }

    public string? PlanName { get; }

    public string? NoteTitle { get; }

    public string? Note { get; }

    public ReactiveCommand<Unit, Unit> ContinueCommand { get; }
}
