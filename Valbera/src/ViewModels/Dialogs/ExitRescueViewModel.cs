/*
 * A message-box view model whose only extra data is an optional Command string.
 */
using Valbera.Theme.Controls.MessageBox;

namespace Valbera.ViewModels.Dialogs;

public class ExitRescueViewModel : MessageBoxViewModel
{
    public string? Command { get; set; }
}
