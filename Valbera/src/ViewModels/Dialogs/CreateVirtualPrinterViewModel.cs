/*
 * Builds and shows the dialog that creates a virtual printer for a recipe.
 * ShowCreateVirtualPrinter fills a CreateVirtualPrinterViewModel, wires its commands and starts a
 * caller-supplied PDF check without waiting for it. The check's result goes into CheckState, which
 * the view model turns into status flags. The Create Printer button is gated on the check state,
 * the name and the folder. VirtualPrinterPdfCheck is one such check: a time-limited blueprint
 * lookup that yields Accepts, Refuses or Unknown. The view model keeps the suggested output folder
 * in step with the name until the user picks a folder of their own.
 */
using Avalonia.Controls;
using Valbera.Core.Activations;
using Valbera.Core.Plugins;
using Valbera.Core.Properties;
using Valbera.Core.Recipes;
using Valbera.Integration.Utils;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Utils;
using Valbera.ViewModels.Settings;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;
using System;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace Valbera.ViewModels.Dialogs;

public partial class CreateVirtualPrinterViewModel : MessageBoxViewModel
{
    public CreateVirtualPrinterViewModel()
    {
        ContentTemplateKey = "CreateVirtualPrinterDataTemplate";

        // Re-derive the suggested folder as the name changes, but never overwrite a folder the user already picked.
        string? lastDefault = null;
        this.WhenAnyValue(e => e.Name).Subscribe(name =>
        {
            // WhenAnyValue emits the current Name while the constructor runs, before an object
            // initializer can set this delegate, so that first emission is skipped.
            if (DefaultOutputDirectory is null)
            {
                return;
            }
            string suggested = DefaultOutputDirectory((name ?? "").Trim());
            // Example: Name "Scan" sets the folder to D("Scan"); renaming to "Scan2" finds the
            // folder equal to lastDefault and replaces it, but a folder chosen through
            // OnSelectOutputDirectory differs from lastDefault and is kept.
            if (string.IsNullOrEmpty(OutputDirectory) || OutputDirectory == lastDefault)
            {
                OutputDirectory = suggested;
            }
            lastDefault = suggested;
        });

        // Exactly one of the four status flags is set, matching the current check state.
        this.WhenAnyValue(e => e.CheckState).Subscribe(state =>
        {
            IsChecking = state == PdfCheckState.Checking;
            Accepts = state == PdfCheckState.Accepts;
            Refuses = state == PdfCheckState.Refuses;
            IsUnknown = state == PdfCheckState.Unknown;
        });
    }

    /// Given the virtual printer's name, suggest the folder its processed files are written to.
    public Func<string, string>? DefaultOutputDirectory { get; set; }

    /// <summary>
    /// These commands stay null until ShowCreateVirtualPrinter assigns them.
    /// </summary>
    public ReactiveCommand<Window, Unit>? OnSelectOutputDirectory { get; set; }
    public ReactiveCommand<Unit, Unit>? OnCheckAgain { get; set; }
    public ReactiveCommand<Unit, Unit>? OnHowToFix { get; set; }

    [Reactive] public partial string? Name { get; set; }
    [Reactive] public partial string? RecipeName { get; set; }
    [Reactive] public partial string? OutputDirectory { get; set; }
    [Reactive] public partial bool ShowOutputDirectory { get; set; }

    [Reactive] public partial PdfCheckState CheckState { get; set; }
    [Reactive] public partial bool IsChecking { get; set; } = true;
    [Reactive] public partial bool Accepts { get; set; }
    [Reactive] public partial bool Refuses { get; set; }
    [Reactive] public partial bool IsUnknown { get; set; }
}

public static class VirtualPrinterPdfCheck
{
    /// <summary>
    /// Limits each CheckAsync call, counted alongside any cancellation from the caller's token.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>Whether a recipe takes PDF as an input.</summary>
    public static async Task<PdfCheckState> CheckAsync(Recipe recipe, CancellationToken ct = default)
    {
        AbstractPluginManager pluginManager = Locator.Current.GetService<AbstractPluginManager>()!;
        IActivationService? activationService = Locator.Current.GetService<IActivationService>();

        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Either the caller cancelling or this deadline cancels cts.Token, which surfaces below as
        // OperationCanceledException.
        cts.CancelAfter(Timeout);

        try
        {
            Blueprint? blueprint = await pluginManager.GetBlueprintAsync(recipe, ["pdf"], activationService?.CurrentId, cancellationToken: cts.Token);
            // Any alternative outside the "Show" category takes PDF.
            bool accepts = blueprint?.GetPlatformAlternatives().Any(e => !string.Equals(blueprint.GetManifest(e.FullId)?.Category, "Show", StringComparison.OrdinalIgnoreCase)) == true;
            // A null blueprint or no qualifying alternative gives Refuses, not Unknown.
            return accepts ? PdfCheckState.Accepts : PdfCheckState.Refuses;
        }
        catch (BlueprintException)
        {
            return PdfCheckState.Refuses;
        }
        // The lookup timed out or the network failed.
        catch (Exception e) when (e is OperationCanceledException || e.IsTransientNetworkError())
        {
            return PdfCheckState.Unknown;
        }
        catch (Exception)
        {
            // Any other failure is also reported as Unknown, which lets the user retry rather than
            // being told the recipe refuses PDF.
            return PdfCheckState.Unknown;
        }
    }
}

public static class CreateVirtualPrinterExtension
{
    /// <summary>
    /// A null check skips checking and counts as Accepts; validateName returns a message to show,
    /// or null when the name is fine.
    /// </summary>
    public static async Task<CreateVirtualPrinterViewModel?> ShowCreateVirtualPrinter(
        this IMessageBoxService messageBoxService,
        string recipeName,
        bool isExporter,
        Func<CancellationToken, Task<PdfCheckState>>? check,
        Func<string, string?> validateName)
    {
        IPlatformService platformService = Locator.Current.GetService<IPlatformService>()!;

        MessageBoxFooterButton learnMoreButton = new("Learn More",
            (Action<object?>)(_ => platformService.OpenWebpage(Resources.VirtualPrintersUrl)), null);
        MessageBoxFooterButton manageButton = new("Manage Virtual Printers",
            (Action<object?>)(_ => new ManageVirtualPrintersController().Show()), null);

        CreateVirtualPrinterViewModel viewModel = new()
        {
            DefaultOutputDirectory = name => VirtualPrinterManager.DefaultOutputDirectory(platformService, name)
        };
        // DefaultOutputDirectory is set in the initializer before this assignment, so setting Name
        // here seeds OutputDirectory with the suggested folder.
        viewModel.Name = VirtualPrinterManager.DefaultName(recipeName);
        viewModel.RecipeName = StringUtils.Capitalize(recipeName);
        viewModel.ShowOutputDirectory = !isExporter;
        // The Window argument is not used; a null or empty path from a cancelled folder dialog
        // leaves the current folder unchanged.
        viewModel.OnSelectOutputDirectory = ReactiveCommand.CreateFromTask<Window>(async _ =>
        {
            string? selectedPath = await platformService.ShowOpenFolderDialogAsync(platformService.GetDocumentsPath());
            if (!string.IsNullOrEmpty(selectedPath))
            {
                viewModel.OutputDirectory = selectedPath;
            }
        });

        using CancellationTokenSource closed = new();

        // A result that arrives after the dialog has closed is dropped.
        Func<Task> check_ = async () =>
        {
            if (check is null)
            {
                viewModel.CheckState = PdfCheckState.Accepts;
                return;
            }

            viewModel.CheckState = PdfCheckState.Checking;

            // Passing closed.Token lets the check itself stop once the dialog has closed.
            PdfCheckState state = await check(closed.Token);

            if (!closed.IsCancellationRequested)
            {
                viewModel.CheckState = state;
            }
        };

        // A retry first sets Checking again, so Validate blocks creation until the new result
        // arrives.
        viewModel.OnCheckAgain = ReactiveCommand.CreateFromTask(() => check_());

        viewModel.OnHowToFix = ReactiveCommand.Create(() =>
            platformService.OpenWebpage(Resources.VirtualPrintersUrl));

        // Not awaited, so the dialog opens at once while CheckState reads Checking.
        _ = check_();

        MessageBoxButton result = await new MessageBoxBuilder(messageBoxService, viewModel)
            .AddFooterButton(learnMoreButton, manageButton)
            .AddButton(MessageBoxButtons.New("Create Printer"))
            .Validate(() =>
            {
                // Accepts matches no case and falls through to the name and folder checks.
                switch (viewModel.CheckState)
                {
                    case PdfCheckState.Checking:
                        messageBoxService.ShowInfo("Valbera is still checking that this recipe accepts PDF.");
                        return false;
                    case PdfCheckState.Refuses:
                        messageBoxService.ShowInfo("This recipe doesn't take PDF files, and printing always sends a PDF.");
                        return false;
                    case PdfCheckState.Unknown:
                        messageBoxService.ShowInfo("Valbera couldn't check this recipe. Click 'Try again' first.");
                        return false;
                }

                // Writing back the trimmed name also re-runs the Name subscription, so the folder
                // comparison below uses the same trimmed name as the suggestion.
                viewModel.Name = (viewModel.Name ?? "").Trim();
                string? problem = validateName(viewModel.Name);
                if (problem != null)
                {
                    messageBoxService.ShowInfo(problem);
                    return false;
                }

                // The suggested default folder may not exist yet; any other folder must.
                if (!string.IsNullOrEmpty(viewModel.OutputDirectory) && !System.IO.Directory.Exists(viewModel.OutputDirectory)
                    && viewModel.OutputDirectory != viewModel.DefaultOutputDirectory!(viewModel.Name!))
                {
                    messageBoxService.ShowInfo("The selected output folder does not exist.");
                    return false;
                }

                return true;
            })
            .Show();

        // Cancelled after Show returns and before the using disposes the source, so a check still
        // running has its result dropped.
        closed.Cancel();

        // Close means the dialog was dismissed; the only other button added is Create Printer,
        // whose result returns the filled view model to the caller.
        return result == MessageBoxButton.Close ? null : viewModel;
    }
}
