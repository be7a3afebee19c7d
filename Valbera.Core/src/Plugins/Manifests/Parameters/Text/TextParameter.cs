/*
 * Holds one free-text parameter value and moves it between this object and the ParameterModel
 * dictionary, keyed by Id. Reset prefers a value already stored in the model and otherwise falls
 * back to the default. WriteValues and ReadValues copy the value out and back, and Validate
 * reports at most one error.
 */
using System;
using System.Collections.Generic;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.Text
{
    /// <inheritdoc />
    public class TextParameter : AbstractParameter
    {
        public string Value { get; set; }

        /// <summary>
        /// Suggested values, offered beside the free text.
        /// </summary>
        public string[] Choices { get; set; }

        public bool IsMultiline { get; set; }

        public bool IsPassword { get; set; }

        public string Prefix { get; set; }

        public string Suffix { get; set; }

        public int MaxLength { get; set; }

        /// <inheritdoc />
        public override void Reset(ParameterModel model, string[] fileTypes, int fileCount)
        {
            if (model.Dictionary.ContainsKey(Id))
            {
                ReadValues(model);
                return;
            }

            // With no stored entry and no DefaultValue, Value is set to null instead of keeping an
            // earlier value.
            Value = DefaultValue != null ? GetDefaultValue<string>(model, fileTypes, fileCount) : null;
        }

        /// <inheritdoc />
        public override void WriteValues(ParameterModel model)
        {
            model.Dictionary.AddOrUpdate(Id, Value);
        }

        /// <inheritdoc />
        public override void ReadValues(ParameterModel model)
        {
            // Convert.ToString turns any stored object into text; a missing key leaves Value as it
            // was.
            if (model.Dictionary.ContainsKey(Id))
                Value = Convert.ToString(model.Dictionary[Id]);
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            // Required is checked first, so an empty required value gives only that error. A
            // MaxLength of zero or less means no limit; with MaxLength 5, "abcdef" gives the
            // length error.
            if (Required && string.IsNullOrEmpty(Value))
                yield return new ValidationError { ErrorText = $"'{Title}' is required.", Parameter = this };
            else if (MaxLength > 0 && Value != null && Value.Length > MaxLength)
                yield return new ValidationError { ErrorText = $"'{Title}' is longer than {MaxLength} characters.", Parameter = this };
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Value;
        }
    }
}
