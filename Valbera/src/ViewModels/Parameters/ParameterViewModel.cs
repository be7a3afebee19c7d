using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Platform;
using Valbera.ViewModels.Shared;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels.Parameters {

    public partial class ParameterViewModel : ViewModelBase {
        /// <summary>
        /// Copies the display metadata once. Later changes to the parameter are not reflected in
        /// these plain properties.
        /// </summary>
        protected ParameterViewModel(AbstractParameter parameter) {
            this.Id = parameter.Id;
            this.Title = parameter.Title;
            this.Group = parameter.Group;
            // A help link is created when either a URL or a tooltip exists, so a link can carry a
            // tooltip but no URL. Clicking it then does nothing, because of the guard in
            // OpenHelpLink.
            if (!string.IsNullOrEmpty(parameter.HelpUrl) || !string.IsNullOrEmpty(parameter.HelpTooltip)) {
                this.HelpLink = new LinkViewModel(parameter.HelpTooltip, parameter.HelpUrl, 
                    ReactiveCommand.Create<string>(OpenHelpLink));
            }
            this.Required = parameter.Required;
            this.DefaultValue = parameter.DefaultValue;
            this.ShowHeader = parameter.ShowHeader;
            this.Order = parameter.Order;
        }

        private void OpenHelpLink(string url) {
            if (!string.IsNullOrEmpty(url)) {
                // The platform service is resolved from Splat at click time, not at construction.
                var platform = Locator.Current.GetService<IPlatformService>();
                platform.OpenWebpage(url);
            }
        }

        public string Id { get; set; }
        public string Title { get; set; }
        public string Group { get; set; }
        public LinkViewModel HelpLink { get; set; }

        public bool Required { get; set; }
        public string DefaultValue { get; set; }

        /// <summary>
        /// Controller controls whether this model item is actually bound to the UI or not.
        /// if FALSE then nothing is shown on the screen.
        /// </summary>
        [Reactive]
        public partial bool IsVisible { get; set; } = true;

        /// <summary>
        /// Text of the current validation failure, shown to the user.
        /// </summary>
        [Reactive]
        public partial string ValidationError { get; set; }

        /// <summary>
        /// Controller indicates that this parameter should be larger and given more space as they 
        /// are the primary parameter on the panel.
        /// </summary>
        public bool IsFullSized { get; set; }

        public bool ShowHeader { get; set; }

        public int Order { get; set; }

    }
}
