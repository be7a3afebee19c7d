/*
 * Shows the active hotkeys in a modal list dialog and removes the selected one. The public
 * constructor takes its services from the Splat locator and passes them to the private one. The
 * private one builds the list view model and loads it at once. Removal passes the list index
 * straight to the manager, so the displayed order must match the order that GetHotkeys returns.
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

public class ManageHotkeysController
{
    private readonly ManageListWindowViewModel _viewModel;
    private readonly HotkeyManager _hotkeyManager;

    public ManageHotkeysController() : this(Locator.Current.GetService<IPlatformService>(),
        Locator.Current.GetService<HotkeyManager>())
    {
    }

    private ManageHotkeysController(IPlatformService platformService, HotkeyManager hotkeyManager)
    {
        _hotkeyManager = hotkeyManager;
        _viewModel = new ManageListWindowViewModel
        {
            Title = "Active Hotkeys",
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
            // The row position is used as the manager's hotkey index, with no name lookup in
            // between.
            _hotkeyManager.RemoveHotkey(_viewModel.SelectedIndex);
        }

        _UpdateList();
    }

    private void _UpdateList()
    {
        var hotkeys = _hotkeyManager.GetHotkeys();
        // Each row reads "Name (Hotkey)", for example a hotkey named Capture bound to F9 shows as
        // "Capture (F9)".
        _viewModel.List = new ObservableCollection<string>(hotkeys.Select(e => e.Name + " (" + e.Hotkey + ")"));
    }
}
