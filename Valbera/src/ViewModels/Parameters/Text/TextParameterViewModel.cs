/*
 * View model for a text parameter. Display options are copied once from the parameter at
 * construction, while Value, Choices and HasChoices are reactive, so both controller updates and
 * user edits raise change notifications.
 */
using System.Collections.ObjectModel;
using Valbera.Core.Plugins.Manifests.Parameters.Text;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Text {
    public partial class TextParameterViewModel : ParameterViewModel {
        public TextParameterViewModel(TextParameter parameter) : base(parameter) {
            this.IsMultiline = parameter.IsMultiline;
            this.IsPassword = parameter.IsPassword;
            this.Prefix = parameter.Prefix;
            this.Suffix = parameter.Suffix;
            this.MaxLength = parameter.MaxLength;
        }

        [Reactive]
        public partial string Value { get; set; }

        [Reactive]
        public partial ObservableCollection<string> Choices { get; set; }

        [Reactive]
        public partial bool HasChoices { get; set; }

        public bool IsPassword { get; set; }

        /// <summary>
        /// Copied from the parameter as it is; nothing in this class checks Value against it.
        /// </summary>
        public int MaxLength { get; set; }

        public bool IsMultiline { get; set; }

        public string Suffix { get; set; }

        public string Prefix { get; set; }
    }
}
