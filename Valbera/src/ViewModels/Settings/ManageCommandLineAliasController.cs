/*
 * Shows the installed command-line aliases in a modal list dialog and lets the user remove the
 * selected one. The public constructor first chains to the parameterless one, which resolves
 * services through the Splat locator. It then builds a fresh list view model whose remove command
 * is OnRemove. `_UpdateList` re-reads the aliases into both `_aliases` and the displayed list, so
 * a selected index always maps to the same alias in the array.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Settings.ViewModels;
using Valbera.Theme.Utils;
using Valbera.Utils;
using Valbera.Views.Settings;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Settings;

public class ManageCommandLineAliasController
{
    [Locate]
    private readonly IPlatformService _platformService;

    [Locate]
    private readonly ManageListWindowViewModel _viewModel;

    [Locate]
    private readonly CliAliasManager _cliAliasManager;

    /// <summary>
    /// Holds the aliases in the same order as the displayed list, because OnRemove turns the
    /// selected index into an alias name through it.
    /// </summary>
    private string[] _aliases;

    /// <summary>
    /// The chained call resolves the services first; the located view model is then replaced by a
    /// new one titled for aliases.
    /// </summary>
    public ManageCommandLineAliasController(string caller) : this()
    {
        _viewModel = new ManageListWindowViewModel
        {
            Title = "Installed Command Line Aliases",
            RemoveCommand = ReactiveCommand.Create(OnRemove)
        };
        _UpdateList();
    }

    public Task Show()
    {
        return new ManageListWindow { ViewModel = _viewModel }.ShowDialog(AvaloniaUtils.GetWindow());
    }

    private void OnRemove()
    {
        // An index of -1 means no row is selected; the list is still reloaded in that case.
        if (_viewModel.SelectedIndex != -1)
        {
            // Removal works by alias name, not by index, so the array has to hold the same order
            // as the view model list.
            var alias = _aliases[_viewModel.SelectedIndex];
            _cliAliasManager.RemoveAlias(alias);
        }

        _UpdateList();
    }

    private void _UpdateList()
    {
        _aliases = _cliAliasManager.GetAliases();
        _viewModel.List = new ObservableCollection<string>(_aliases);
    }

    #region Design

    public ManageCommandLineAliasController()
    {
        if (Design.IsDesignMode)
        {
        }
        else
        {
            _platformService = Locator.Current.GetService<IPlatformService>();
            _viewModel = Locator.Current.GetService<ManageListWindowViewModel>();
            _cliAliasManager = Locator.Current.GetService<CliAliasManager>();
        }
    }

    #endregion
}
