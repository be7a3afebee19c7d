/*
 * Opens a dialog with a Refine button for a generator, prompt and script. It then passes the view
 * model to an optional callback, or null when the dialog was closed.
 */
using Valbera.Theme.Controls.MessageBox;
using System;
using System.Threading.Tasks;

namespace Valbera.ViewModels.Dialogs;

public static class LlmRefineExtension
{
    public static async Task ShowLlmRefine(this IMessageBoxService messageBoxService, string generator, string prompt, string script, Action<LlmRefineViewModel?>? callback = null)
    {
        LlmRefineViewModel viewModel = new()
        {
            Generator = generator,
            Prompt = prompt,
            Script = script
        };

        MessageBoxButton result = await new MessageBoxBuilder(messageBoxService, viewModel)
            .Title("")
            .AddButton(MessageBoxButtons.New("Refine"))
            .Show();
        // Refine hands back the same view model instance that was shown, not a copy.
        callback?.Invoke(result == MessageBoxButton.Close ? null : viewModel);
    }
}
