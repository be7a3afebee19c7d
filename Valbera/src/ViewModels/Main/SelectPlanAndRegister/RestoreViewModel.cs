/*
 * Backs the screen where an existing license key is entered to restore a registration.
 * ValidateCommand hands LicenseKey to a RegistrationController and, if it reports success, routes
 * to the completed screen. BackCommand pops the router, and ResendCommand opens the email resend
 * screen.
 */
using Avalonia.Media.Imaging;
using Valbera.Core.Activations;
using Valbera.Platform;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Concurrent;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive;
using Valbera.Theme.ReactiveUi.Routing;
using SkiaSharp;
using Splat;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister
{
    public partial class RestoreViewModel : ViewModelBase, IRoutingViewModel
    {
        /// <summary>
        /// Resolves the activation service from the Splat locator and defers to the full
        /// constructor, so the router can build this view model from the host screen alone.
        /// </summary>
        public RestoreViewModel(IRoutingScreen hostScreen) 
            : this(hostScreen, Locator.Current.GetService<IActivationService>())
        {
        }

        public string UrlPathSegment { get; } = "RestoreViewModel";

        public RestoreViewModel(IRoutingScreen hostScreen, IActivationService activationService)
        {
            HostScreen = hostScreen;

            BackCommand = ReactiveCommand.Create(() => { HostScreen.Router.NavigateBack.Execute(); });

            // Builds a new ResendViewModel on each invocation through its locator-backed
            // constructor.
            ResendCommand = ReactiveCommand.Create(() => { HostScreen.Router.Navigate.Execute(new ResendViewModel(HostScreen)); });


            ValidateCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    var r = new RegistrationController();

                    // The busy flag spans the validation call. The finally block resets it whether
                    // Validate succeeds, fails or throws.
                    IsRegistering = true;

                    // A false result leaves the user on this screen with the entered key intact.
                    if (await r.Validate(this, LicenseKey))
                    {
                        this.HostScreen.Router.Navigate.Execute(new CompletedViewModel(HostScreen));
                    }
                }
                finally
                {
                    IsRegistering = false;
                }
            });

            this.WhenActivated((disposables) =>
            {

            });

        }

        [Reactive] public partial ReactiveCommand<Unit, Unit> ValidateCommand { get; set; }
        [Reactive] public partial ReactiveCommand<Unit, Unit> ResendCommand { get; set; }
        [Reactive] public partial ReactiveCommand<Unit, Unit> BackCommand { get; set; }
        [Reactive] public partial string? LicenseKey { get; set; }
        [Reactive] public partial bool IsRegistering { get; set; }

        public IRoutingScreen HostScreen { get; }
    }
}
