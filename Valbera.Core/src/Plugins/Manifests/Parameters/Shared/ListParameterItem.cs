/*
 * Describes one choice in a list parameter, with the Id used for storage and matching, a title and
 * subtitle, a help tooltip, an associated model and a visibility expression.
 */
using Valbera.Integration;

namespace Valbera.Core.Plugins.Manifests.Parameters.Shared
{
    /// <inheritdoc />
    public class ListParameterItem : IListParameterItem
    {
        /// <inheritdoc />
        public string Id { get; set; }

        /// <inheritdoc />
        public string Title { get; set; }

        /// <inheritdoc />
        public string Subtitle { get; set; }

        /// <inheritdoc />
        public string HelpTooltip { get; set; }

        /// <inheritdoc />
        public ParameterModel Model { get; set; }

        /// <inheritdoc />
        public string ShowIfExpression { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Returns the Id, which ListParameter.ToString passes through for the selected item.
            return Id.ToString();
        }
    }
}
