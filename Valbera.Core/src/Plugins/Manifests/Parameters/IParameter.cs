/*
 * Defines the contract for manifest parameters. Each parameter carries metadata: id, title, group,
 * help text and link, required and descriptor flags, a show-if expression, a default value and an
 * order. Its methods reset it against a ParameterModel, file types and file count, copy values to
 * and from the model, produce a descriptor and yield validation errors. IParameterFactory builds a
 * parameter from an XElement and an order value.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Valbera.Integration;

namespace Valbera.Core.Plugins.Manifests.Parameters;

/// <summary>
///     Represents any parameter keyword.
/// </summary>
public interface IParameter
{
    string Id { get; set; }
    string Title { get; set; }
    string Group { get; set; }
    string HelpTooltip { get; set; }
    string HelpUrl { get; set; }
    bool Required { get; set; }
    bool Descriptor { get; set; }
    string ShowIfExpression { get; set; }
    bool ShowHeader { get; set; }
    string DefaultValue { get; set; }
    int Order { get; set; }
    bool IsMultiplier { get; set; }

    void Reset(ParameterModel model, string[] fileTypes, int fileCount);
    void WriteValues(ParameterModel model);
    void ReadValues(ParameterModel model);
    string GetDescriptor();
    IEnumerable<ValidationError> Validate();
}

/// <summary>
///     Base of every parameter factory.
/// </summary>
public interface IParameterFactory
{
    IParameter Create(XElement xElement, int order);
}
