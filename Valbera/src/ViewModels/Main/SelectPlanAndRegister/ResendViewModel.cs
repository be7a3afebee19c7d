/*
 * Drives the screen that asks for the registration email to be sent again. ResendCommand submits
 * Email through a RegistrationController in "resend" mode and, on success, routes to the email
 * validation screen. While the view is active, Email is kept trimmed and lower-cased.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables.Fluent;
using System.Linq;
using Valbera.Theme.ReactiveUi.Routing;
using Splat;
using Valbera.Core.Activations;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister
{
    public partial class ResendViewModel : ViewModelBase, IRoutingViewModel
    {
        /// <summary>
        /// Parameterless-service constructor for routing: resolves the activation service from the
        /// Splat locator and defers to the full constructor.
        /// </summary>
        public ResendViewModel(IRoutingScreen hostScreen) 
            : this(hostScreen, Locator.Current.GetService<IActivationService>())
        {
        }

        public string UrlPathSegment { get; } = "ResendViewModel";

        public ResendViewModel(IRoutingScreen hostScreen, IActivationService activationService)
        {
            HostScreen = hostScreen;

            BackCommand = ReactiveCommand.Create(() => { HostScreen.Router.NavigateBack.Execute(); });

            ResendCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    var r = new RegistrationController();

                    // The busy flag covers the whole awaited call, and the finally block clears it
                    // even when Create returns false or throws.
                    IsRegistering = true;

                    // Navigation happens only on success, and it passes the already-normalized
                    // Email to the validation screen.
                    if (await r.Create(this, Email, null, "resend"))
                    {
                        await this.HostScreen.Router.Navigate.Execute(new ValidateRegisterViewModel(HostScreen, Email));
                    }
                }
                finally
                {
                    IsRegistering = false;
                }

            });

            this.WhenActivated((disposables) =>
            {
                // Normalize the email address
                this.WhenAnyValue(e => e.Email)
                    .Where(e => e is not null)
                    .Select(e => e.Trim().ToLower())
                    .Do(e => Email = e)
                    .Subscribe()
                    .DisposeWith(disposables);

            });

        }

        [Reactive] public partial ReactiveCommand<Unit, Unit> BackCommand { get; set; }
        [Reactive] public partial ReactiveCommand<Unit, Unit> ResendCommand { get; set; }
        [Reactive] public partial string? Email { get; set; }
        [Reactive] public partial bool IsRegistering { get; set; }
        public IRoutingScreen HostScreen { get; }
    }
}
