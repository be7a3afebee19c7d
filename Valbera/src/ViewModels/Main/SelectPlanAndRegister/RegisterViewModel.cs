/*
 * Collects an email for a new registration and moves on to the register-validation screen.
 * RegisterCommand hands validation, the server call and error dialogs to a fresh
 * RegistrationController. Only when that reports success does it report a banner conversion and
 * navigate to ValidateRegisterViewModel with the email. While the view is active, typed email text
 * is trimmed and lower-cased in place.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Controls;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Banner;
using Valbera.Core.Properties;
using Valbera.Core.Telemetry;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Valbera.Utils;
using Valbera.Services;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

public partial class RegisterViewModel : ViewModelBase, IRoutingViewModel
{
    /// <summary>
    /// The only located service here; in design mode it stays null.
    /// </summary>
    [Locate]
    private readonly IBannerService _bannerService;

    /// <summary>
    /// Outside design mode, the located services come from the Splat locator; the other
    /// constructors chain here first.
    /// </summary>
    private RegisterViewModel()
    {
        if (Avalonia.Controls.Design.IsDesignMode) return;

        _bannerService = Splat.Locator.Current.GetService<IBannerService>()!;
    }

    /// <summary>
    /// Set by the caller after construction; null skips the conversion report.
    /// </summary>
    public Guid? BannerViewId { get; set; }

    public RegisterViewModel(IRoutingScreen hostScreen) : this()
    {
        HostScreen = hostScreen;

        BackCommand = ReactiveCommand.Create(() => { HostScreen.Router.NavigateBack.Execute(); });

        RegisterCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Create shows its own warnings and returns false on failure, so this command handles
            // only the success path. IsRegistering is reset in finally either way.
            var controller = new RegistrationController();
            try
            {
                IsRegistering = true;
                if(await controller.Create(this, Email))
                {
                    if (BannerViewId.HasValue) _bannerService.ConvertedAsync(BannerViewId.Value).FireAndForget();
                    // Navigation is awaited, so IsRegistering stays true until the router has
                    // taken the new view.
                    await HostScreen.Router.Navigate.Execute(new ValidateRegisterViewModel(HostScreen, Email));
                }
            }
            finally
            {
                IsRegistering = false;
            }
        });

        this.WhenActivated(disposables =>
        {
            // Normalizes each non-null Email value by trimming and lower-casing it and writing it
            // back, for as long as the view is active.
            this.WhenAnyValue(e => e.Email)
                .Where(e => e is not null)
                .Select(e => e!.Trim().ToLower())
                .Do(e => Email = e)
                .Subscribe()
                .DisposeWith(disposables);
        });
    }

    #region Commands
    
    [Reactive] public partial ReactiveCommand<Unit, Unit>? BackCommand { get; set; }

    [Reactive] public partial ReactiveCommand<Unit, Unit>? RegisterCommand { get; set; }
    
    #endregion

    #region Properties

    [Reactive] public partial bool IsRegistering { get; set; }

    [Reactive] public partial string? Email { get; set; }
    
    #endregion

    #region IHasRouter

    /// <summary>
    /// Hooks our navigation mechanism into the
    /// backing router system.
    /// </summary>
    public IRoutingScreen HostScreen { get; }

    public string UrlPathSegment { get; } = nameof(RegisterViewModel);

    #endregion
    
    #region Data
    
    /// <summary>
    /// Fixed list of profession labels; Professions returns this same array instance.
    /// </summary>
    private readonly string[] _professions =
    {
        "Accountant",
        "Architect",
        "Blogger",
        "Designer",
        "Developer",
        "Lawyer",
        "Marketers",
        "Photographer",
        "Project Manager",
        "Writer",
        "Other"
    };

    #endregion

    private string[] Professions => _professions;
}
