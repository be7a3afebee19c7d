/*
 * Collects URLs typed into a dialog, downloads them through UrlInputHandler with progress and
 * cancellation, reports failures in message boxes, and passes the paths of the downloaded files to
 * the InputController as InputEvent.Url before closing the window. ShowDialog resolves and stores
 * the window, so it must run before a submit can close anything. When the view model is built with
 * preset URLs, ShowDialog starts the submit itself. Abort and every submit share one cancellation
 * source.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Valbera.Core;
using Valbera.Services;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.Utils;
using Valbera.Utils;
using Valbera.ViewModels.Input;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels;

public partial class UrlInputWindowViewModel : ViewModelBase
{
    [Locate] private readonly InputController _inputController;
    [Locate] private readonly IMessageBoxService _messageBoxService;
    [Locate] private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Outside design mode, the located services come from the Splat locator; the other
    /// constructors chain here first.
    /// </summary>
    private UrlInputWindowViewModel()
    {
        if (Avalonia.Controls.Design.IsDesignMode) return;

        _inputController = Splat.Locator.Current.GetService<InputController>()!;
        _messageBoxService = Splat.Locator.Current.GetService<IMessageBoxService>()!;
        _httpClientFactory = Splat.Locator.Current.GetService<IHttpClientFactory>()!;
    }

    [Reactive] public partial ReactiveCommand<Unit, Unit> SubmitCommand { get; private set; }

    [Reactive] public partial ReactiveCommand<Unit, Unit> CloseCommand { get; private set; }

    [Reactive] public partial ReactiveCommand<Unit, Unit> AbortCommand { get; private set; }

    [Reactive] public partial string Urls { get; set; } = string.Empty;

    [ObservableAsProperty] public partial bool SubmitEnabled { get; }

    [Reactive] public partial double Progress { get; set; }

    [Reactive] public partial bool Downloading { get; set; }

    private readonly CancellationTokenSource _cancellationTokenSource;
    private Window _window;
    private readonly bool _startAtOnce;

    /// <summary>
    /// Builds the commands and the SubmitEnabled property; the string argument is not used.
    /// </summary>
    public UrlInputWindowViewModel(string _) : this()
    {
        _cancellationTokenSource = new CancellationTokenSource();

        SubmitCommand = ReactiveCommand.CreateFromTask(OnSubmit);
        CloseCommand = ReactiveCommand.Create<Unit>(_ => { });
        // Cancels any running download before closing the dialog.
        AbortCommand = ReactiveCommand.Create<Unit>(_ =>
        {
            Abort();
            CloseCommand.Execute(Unit.Default).Subscribe();
        });

        // Submitting is enabled only when the text has a non-whitespace character, so "   " gives
        // false.
        _submitEnabledHelper = this.WhenAnyValue(x => x.Urls)
            .Select(e => e.Trim().Length > 0)
            .ToProperty(this, e => e.SubmitEnabled);
    }

    /// <summary>
    /// Prefills the URLs and marks the dialog to begin downloading as soon as ShowDialog opens it.
    /// </summary>
    public UrlInputWindowViewModel(string _, string urls) : this(_)
    {
        Urls = urls;
        _startAtOnce = true;
    }

    private async Task OnSubmit()
    {
        // Downloading stays true until Handle returns or throws, and both paths reset it before
        // showing a message.
        Downloading = true;
        try
        {
            var progress = new Progress<double>();
            // Mirrors each progress report into the bound Progress property.
            progress.ProgressChanged += (sender, value) => { Progress = Convert.ToDouble(value); };

            var result = await UrlInputHandler.Handle(Urls, progress, _cancellationTokenSource.Token, _httpClientFactory);
            Downloading = false;
            // An empty result means nothing was attempted successfully, so the window stays open
            // for another try.
            if (!result.Any())
            {
                await _messageBoxService.ShowError($"Failed to download any files. Please try again.");
                return;
            }

            // Partial failure only warns: the first failed URL is named, and the rest are counted.
            if (result.Any(f => !f.Success))
            {
                var count = result.Count(f => !f.Success);
                var file = result.First(f => !f.Success);
                var url = file.Url;
                var extraInfo = file.Error is not null
                    ? Environment.NewLine + Environment.NewLine + file.Error
                    : "";

                // Three failures, for example, give "and 2 more files", while exactly two use the
                // singular wording.
                switch (count)
                {
                    case 1:
                        await _messageBoxService.ShowWarning($"Failed to download '{url}'." + extraInfo);
                        break;
                    case 2:
                        await _messageBoxService.ShowWarning($"Failed to download '{url}' and one more file." + extraInfo);
                        break;
                    default:
                        await _messageBoxService.ShowWarning($"Failed to download '{url}' and {count - 1} more files." + extraInfo);
                        break;
                }
            }

            // Only successful entries are forwarded, so after a warning the remaining files are
            // still processed.
            await _inputController.ProcessInputs(
                result.Where(e => e.Success).Select(e => e.FilePath).ToArray(),
                InputEvent.Url
            );

            _window.Close();
        }
        catch (WebException e) when (e.Status == WebExceptionStatus.RequestCanceled)
        {
            _window.Close();
        }
        catch (Exception ex)
        {
            // Any other exception keeps the window open, shows an error and submits an error
            // report.
            Downloading = false;
            await _messageBoxService.ShowError($"Failed to download any files. Please try again.");
            ErrorReporter
                .Report(ex)
                .Submit();
        }
    }

    public async Task ShowDialog()
    {
        // If the resolved view is not a Window, nothing is shown and _window stays unset.
        if (ViewLocator.GetCurrent().ResolveViewUnsafe(this, null) is not Window window)
        {
            return;
        }

        _window = window;
        _window.DataContext = this;
        
        // The dialog is started but not yet awaited, so the auto-submit below runs while it is
        // open.
        var task = window.ShowDialog(AvaloniaUtils.GetWindow());

        if (_startAtOnce)
        {
            SubmitCommand.Execute().Subscribe();
        }

        // Completes when the dialog window closes.
        await task;
    }

    public void Abort()
    {
        _cancellationTokenSource?.Cancel();
    }
}
