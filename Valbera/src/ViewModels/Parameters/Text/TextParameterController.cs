/*
 * Keeps a text parameter and its view model in step. SyncModel copies the choices and the value
 * from the parameter to the view model, and edits to the view model's Value are written back to
 * the parameter and raised as ValueChanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Valbera.Core.Plugins.Manifests.Parameters.Text;
using Valbera.Integration;

namespace Valbera.ViewModels.Parameters.Text {
    public class TextParameterController : AbstractParameterController<TextParameter, TextParameterViewModel> {
        public TextParameterController(TextParameter parameter) : base(parameter,
            new TextParameterViewModel(parameter)) {
        }

        internal override void SyncModel() {
            // Update choices if defined in parameter
            string[] choices = Parameter.Choices;
            // With no choices, Choices and HasChoices keep whatever they already held.
            if (choices != null && choices.Length > 0) {
                // Ensure current value is included in choices
                IEnumerable<string> choicesList;
                // A current value outside the list is placed first. For example, choices ["a","b"]
                // with value "c" give ["c","a","b"], while an empty value leaves the list as it
                // is.
                if (string.IsNullOrEmpty(Parameter.Value) || choices.Contains(Parameter.Value)) {
                    choicesList = choices;
                } else {
                    choicesList = choices.Prepend(Parameter.Value);
                }

                // The collection is replaced only when its contents differ, so an unchanged list
                // keeps the same instance bound in the UI.
                if (Model.Choices == null || !Model.Choices.SequenceEqual(choicesList)) {
                    Model.Choices = new ObservableCollection<string>(choicesList);
                }

                Model.HasChoices = true;
            }

            // Setting Value here can raise PropertyChanged and so reach OnModelPropertyChanged,
            // which writes the same value back and raises ValueChanged.
            Model.Value = Parameter.Value;
        }

        public override void OnModelPropertyChanged(string property) {
            if (property == nameof(TextParameterViewModel.Value)) {
                Parameter.Value = Model.Value;
                OnValueChanged(Parameter.Value);
            }
        }
    }
}
