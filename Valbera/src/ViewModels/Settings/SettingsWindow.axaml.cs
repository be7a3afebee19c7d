/*
 * View model for the settings window: it holds the section being shown, account and feature state,
 * and the commands the window binds to. The constructor creates a SettingsWindowController,
 * passing it this instance and the main window controller. The controller binds the commands and
 * supplies the settings and activation subscriptions. Those subscriptions, together with the one
 * that mirrors Section into SectionIndex, are gathered into one CompositeDisposable that Dispose
 * releases.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using Valbera.ViewModels.Main;
using Valbera.ViewModels.Shared;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Settings {
    public partial class SettingsWindowViewModel : ViewModelBase, IDisposable {
        private readonly SettingsWindowController _controller;
        private readonly IDisposable _bindings;

        public SettingsWindowViewModel(MainWindowController main, SettingsSection section = SettingsSection.Account) {
            // Section is set before the controller is created, so the controller and the
            // subscriptions below see the requested section from the start.
            Section = section;

            _controller = new SettingsWindowController(this, main);
            _controller.BindCommands();

            _bindings = new CompositeDisposable(
                this.WhenAnyValue(_ => _.Section).Subscribe(_ => {
                    this.RaisePropertyChanged(nameof(SectionIndex));
                }),
                _controller.BindSettings(),
                _controller.BindActivation()
            );
        }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; set; }

        public ReactiveCommand<Unit, Unit> UnregisterCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ShowSelectPlanAndRegisterCommand { get; set; }

        public ReactiveCommand<Unit, Unit> OpenBillingCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ManageComputersCommand { get; set; }

        public ReactiveCommand<Unit, Unit> ManageHotkeysCommand { get; set; }

        public ReactiveCommand<Unit, Unit> ManageTriggerFoldersCommand { get; set; }

        public ReactiveCommand<Unit, Unit> ManageVirtualPrintersCommand { get; set; }

        public ReactiveCommand<Unit, Unit> ManageCommandLineAliasesCommand { get; set; }

        public ReactiveCommand<Unit, Unit> ManageAiAgentsCommand { get; set; }

        public ReactiveCommand<Unit, Unit> CheckForUpdatesCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ToggleCloudSkillsCommand { get; set; }

        public ReactiveCommand<Unit, Unit> ShowPrivacyPolicyCommand { get; set; }

        [Reactive]
        public partial SettingsSection Section { get; set; }

        public int SectionIndex {
            get => (int)Section;
            set {
                // Negative values such as -1 are ignored and leave Section unchanged. Other values
                // are cast to SettingsSection without a range check, so 2 becomes whichever
                // section has that underlying value.
                if (value >= 0) {
                    Section = (SettingsSection)value;
                }
            }
        }

        [Reactive]
        public partial SettingsAccountViewState ViewState { get; set; }

        [Reactive]
        public partial string ProductName { get; set; }

        [Reactive]
        public partial string ProductExpires { get; set; }

        [Reactive]
        public partial string ProductRenews { get; set; }

        [Reactive]
        public partial string CustomerName { get; set; }

        [Reactive]
        public partial bool IsRegistering { get; set; }

        [Reactive]
        public partial int ConversionCredits { get; set; }

        [Reactive]
        public partial int ConsumptionCredits { get; set; }

        [Reactive]
        public partial bool HasHotkeys { get; set; }

        [Reactive]
        public partial bool HasTriggerFolders { get; set; }

        [Reactive]
        public partial bool HasVirtualPrinters { get; set; }

        [Reactive]
        public partial bool HasCommandLineAliases { get; set; }

        [Reactive]
        public partial bool AutoUpdate { get; set; }

        [Reactive]
        public partial bool IsUpdateManaged { get; set; }

        /// <summary>
        /// Gets or sets whether cloud skills execution is allowed.
        /// </summary>
        [Reactive]
        public partial bool AllowCloudSkills { get; set; }

        /// <summary>
        /// Shows the specified settings section without closing the window.
        /// </summary>
        public void ShowSection(SettingsSection section) {
            // Changing Section also raises SectionIndex through the subscription set up in the
            // constructor.
            Section = section;
        }

        public void Dispose() {
            // Releases the Section subscription and the controller's bindings together; a repeated
            // call does nothing more, since CompositeDisposable ignores disposal after the first.
            _bindings.Dispose();
        }
    }

}
