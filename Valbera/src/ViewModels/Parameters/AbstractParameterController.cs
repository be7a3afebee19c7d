/*
 * Base for controllers that pair a plugin parameter with its view model and keep the two in step
 * both ways. The constructor subscribes to the view model's PropertyChanged and passes each change
 * to the subclass's OnModelPropertyChanged. The subclass can then report the change outward
 * through OnValueChanged and the ValueChanged event. Reset and ReadValues first update the
 * parameter from a ParameterModel, then call the subclass's SyncModel to copy the parameter's
 * state back onto the view model.
 */
using System;
using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Integration;
using Valbera.ViewModels;

namespace Valbera.ViewModels.Parameters {
    using System.Diagnostics;

    [DebuggerDisplay("{Id}")]
    public abstract class AbstractParameterController<TParameter, TViewModel> : IParameterController
        where TParameter : IParameter
        where TViewModel : ParameterViewModel {

        /// <summary>
        /// Null when no parameter was passed in, rather than throwing.
        /// </summary>
        public string Id => Parameter?.Id;

        protected TParameter Parameter { get; }
        protected TViewModel Model { get; }

        protected AbstractParameterController(TParameter parameter, TViewModel model) {
            Parameter = parameter;
            Model = model;
            // Every property change on the view model reaches the subclass by property name,
            // including changes made by SyncModel itself.
            Model.PropertyChanged += (s, e) => {
                OnModelPropertyChanged(e.PropertyName);
            };
        }

        ParameterViewModel IParameterController.Model => Model;

        IParameter IParameterController.Parameter => Parameter;

        public abstract void OnModelPropertyChanged(string property);

        protected void OnValueChanged(object value, ParameterModel model = null) {
            var args = new ValueChangedEventArgs(Parameter.Id, value, model);
            ValueChanged?.Invoke(this, args);
        }

        public event ValueChangedEventHandler ValueChanged;

        /// <summary>
        /// Called to reset the parameter to its default value based on file type and count.
        /// </summary>
        public virtual void Reset(ParameterModel model, string[] fileTypes, int fileCount, Func<string, bool> predicate) {
            // The parameter must be updated before SyncModel runs, because SyncModel reads the
            // parameter's new state into the view model.
            Parameter.Reset(model, fileTypes, fileCount);
            SyncModel();
        }

        /// <summary>
        /// Called to read the parameter value from the model.
        /// </summary>
        public virtual void ReadValues(ParameterModel model, Func<string, bool> predicate) {
            // Same order as Reset: the parameter takes the stored values first, then the view
            // model is refreshed from it.
            Parameter.ReadValues(model);
            SyncModel();
        }

        internal abstract void SyncModel();

    }
    
    public class ValueChangedEventArgs : EventArgs {
        public string ParameterId { get; }
        public object Value { get; }
        public ParameterModel Model { get;  }

        public ValueChangedEventArgs(string parameterId, object value, ParameterModel model = null) {
            ParameterId = parameterId;
            Value = value;
            Model = model;
        }

    }
}
