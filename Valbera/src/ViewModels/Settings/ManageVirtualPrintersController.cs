/*
 * Shows the virtual printers in a modal list dialog and removes the selected one asynchronously.
 * The public constructor resolves the printer manager and the message box service through the
 * Splat locator. The remove command is built with CreateFromTask, so it completes only after
 * removal and any message box have finished. A non-null result from RemovePrinterAsync is treated
 * as the reason removal failed and is shown to the user. The list is reloaded in every case.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Valbera.Services;
using Valbera.Settings.ViewModels;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.Utils;
using Valbera.Views.Settings;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Settings;

public class ManageVirtualPrintersController
{
    private readonly ManageListWindowViewModel _viewModel;
    private readonly VirtualPrinterManager _virtualPrinterManager;
    private readonly IMessageBoxService _messageBoxService;

    public ManageVirtualPrintersController() : this(Locator.Current.GetService<VirtualPrinterManager>(),
        Locator.Current.GetService<IMessageBoxService>())
    {
    }

    private ManageVirtualPrintersController(VirtualPrinterManager virtualPrinterManager,
        IMessageBoxService messageBoxService)
    {
        _virtualPrinterManager = virtualPrinterManager;
        _messageBoxService = messageBoxService;
        _viewModel = new ManageListWindowViewModel
        {
            Title = "Virtual Printers",
            RemoveCommand = ReactiveCommand.CreateFromTask(OnRemove)
        };
        _UpdateList();
    }

    public Task Show()
    {
        return new ManageListWindow { ViewModel = _viewModel }.ShowDialog(AvaloniaUtils.GetWindow());
    }

    /// <summary>
    /// Reloads the list after both success and failure, so the display always reflects what the
    /// manager reports.
    /// </summary>
    private async Task OnRemove()
    {
        if (_viewModel.SelectedIndex != -1)
        {
            var result = await _virtualPrinterManager.RemovePrinterAsync(_viewModel.SelectedIndex);
            // Null means the printer was removed; any other value is added to the info message as
            // the reason.
            if (result != null)
            {
                await _messageBoxService.ShowInfo("The printer was not removed. " + result);
            }
        }

        _UpdateList();
    }

    private void _UpdateList()
    {
        var printers = _virtualPrinterManager.GetPrinters();
        // With an output directory a row reads like "Office  →  /out". When OutputDirectory is
        // null or empty, only the printer name is shown.
        _viewModel.List = new ObservableCollection<string>(printers.Select(e =>
            string.IsNullOrEmpty(e.OutputDirectory)
                ? e.PrinterName
                : e.PrinterName + "  →  " + e.OutputDirectory));
    }
}
