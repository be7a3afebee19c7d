using Valbera.Integration;

namespace Valbera.Core.Plugins.Manifests.Parameters.Shared;

/// <summary>
///     Just used by clients, they see the current option displayed with just that item. E.g. Mo.RadioButtonGroup
/// </summary>
public interface IListParameterItem
{
    /// <summary>
    /// Every member is read-only, so clients can display an item but cannot change it.
    /// </summary>
    string Id { get; }
    string Title { get; }
    string Subtitle { get; }
    string HelpTooltip { get; }
    ParameterModel Model { get; }
    string ShowIfExpression { get; }
}
