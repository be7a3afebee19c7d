/*
 * Turns the window's clipboard contents into inputs for the InputController. A file list becomes
 * its local paths, text made only of URLs becomes downloads, and any other text is written to a
 * temporary .txt file and processed like a pasted file. Every clipboard read goes through
 * ClipboardReader.TryReadAsync, so a busy or unreadable clipboard ends the paste quietly. When the
 * clipboard offers both files and text, the files are used.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Valbera.Core;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.Theme.Utils;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Valbera.ViewModels.Input;

public class ClipboardController
{
    private readonly InputController _inputController;

    public ClipboardController(InputController inputController)
    {
        _inputController = inputController;
    }
    public async Task PasteFiles()
    {
        var window = AvaloniaUtils.GetWindow();
        var clipboard = window?.Clipboard;

        if (clipboard == null)
        {
            return;
        }

        // The format list is read first; if it cannot be read, no other read is tried.
        var (formatsRead, formats) = await ClipboardReader.TryReadAsync(
            () => clipboard.GetDataFormatsAsync(), "formats");
        if (!formatsRead || formats is null)
        {
            return;
        }

        if (formats.Contains(DataFormat.File))
        {
            var files = await ReadFileNames(clipboard);
            if (files.Length > 0)
            {
                await _inputController.ProcessInputs(files, InputEvent.Clipboard);
            }
        }
        else if (formats.Contains(DataFormat.Text))
        {
            // If the user has focus on a text field, pasting should just paste the text like usual.
            // This is enabling the EmbeddedTextInput
            if (window!.FocusManager?.GetFocusedElement() is TextBox)
            {
                return;
            }

            var (textRead, text) = await ClipboardReader.TryReadAsync(
                () => clipboard.TryGetTextAsync(), "text");
            if (!textRead || text is null)
            {
                return;
            }

            // Clipboard text that is nothing but URLs is downloaded rather than saved as a file.
            var pastedUrls = UrlInputHandler.ReadPastedUrls(text);
            if (pastedUrls != null)
            {
                await _inputController.DownloadUrls(pastedUrls);
            }
            else
            {
                // Text that is not only URLs is saved to a temporary .txt file, so it enters the
                // same ProcessInputs path as pasted files.
                var tempFile = IntegrationUtils.GetNamedTempFilePath("Clipboard", "txt");

                await File.WriteAllTextAsync(tempFile, text);

                await _inputController.ProcessInputs([tempFile], InputEvent.Clipboard);
            }
        }
    }

    private static async Task<string[]> ReadFileNames(IClipboard clipboard)
    {
        var (read, items) = await ClipboardReader.TryReadAsync(
            () => clipboard.TryGetFilesAsync(), "files");

        // Items with no local path (null or whitespace) are dropped. A failed read gives an empty
        // array, which PasteFiles treats as nothing to process.
        return read && items is not null
            ? items.Select(i => i.TryGetLocalPath()).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray()
            : [];
    }
}
