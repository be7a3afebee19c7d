/*
 * Holds a single selection from Items, identified by the item's Id. WriteValues stores only the
 * selected Id under the parameter's Id and skips the write when nothing is selected. ReadValues
 * and Reset map a stored or default Id back to an item with a case-insensitive lookup that falls
 * back to the first item. Validation fails only for a Required parameter with no selected Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Valbera.Integration;

namespace Valbera.Core.Plugins.Manifests.Parameters.Shared
{
    /// <inheritdoc />
    public class ListParameter<TItems> : AbstractParameter
        where TItems : class, IListParameterItem
    {
        /// <summary>
        /// All display items
        /// </summary>
        public IEnumerable<TItems> Items { get; set; }

        /// <summary>
        /// The selected value
        /// </summary>
        public TItems Value { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            return Value.ToString();
        }

        /// <inheritdoc />
        public override string GetDescriptor()
        {
            // Returns the selected item's title, or null when nothing is selected.
            return Value?.Title;
        }

        /// <inheritdoc />
        public override void Reset(ParameterModel model, string[] fileTypes, int fileCount)
        {
            if (model.Dictionary.ContainsKey(Id))
            {
                ReadValues(model);
                return;
            }

            Value = _GetItem(GetDefaultValue<string>(model, fileTypes, fileCount));
        }

        /// <inheritdoc />
        public override void WriteValues(ParameterModel model)
        {
            // Nothing is written without a selection, so an existing stored entry is left in
            // place.
            if (Value != null)
                model.Dictionary[Id] = Value.Id;
        }

        /// <inheritdoc />
        public override void ReadValues(ParameterModel model)
        {
            if (model.Dictionary.ContainsKey(Id))
                Value = _GetItem(Convert.ToString(model.Dictionary[Id]));
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            return Validate(Value?.Id);
        }

        /// <inheritdoc />
        public IEnumerable<ValidationError> Validate(string value)
        {
            if (!Required || !string.IsNullOrEmpty(value))
                yield break;
            else
                yield return new ValidationError
                {
                    ErrorText = $"'{Title}' is required.",
                    Parameter = this
                };
        }

        private TItems _GetItem(string id)
        {
            if (Items != null)
            {
                // Ids are compared after ToLower, so "Red" matches "red"; a null id matches an
                // item whose Id is also null.
                var val = Items.FirstOrDefault(i => i.Id?.ToLower() == id?.ToLower());
                
                // If value not found, return the first item in the list
                if (val == null)
                    val = Items.FirstOrDefault();

                return val;
            }

            // Without Items the selection becomes null, since TItems is constrained to a class.
            return default(TItems);
        }
    }
}
