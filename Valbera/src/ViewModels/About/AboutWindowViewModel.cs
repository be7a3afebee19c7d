/*
 * Holds the About window's display values as generated reactive properties that raise change
 * notifications, plus two commands. The constructor hands itself to a controller, which sets the
 * commands and then the initial values.
 */
using ReactiveUI.SourceGenerators;
using System;
using System.Reactive;
using System.Reactive.Linq;
using Valbera.Core;
using Valbera.Core.Activations;
using ReactiveUI;
using Valbera.Utils;

namespace Valbera.ViewModels.About
{
    public partial class AboutWindowViewModel : ViewModelBase
    {
        [Reactive]
        public partial string? CompanyName { get; set; }
        
        [Reactive]
        public partial string? Version { get; set; }
        
        /// <summary>
        /// The controller never sets this, so it keeps its default of false.
        /// </summary>
        [Reactive]
        public partial bool ShowDebugInfo { get; set; }
        
        [Reactive]
        public partial string? ClientKey { get; set; }
        
        [Reactive]
        public partial string? ActivationId { get; set; }
        
        [Reactive]
        public partial string? InstallationPath { get; set; }
        
        /// <summary>
        /// Both commands are assigned by the controller during construction.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CloseCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ShowOpenSourceCommand { get; set; }
        
        public AboutWindowViewModel()
        {
            AboutWindowController controller = new AboutWindowController(this);
            controller.BindCommands();
            // The returned disposable is Disposable.Empty, so discarding it releases nothing.
            controller.BindInitial();
        }
    }
}
