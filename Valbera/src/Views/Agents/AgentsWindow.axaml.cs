using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Agents;
using Valbera.Core.Settings;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Theme.Utils;
using Valbera.Theme.ReactiveUi;
using Valbera.ViewModels.Agents;
using Valbera.ViewModels.Input;
using Splat;

namespace Valbera.Views.Agents;

public partial class AgentsWindow : ReactiveChildWindow<AgentsWindowViewModel>
{
    public AgentsWindow()
    {
        InitializeComponent();
    }

    private const string PricingUrl = "https://valbera.com/pricing";

    /// <summary>
    /// Opens the checkout link minted for this install, or the public pricing
    /// page when no link can be obtained.
    /// </summary>
    private static async Task OpenBuyLinkAsync(IActivationService? activations)
    {
        // Public pricing unless the license service can mint a buy code and
        // this install has an activation id.
        var url = PricingUrl;
        try
        {
            if (Locator.Current.GetService<ILicenseService>() is ICliAccountService cli
                && activations?.CurrentId is { } id)
            {
                var fp = activations.FingerPrint;

                var code = await cli.CreateCliBuyCodeAsync(id, fp);
                // A returned code without a URL, or a null code, still lands on the pricing page.
                url = code?.Url ?? PricingUrl;
            }
        }
        catch (Exception)
        {
            // Any exchange failure degrades to pricing.
        }

        Locator.Current.GetService<IPlatformService>()?.OpenWebpage(url);
    }

    /// <summary>
    /// Open the window, as a dialog over the current window when there is one,
    /// otherwise standalone.
    /// </summary>
    /// <returns>
    /// A task that completes when the dialog closes, or at once when the window
    /// is shown standalone.
    /// </returns>
    public static Task ShowAsync(string? onlyAgent = null, Action? added = null)
    {
        var settings = Locator.Current.GetService<ISettingsService>();
        var presence = Locator.Current.GetService<AgentPresenceProvider>();
        var env = AgentEnvironment.Current();
        var installer = new AgentInstaller(
            env,
            McpServerCommand.ForDesktopApp(AppContext.BaseDirectory, env.Os, env.Home),
            AgentReadme.SkillMarkdown(CoreUtils.GetApplicationVersion()?.ToString()));

        var vm = new AgentsWindowViewModel(installer, onlyAgent);
        var window = new AgentsWindow { DataContext = vm, ViewModel = vm };
        var activations = Locator.Current.GetService<IActivationService>();

        if (activations != null)
        {
            // Evaluated on each call, so it reflects the current checkups rather than those at
            // open time; without an activation service the view model keeps its own default.
            vm.PlanIncludesAgents = () => activations.Current?.CurrentProduct?.AllowCli == true;
        }

        // The lambda discards the task, so the view model never awaits the checkout exchange; any
        // failure inside it is already caught and falls back to pricing.
        vm.ChoosePlan = () => _ = OpenBuyLinkAsync(activations);

        vm.CloseRequested = () => window.Close();
        vm.CopyText = text =>
        {
            var clipboard = window.Clipboard;
            // With no clipboard available the copy silently completes without doing anything.
            return clipboard is null ? Task.CompletedTask : clipboard.SetTextRetryingAsync(text);
        };

        // Notify the caller only after an install succeeds.
        vm.Applied = success =>
        {
            if (success)
            {
                added?.Invoke();
            }
        };


        // Without a current window there is no owner for a dialog, so the window is shown
        // standalone and the returned task does not wait for it to close.
        var parent = AvaloniaUtils.GetWindow();
        if (parent is null)
        {
            return ShowAlone(window);
        }

        return window.ShowDialog(parent);
    }

    /// <summary>
    /// Show without a parent window.
    /// </summary>
    private static Task ShowAlone(Window window)
    {
        window.Show();

        return Task.CompletedTask;
    }
}
