/*
 * Represents one recipe command with its parameter values and converts it to and from a Step XML
 * element. When read from XML, parameter values are strings or nested dictionaries; when written,
 * XElement and ParameterModel values are also accepted. GetParameterModel merges the step's values
 * with caller-supplied defaults through IParameter objects. Clone and the With methods make
 * changed copies that share the Parameters dictionary.
 */
using System.Xml.Linq;
using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.Utils;

namespace Valbera.Core.Recipes;

public class RecipeStep : IRecipeStep
{
    public string Command { get; set; }
    public string Subcommand { get; set; }
    public string SkillId { get; set; }
    public bool IsSelected { get; set; }
    public bool HideNotice { get; set; }
    public bool HideHelp { get; set; }
    public string Category { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Help { get; set; }
    public string ToFileType { get; set; }
    public Dictionary<string, object> Parameters { get; set; }

    /// <summary>
    /// Command, Subcommand, SkillId, the texts and the Hide flags come from the Command child
    /// element, while IsSelected is read as an attribute of the step element itself. A missing
    /// Parameters element gives an empty dictionary.
    /// </summary>
    public static RecipeStep FromXml(XElement xStep)
    {
        // Without a Command child, the title, texts and Hide flags are read from the step
        // element's own attributes, while Command, Subcommand and SkillId stay null.
        var xCommandElement = xStep.Element("Command") ?? xStep;
        var step = new RecipeStep
        {
            Command = xStep.Element("Command")?.Value,
            Subcommand = xStep.Element("Command")?.Attribute("Subcommand")?.Value,
            SkillId = xStep.Element("Command")?.Attribute("SkillId")?.Value,
            Parameters = ReadParameterXml(xStep.Element("Parameters")?.Elements()),
            IsSelected = xStep.AttributeValueOrDefault("IsSelected", false),
            Title = xCommandElement.AttributeValueOrDefault<string>("Title"),
            Description = xCommandElement.AttributeValueOrDefault<string>("Description"),
            Help = xCommandElement.AttributeValueOrDefault<string>("Help"),
            HideHelp = xCommandElement.AttributeValueOrDefault("HideHelp", false),
            HideNotice = xCommandElement.AttributeValueOrDefault("HideNotice", false),
        };
        return step;
    }

    /// <summary>
    /// Writes only non-empty strings and true flags, so FromXml restores the omitted ones as null
    /// or false; IsSelected, Category and ToFileType are not written.
    /// </summary>
    internal static XElement ToXml(RecipeStep step)
    {
        var xCommand = new XElement("Command", step.Command);
        if (!String.IsNullOrEmpty(step.SkillId))
        {
            xCommand.SetAttributeValue("SkillId", step.SkillId);
        }
        if (!String.IsNullOrEmpty(step.Subcommand))
        {
            xCommand.SetAttributeValue("Subcommand", step.Subcommand);
        }
        if (!String.IsNullOrEmpty(step.Title))
        {
            xCommand.SetAttributeValue("Title", step.Title);
        }
        if (!String.IsNullOrEmpty(step.Description))
        {
            xCommand.SetAttributeValue("Description", step.Description);
        }
        if (!String.IsNullOrEmpty(step.Help))
        {
            xCommand.SetAttributeValue("Help", step.Help);
        }
        if (step.HideHelp)
        {
            xCommand.SetAttributeValue("HideHelp", true);
        }
        if (step.HideNotice)
        {
            xCommand.SetAttributeValue("HideNotice", true);
        }
        return new XElement("Step",
            xCommand,
            new XElement("Parameters",
                WriteParameterXml(step.Parameters))
        );
    }

    /// <summary>
    /// Sources are merged in order, the step's own values first and then each non-null defaults
    /// dictionary, and a key already in the model is never replaced, so the earliest source wins.
    /// For keys with no matching parameter, Parameters {Quality: high} and defaults {Quality: low,
    /// Size: 10} give Quality high and Size 10.
    /// </summary>
    public ParameterModel GetParameterModel(List<IParameter> parameters, params Dictionary<string, object>[] defaults)
    {
        var parameterModel = new ParameterModel();
        if (Parameters != null)
        {
            _WriteModel(parameterModel, parameters, Parameters);
        }
        foreach (var d in defaults)
        {
            if (d != null)
            {
                _WriteModel(parameterModel, parameters, d);
            }
        }
        return parameterModel;
    }

    private void _WriteModel(ParameterModel parameterModel, List<IParameter> parameters, Dictionary<string, object> defaults)
    {
        var defaultsModel = new ParameterModel(defaults);
        foreach (var kvp in defaults)
        {
            // A key is handed to an IParameter only when exactly one Id matches it
            // case-insensitively; no match, or several Ids differing only in case, falls through
            // to copying the raw value.
            var q = parameters.Count(e => (e.Id.ToLower() == kvp.Key.ToLower()));
            if (q == 1)
            {
                var p = parameters.FirstOrDefault(e => e.Id.ToLower() == kvp.Key.ToLower());
                if (p != null)
                {
                    // ReadValues runs before the presence check, so the parameter object takes
                    // each source's values in turn even when the model keeps an earlier one.
                    p.ReadValues(defaultsModel);
                    if (parameterModel.Dictionary.ContainsKey(p.Id))
                    {
                        continue;
                    }
                    p.WriteValues(parameterModel);
                    continue;
                }
            }
            // An unmatched key is copied as-is, and again only if it is not already present.
            if (!parameterModel.Dictionary.ContainsKey(kvp.Key))
            {
                parameterModel.Dictionary[kvp.Key] = kvp.Value;
            }
        }
    }

    /// <summary>
    /// Each element's local name becomes a key; an element with children becomes a nested
    /// dictionary, otherwise its text becomes a string, so
    /// &lt;Size&gt;10&lt;/Size&gt;&lt;Crop&gt;&lt;Left&gt;5&lt;/Left&gt;&lt;/Crop&gt; gives {Size:
    /// "10", Crop: {Left: "5"}}. A repeated name keeps the last value, and null input yields an
    /// empty dictionary.
    /// </summary>
    internal static Dictionary<string, object> ReadParameterXml(IEnumerable<XElement> xParameters)
    {
        var d = new Dictionary<string, object>();
        if (xParameters == null)
        {
            return d;
        }
        foreach (var xe in xParameters)
        {
            var key = xe.Name.LocalName;
            if (xe.Elements().Any())
            {
                d[key] = ReadParameterXml(xe.Elements()); // Recurse the nested value
            }
            else
            {
                d[key] = xe.Value.FixLonelyLf(); // Scalar
            }
        }
        return d;
    }

    /// <summary>
    /// Runs lazily as the caller enumerates it. An XElement value is emitted under its own name
    /// rather than the key; dictionaries and ParameterModels recurse; other values go through
    /// ToString, with null giving an empty element.
    /// </summary>
    internal static IEnumerable<XElement> WriteParameterXml(Dictionary<string, object> parameters)
    {
        foreach (var kvp in parameters)
        {
            if (kvp.Value is XElement x)
            {
                yield return x;
            }
            else if (kvp.Value is Dictionary<string, object> xpc)
            {
                yield return new XElement(kvp.Key, WriteParameterXml(xpc));
            }
            else if (kvp.Value is ParameterModel xpm)
            {
                yield return new XElement(kvp.Key, WriteParameterXml(xpm.Dictionary));
            }
            else
            {
                yield return new XElement(kvp.Key, kvp.Value?.ToString());
            }
        }
    }

    /// <summary>
    /// A shallow copy: Parameters is the same dictionary instance, so editing entries on the copy
    /// changes the original too.
    /// </summary>
    public RecipeStep Clone()
    {
        return new RecipeStep
        {
            Command = Command,
            Subcommand = Subcommand,
            SkillId = SkillId,
            Parameters = Parameters,
            Category = Category,
            ToFileType = ToFileType,
            IsSelected = IsSelected,
            HideHelp = HideHelp,
            HideNotice = HideNotice,
            Title = Title,
            Description = Description,
            Help = Help,
        };
    }

    /// <summary>
    /// Returns a changed copy and leaves this step as it was, apart from the shared Parameters.
    /// </summary>
    public RecipeStep WithSkillId(string skillId)
    {
        var step = Clone();
        step.SkillId = skillId;
        return step;
    }

    public RecipeStep WithCategory(string category)
    {
        var step = Clone();
        step.Category = category;
        return step;
    }
}
