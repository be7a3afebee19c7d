/*
 * Turns one parameter element of a manifest into an AbstractParameter. A switch on the lower-cased
 * element name builds the kind with its own attributes, and then the attributes every kind shares
 * are set on it. Struct elements recurse through Create for their children, and the list kinds
 * read their entries through Items. Attr, Bool and Number are the lookups every attribute goes
 * through, and the order given by the caller is stored as is.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Valbera.Core.Plugins.Manifests.Parameters.Alignment;
using Valbera.Core.Plugins.Manifests.Parameters.Check;
using Valbera.Core.Plugins.Manifests.Parameters.Color;
using Valbera.Core.Plugins.Manifests.Parameters.Crop;
using Valbera.Core.Plugins.Manifests.Parameters.DateTime;
using Valbera.Core.Plugins.Manifests.Parameters.File;
using Valbera.Core.Plugins.Manifests.Parameters.Font;
using Valbera.Core.Plugins.Manifests.Parameters.Hidden;
using Valbera.Core.Plugins.Manifests.Parameters.ImageResize;
using Valbera.Core.Plugins.Manifests.Parameters.NotImplemented;
using Valbera.Core.Plugins.Manifests.Parameters.Number;
using Valbera.Core.Plugins.Manifests.Parameters.Options;
using Valbera.Core.Plugins.Manifests.Parameters.Select;
using Valbera.Core.Plugins.Manifests.Parameters.Shared;
using Valbera.Core.Plugins.Manifests.Parameters.Slider;
using Valbera.Core.Plugins.Manifests.Parameters.Struct;
using Valbera.Core.Plugins.Manifests.Parameters.Text;
using Valbera.Integration;

namespace Valbera.Core.Plugins.Manifests.Parameters;

/// <summary>
///     Builds a parameter from its manifest element. The element name (any case) picks the kind; an
///     unknown name gives a NotImplementedParameter.
/// </summary>
public class ParameterFactory : IParameterFactory
{
    public IParameter Create(XElement xElement, int order)
    {
        // Names are compared after ToLowerInvariant, so "TextBox" matches "textbox". For text, a
        // Choices attribute split on ';' wins over a Choices element; MaxLength is read as a
        // double and then cast, so "12.7" gives 12. Attribute aliases are tried in the listed
        // order: a slider with both Step and Increment takes Step, while a number takes Increment.
        // A struct's children are its child elements whose names do not start with "Struct.",
        // numbered from 0 by their position among those, so Order restarts inside each struct.
        AbstractParameter parameter = xElement.Name.LocalName.ToLowerInvariant() switch
        {
            "text" or "textbox" => new TextParameter
            {
                IsMultiline = Bool(xElement, "IsMultiline"),
                IsPassword = Bool(xElement, "IsPassword"),
                Prefix = Attr(xElement, "Prefix"),
                Suffix = Attr(xElement, "Suffix"),
                MaxLength = (int)Number(xElement, 0, "MaxLength"),
                Choices = Attr(xElement, "Choices")?.Split(';', StringSplitOptions.RemoveEmptyEntries)
                          ?? xElement.Element("Choices")?.Elements().Select(e => e.Value.Trim()).ToArray()
            },
            "check" or "checkbox" => new CheckParameter(),
            "number" => new NumberParameter
            {
                Minimum = Number(xElement, 0, "Minimum", "Min"),
                Maximum = Number(xElement, double.MaxValue, "Maximum", "Max"),
                Increment = Number(xElement, 1, "Increment", "Incr", "Step"),
                Prefix = Attr(xElement, "Prefix"),
                Suffix = Attr(xElement, "Suffix")
            },
            "slider" => new SliderParameter
            {
                Minimum = Number(xElement, 0, "Minimum", "Min"),
                Maximum = Number(xElement, 100, "Maximum", "Max"),
                Step = Number(xElement, 1, "Step", "Increment", "Incr"),
                MinimumLabel = Attr(xElement, "MinimumLabel"),
                MaximumLabel = Attr(xElement, "MaximumLabel"),
                ToolTipFormat = Attr(xElement, "ToolTipFormat")
            },
            "options" or "radio" => new OptionsParameter { Items = Items(xElement) },
            "select" => new SelectParameter { Items = Items(xElement) },
            "color" => new ColorParameter { ToolTip = Attr(xElement, "ToolTip") },
            "font" => new FontParameter(),
            "alignment" => new AlignmentParameter { ShowMarginEditors = Bool(xElement, "ShowMarginEditors") },
            "imageresize" or "resize" => new ResizeParameter(),
            "crop" => new CropParameter(),
            "datetime" => new DateTimeParameter { IsNullable = Bool(xElement, "IsNullable") },
            "file" => new FileParameter
            {
                DialogTitle = Attr(xElement, "DialogTitle"),
                DialogFilter = Attr(xElement, "DialogFilter"),
                IsDirectory = Bool(xElement, "IsDirectory")
            },
            "hidden" => new HiddenParameter(),
            "struct" => new StructParameter
            {
                Children = xElement.Elements()
                    .Where(e => !e.Name.LocalName.StartsWith("Struct.", StringComparison.Ordinal))
                    .Select((e, i) => Create(e, i))
                    .ToArray()
            },
            _ => new NotImplementedParameter()
        };

        // Shared attributes are set after the kind is built. Id wins over Identifier when both are
        // present, and either Required or IsRequired set to true makes the parameter required.
        parameter.Id = Attr(xElement, "Id", "Identifier");
        parameter.Title = Attr(xElement, "Title");
        parameter.Group = Attr(xElement, "Group");
        parameter.HelpTooltip = Attr(xElement, "HelpTooltip", "HelpText");
        parameter.HelpUrl = Attr(xElement, "HelpUrl");
        parameter.Required = Bool(xElement, "Required") || Bool(xElement, "IsRequired");
        parameter.Descriptor = Bool(xElement, "Descriptor");
        parameter.ShowIfExpression = ShowIf(xElement);
        // ShowHeader stays true unless the attribute is present and parses as false; an unparsable
        // value such as "no" keeps the header.
        parameter.ShowHeader = Attr(xElement, "ShowHeader") is not { } showHeader || !bool.TryParse(showHeader, out var show) || show;
        parameter.DefaultValue = Attr(xElement, "DefaultValue");
        parameter.IsMultiplier = Bool(xElement, "IsMultiplier");
        parameter.Order = order;

        return parameter;
    }

    /// <summary>
    /// The items of a list parameter: Items/* elements with Id, Title, Subtitle, HelpTooltip and
    /// ShowIf; their "Model.X" attributes become the item's model.
    /// </summary>
    private static IListParameterItem[] Items(XElement xElement)
    {
        // A missing Items element gives an empty array, and every child of Items becomes an item
        // whatever its name. The title falls back to the id, and Model.Size="10" puts Size = "10"
        // into the item's model.
        return (xElement.Element("Items")?.Elements() ?? [])
            .Select(e => (IListParameterItem)new ListParameterItem
            {
                Id = Attr(e, "Id", "Identifier"),
                Title = Attr(e, "Title") ?? Attr(e, "Id", "Identifier"),
                Subtitle = Attr(e, "Subtitle"),
                HelpTooltip = Attr(e, "HelpTooltip", "HelpText"),
                ShowIfExpression = ShowIf(e),
                Model = new ParameterModel(e.Attributes()
                    .Where(a => a.Name.LocalName.StartsWith("Model."))
                    .ToDictionary(a => a.Name.LocalName.Substring(6), a => (object)a.Value))
            })
            .ToArray();
    }

    private static string ShowIf(XElement xElement)
    {
        // Example: ShowIf="{InputCount > 1}" is stored as "InputCount > 1"; a value that is not an
        // expression is kept exactly as written.
        var showIf = Attr(xElement, "ShowIf");
        // The braces around an expression are cut off, as for the manifest's help texts.
        return showIf == null || !ExpressionEvaluator.IsExpression(showIf) ? showIf : showIf.Trim()[1..^1];
    }

    private static string Attr(XElement xElement, params string[] names)
    {
        // Returns the value of the first listed attribute that exists, or null when none does; an
        // empty attribute value still counts as present.
        return names.Select(n => xElement.Attribute(n)?.Value).FirstOrDefault(v => v != null);
    }

    private static bool Bool(XElement xElement, string name)
    {
        // Only text that bool.TryParse accepts as true, in any case, gives true; a missing or
        // unparsable attribute gives false.
        return bool.TryParse(Attr(xElement, name), out var value) && value;
    }

    private static double Number(XElement xElement, double defaultValue, params string[] names)
    {
        // Parsed with the invariant culture and NumberStyles.Float, so "1.5" reads as 1.5, while
        // "1,5" or a missing attribute gives the default.
        return double.TryParse(Attr(xElement, names), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
    }
}
