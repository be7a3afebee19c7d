using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Valbera.Core.Activations;
using Valbera.Core.Agents;
using Valbera.Core.Settings;
using Valbera.Theme.ReactiveUi;
using Valbera.ViewModels;
using Valbera.ViewModels.Agents;
using Valbera.ViewModels.Input;

namespace Valbera.Views.Agents;

/// <summary>
/// Window for choosing which agents are integrated.
/// </summary>
public partial class AgentsWindow : ReactiveChildWindow<AgentsWindowViewModel>
{
    /// <summary>
    /// Wires the window to the viewmodel. Persists the integrated agent list
    /// when it differs from the stored one and invalidates the presence cache.
    /// </summary>
    public static void Wire(
        AgentsWindow window,
        ISettingsService settings,
        AgentsWindowViewModel viewModel,
        AgentPresenceProvider presence,
        IActivationService activations,
        System.Action added)
    {
        void Persist()
        {
            // Without loaded settings there is nowhere to store the list, so nothing is saved and
            // the presence cache is left as it is.
            if (settings?.Current is null)
            {
                return;
            }

            var joined = AgentPresence.FormatList(viewModel.IntegratedAgentIds);
            // Comparing against the stored string skips the save and cache invalidation when
            // nothing changed, so repeated calls (install callback then close) write at most once;
            // a null stored value counts as empty.
            if (joined == (settings.Current.AgentsIntegrated ?? ""))
            {
                return;
            }

            settings.Current.AgentsIntegrated = joined;
            settings.Save();
            // Presence data depends on the integrated list, so it is invalidated only after a real
            // change is saved.
            presence?.Invalidate();
        }

        // Evaluated on each query, so the buy command follows the current activation; a missing
        // activation or product disables it.
        viewModel.IsBuyCommandEnabled = () => activations.Current?.CurrentProduct?.AllowCli == true;
        viewModel.BuyLicenseAction = () => OpenBuyLinkAsync(activations);
        viewModel.RequestClose = () => window.Close();
        viewModel.CopyToClipboard = text => window.Clipboard.SetTextRetryingAsync(text);

        void OnInstallStateChanged(bool ok)
        {
            // Persist regardless of install success.
            Persist();

            if (ok)
            {
                // The added callback fires only on success, after the list is already persisted.
                added?.Invoke();
            }
        }

        viewModel.OnPostInstallStateChanged = OnInstallStateChanged;

        // Persist when the window closes.
        window.Closed += (_, _) => Persist();
    }
}
