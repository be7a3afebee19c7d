/*
 * Nests the values of its child parameters in their own ParameterModel, stored under the struct's
 * id. Reset, read, write, validation and descriptor calls are forwarded to every child in order,
 * and GetStructModel is the one place that finds the nested model in the parent.
 */
using System.Collections.Generic;
using System.Linq;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.Struct
{
    /// <summary>
    /// A group of parameters whose values are kept together in one nested model under the struct's
    /// id.
    /// </summary>
    public class StructParameter : AbstractParameter
    {
        public IParameter[] Children { get; set; } = [];

        /// <summary>
        /// The nested model stored under this id, or null when there is none.
        /// </summary>
        public ParameterModel GetStructModel(ParameterModel model)
        {
            if (!model.Dictionary.TryGetValue(Id, out var stored))
                return null;

            // Accepts a ParameterModel or a plain Dictionary<string, object>, which is wrapped;
            // any other stored value counts as no nested model.
            return stored switch
            {
                ParameterModel structModel => structModel,
                Dictionary<string, object> dictionary => new ParameterModel(dictionary),
                _ => null
            };
        }

        /// <inheritdoc />
        public override void Reset(ParameterModel model, string[] fileTypes, int fileCount)
        {
            // With no nested model, the children reset against a fresh empty model that is not
            // stored, so each one falls back to its default.
            var structModel = GetStructModel(model) ?? new ParameterModel();
            foreach (var child in Children)
                child.Reset(structModel, fileTypes, fileCount);
        }

        /// <inheritdoc />
        public override void WriteValues(ParameterModel model)
        {
            // A new model is built on every write and replaces the stored one, so any keys that no
            // child writes are dropped.
            var structModel = new ParameterModel();
            foreach (var child in Children)
                child.WriteValues(structModel);

            model.Dictionary.AddOrUpdate(Id, structModel);
        }

        /// <inheritdoc />
        public override void ReadValues(ParameterModel model)
        {
            var structModel = GetStructModel(model);
            if (structModel == null)
                return;

            foreach (var child in Children)
                child.ReadValues(structModel);
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            return Children.SelectMany(e => e.Validate());
        }

        /// <inheritdoc />
        public override string GetDescriptor()
        {
            // Only children marked Descriptor count. Empty or null descriptors, such as an
            // unchecked check box's, are skipped before the rest are joined with ", ".
            return string.Join(", ", Children.Where(e => e.Descriptor).Select(e => e.GetDescriptor()).Where(e => !string.IsNullOrEmpty(e)));
        }
    }
}
