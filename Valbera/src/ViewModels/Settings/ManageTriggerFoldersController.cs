/*
 * Lists the active trigger folders in a modal list dialog, showing only each folder's path, and
 * removes the selected folder. The public constructor resolves the services through the Splat
 * locator and hands them to a private constructor. That constructor builds the list view model and
 * loads it. Removal sends the selected row index directly to the manager, which relies on the rows
 * keeping the order of GetTriggerFolders. The list is re-read after every remove attempt.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Settings.ViewModels;
using Valbera.Theme.Utils;
using Valbera.Views.Settings;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Settings;

public class ManageTriggerFoldersController
{
    private readonly ManageListWindowViewModel _viewModel;
    private readonly TriggerFolderManager _triggerFolderManager;

    public ManageTriggerFoldersController() : this(Locator.Current.GetService<IPlatformService>(),
        Locator.Current.GetService<TriggerFolderManager>())
    {
    }

    private ManageTriggerFoldersController(IPlatformService platformService, TriggerFolderManager triggerFolderManager)
    {
        _triggerFolderManager = triggerFolderManager;
        _viewModel = new ManageListWindowViewModel
        {
            Title = "Active Trigger Folders",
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
        if (_viewModel.SelectedIndex != -1)
        {
            // The row position doubles as the manager's folder index, so the list must not be
            // re-sorted between loading and removing.
            _triggerFolderManager.RemoveTriggerFolder(_viewModel.SelectedIndex);
        }

        _UpdateList();
    }

    /// <summary>
    /// Replaces the whole collection instead of editing it, so after a removal the indexes run from
    /// zero again in the manager's order.
    /// </summary>
    private void _UpdateList()
    {
        var folders = _triggerFolderManager.GetTriggerFolders();
        _viewModel.List = new ObservableCollection<string>(folders.Select(e => e.Path));
    }
}
