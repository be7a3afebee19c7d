/*
 * Holds the generator, prompt and script text for a refinement dialog and exposes a command that
 * copies the script to the window clipboard.
 */
using System.Reactive;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.Utils;
using Valbera.ViewModels.Input;

namespace Valbera.ViewModels.Dialogs;

public partial class LlmRefineViewModel : MessageBoxViewModel
{
    
    public LlmRefineViewModel()
    {
        ContentTemplateKey = "LlmRefineDataTemplate";

        CopyToClipboardCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Script is read each time the command runs, so it copies the current value; if there
            // is no window, null is passed as the clipboard.
            await BusyTolerantClipboard.SetTextRetryingAsync(
                AvaloniaUtils.GetWindow()?.Clipboard, Script);
        });
    }

    [Reactive]
    public partial string? Generator { get; set; }

    [Reactive]
    public partial string? Prompt { get; set; }

    [Reactive]
    public partial string? Script { get; set; }

    [Reactive]
    public partial ReactiveCommand<Unit, Unit> CopyToClipboardCommand { get; set; }
}
