/*
 * Expands a plugin manifest XML tree in place. Prepare first splices in external include
 * documents, then substitutes shared resource blocks, then replaces every Macro element with the
 * skill elements it generates. After that it either flattens Accepts filters into explicit file
 * type lists or resolves Through references. Running includes and resources first means Resource
 * references and Macro elements brought in by those steps are still found by the later scans.
 * Convert macros join a Produces filter with optional weight sets to emit one skill per weight
 * entry, each with a composed Id, a narrowed Accepts filter and placeholders filled from the
 * target file type.
 */
using Valbera.Core.Plugins.Manifests.AcceptFilters;
using Valbera.Integration.Meta;
using Valbera.Integration.Utils;
using Valbera.Utils;
using System.Xml.Linq;

namespace Valbera.Core.Plugins.Manifests;

public static class ManifestUtils
{
    /// <summary>
    /// Key for weight entries; because the source list is an array, record equality compares it by
    /// reference, so two keys with equal but separate arrays differ unless both are null.
    /// </summary>
    private record struct ConvertWeightKey(string[]? FromFileTypeIds, string ToFileTypeId);

    /// <summary>
    /// One planned convert skill: optional source types, target type, optional weight and skill Id,
    /// and the index of the weight set that produced it (-1 for the default entry).
    /// </summary>
    private readonly record struct ConvertWeight(string[]? FromFileTypeIds, string ToFileTypeId, int? Weight, string? SkillId, int SetIndex)
    {
        /// <summary>
        /// An explicit SkillId wins; otherwise source part + "To" + capitalised target, e.g. no
        /// sources and target "png" gives "To" followed by FirstCharToUpper("png").
        /// </summary>
        public string? SkillIdSuffix => SkillId ?? (From() + "To" + ToFileTypeId.FirstCharToUpper());

        /// <summary>
        /// No sources gives an empty part, one source gives it with dots removed and capitalised,
        /// and several sources give "$" plus the set index, which keeps Ids from different sets
        /// apart.
        /// </summary>
        private string From()
        {
            if (FromFileTypeIds == null || FromFileTypeIds.Length == 0) return "";
            if (FromFileTypeIds.Length == 1) return FromFileTypeIds[0].Replace(".","").FirstCharToUpper();
            return "$" + SetIndex;
        }
    };

    /// <summary>
    /// Removes selected target types from a convert macro's accept filter: for targets in its
    /// Produces set, the negated Accepts filter is ANDed into the generated skill's Accepts.
    /// </summary>
    internal class ExcludeFilter
    {
        public XElement XNotAccepts { get; }
        private readonly HashSet<String> _produces;

        private ExcludeFilter(HashSet<string> produces, XElement xNotAccepts)
        {
            _produces = produces;
            XNotAccepts = xNotAccepts;
        }

        /// <summary>
        /// True when the target file type appears in this filter's Produces set.
        /// </summary>
        public bool Exclude(string produces)
        {
            return _produces.Contains(produces);
        }

        /// <summary>
        /// Needs exactly one Produces and one Accepts child, since Single throws otherwise; the
        /// Accepts children are ORed, then negated.
        /// </summary>
        internal static ExcludeFilter Parse(XElement xExclude, string manifestId, IThroughResolver producesResolver)
        {
            var produces = AcceptFilterFactory.GetAcceptedFileTypes(xExclude.Elements("Produces").Single().Elements(), manifestId, producesResolver);
            var xNotAccepts = AcceptNot(AcceptOr(xExclude.Elements("Accepts").Single().Elements().ToArray()));

            return new ExcludeFilter(produces, xNotAccepts);
        }
    }

    /// <summary>
    /// The three steps mutate xManifest in place and must run in this order. Resolvers are only
    /// demanded when the manifest actually needs them.
    /// </summary>
    public static void Prepare(XElement xManifest, IThroughResolver? producesResolver = null, IThroughResolver? acceptsResolver = null, bool flattenAccepts = false, IManifestIncludeResolver? manifestIncludeResolver = null)
    {
        ProcessIncludes(xManifest, manifestIncludeResolver);
        ProcessResources(xManifest);
        ProcessMacros(xManifest, producesResolver, acceptsResolver, flattenAccepts);
    }

    /// <summary>
    /// Each Include is replaced by the root children of every document the resolver returns; its
    /// text is the lookup key.
    /// </summary>
    private static void ProcessIncludes(XElement xManifest, IManifestIncludeResolver? resolver)
    {
        // The snapshot via ToArray allows replacing nodes while looping. Includes that arrive
        // inside included documents are not in the snapshot and stay unexpanded.
        foreach (var xInclude in xManifest.Descendants("Include").ToArray())
        {
            // Checked inside the loop, so a missing resolver is only an error when an Include
            // exists.
            if (resolver == null) throw new Exception("Missing IManifestIncludeResolver");

            var resolved = resolver.Resolve(xInclude.Value);
            if (resolved != null && resolved.Any())
            {
                var xElements = resolved.Select(XDocument.Parse).SelectMany(e => e.Root!.Elements());
                xInclude.ReplaceWith(xElements);
            }
            else
            {
                // A null or empty resolution is treated as an error rather than silently dropping
                // the Include.
                throw new Exception("Empty include '" + xInclude.Value + "'.");
            }
        }
    }

    /// <summary>
    /// Moves the top-level Resources block out of the manifest, then replaces each Resource
    /// reference with the children of the definition whose Id matches.
    /// </summary>
    private static void ProcessResources(XElement xManifest)
    {
        var xResources = xManifest.Element("Resources");
        // Removing the block first keeps the definitions themselves from matching the
        // Descendants("Resource") search below.
        xResources?.Remove();
        if (xResources != null)
        {
            foreach (var xResource in xResources.Elements("Resource").ToList())
            {
                var id = xResource.AttributeValueOrDefault("Id", (string?)null, (string? x) => x);
                // A reference is matched by Id, or by Identifier when Id is missing; a reference
                // with neither makes AttributeValueOrThrow throw. A definition without Id matches
                // nothing.
                foreach (var xMatchedResource in xManifest.Descendants("Resource").Where(e => (e.AttributeValueOrDefault("Id", (string?)null, (string? x) => x) ?? e.AttributeValueOrThrow<string>("Identifier")).Equals(id)).ToList())
                {
                    // The definition's children still belong to it, so LINQ to XML inserts copies
                    // and each reference gets its own.
                    xMatchedResource.ReplaceWith(xResource.Elements());
                }
            }

            // Any reference left over has no definition. The check only runs when a Resources
            // block exists.
            if (xManifest.Descendants("Resource").Any())
            {
                throw new Exception("Unmatched resources in manifest.");
            }
        }
    }

    /// <summary>
    /// Expands every Macro, then post-processes accept filters: flattening when requested,
    /// otherwise Through resolution when an accepts resolver is given.
    /// </summary>
    private static void ProcessMacros(XElement xManifest, IThroughResolver? producesResolver, IThroughResolver? acceptsResolver, bool flattenAccepts)
    {
        var idManifest = xManifest.Attribute("Id")?.Value;
        foreach (var xMacro in xManifest.Descendants("Macro").ToArray())
        {
            var xResult = ProcessMacro(xMacro, idManifest, acceptsResolver, producesResolver);
            xMacro.ReplaceWith(xResult);
        }

        if (flattenAccepts)
        {
            if (acceptsResolver == null)
            {
                throw new Exception("Missing accepts resolver. Unable to flatten accepts.");
            }

            foreach (var xAccepts in xManifest.Descendants("Accepts").ToList())
            {
                var list = xAccepts.Elements().ToList();
                // An Accepts holding exactly one Anything element is left as is; every other
                // Accepts becomes a single FileType with sorted, semicolon-joined ids, e.g. png
                // and gif give "gif;png".
                if (list.Count != 1 || list[0].Name != "Anything")
                {
                    var acceptsFileTypes = AcceptFilterFactory.GetAcceptedFileTypes(list, idManifest, acceptsResolver).OrderBy(e => e).ToArray();
                    xAccepts.ReplaceAll(new XElement("FileType", string.Join(";", acceptsFileTypes)));
                }
            }
        }
        else if (acceptsResolver != null)
        {
            // Each Through becomes a FileType listing what the resolver returns for its FileTypeId
            // and Category, with Category defaulting to "Convert".
            foreach (var xThrough in xManifest.Descendants("Through").ToList())
            {
                var fileTypeId = xThrough.AttributeValueOrThrow<string>("FileTypeId");
                var fileTypeCategory = xThrough.AttributeValueOrDefault("Category", "Convert", e => e);
                var accepts = acceptsResolver.Resolve(fileTypeId, fileTypeCategory);
                var xFileType = XElement.Parse("<FileType>" + string.Join(";", accepts.ToArray()) + "</FileType>");
                xThrough.ReplaceWith(xFileType);
            }
        }
    }

    private static IEnumerable<XElement> ProcessMacro(XElement xMacro, string? manifestId, IThroughResolver? acceptsResolver, IThroughResolver? producesResolver)
    {
        // Type is lowercased, so matching is case-insensitive; a missing Type reaches the default
        // branch and throws.
        var idMacro = xMacro.Attribute("Type")?.Value.ToLower();
        switch (idMacro)
        {
            case "convert":
                return ProcessConvertMacro(xMacro, manifestId, producesResolver);
            case "transform":
                return ProcessTransformMacro(xMacro, manifestId, acceptsResolver, producesResolver);
            case "sequence":
                return ProcessSequenceMacro(xMacro);
            case "setattribute":
                return ProcessSetAttributeMacro(xMacro);
            case "synonyms":
                return ProcessSynonymsMacro(xMacro);
            default:
                throw new Exception("Macro type " + idMacro + " not found.");
        }
    }

    /// <summary>
    /// Ignores the macro's contents and emits one rename skill per synonym of every known file type
    /// that has synonyms.
    /// </summary>
    private static IEnumerable<XElement> ProcessSynonymsMacro(XElement xMacro)
    {
        var synonyms = FileTypes.List.Value.Values.Where(e => e.SynonymFileTypeIds != null && e.SynonymFileTypeIds.Any());
        foreach (var fileType in synonyms)
        {
            foreach (var ext in fileType.SynonymFileTypeIds!)
            {
                // Weight int.MaxValue together with a copy-mode RenameSkill action; the Id joins
                // "Rename", the capitalised type id, "To" and the capitalised synonym.
                yield return XElement.Parse($@"
 <AssemblySkill Id=""Rename{fileType.Id.FirstCharToUpper()}To{ext.FirstCharToUpper()}"" Category=""Convert"" Produces=""{ext}"">
    <Accepts>
        <FileType>{fileType.Id}</FileType>
    </Accepts>
    <Commands Weight=""{int.MaxValue}"">
        <ConvertPattern Extension=""{ext}"" />
    </Commands>
    <Action Type=""Valbera.Plugin.Core.RenameSkill"" Model.Method=""copy"" Model.Extension=""{ext}"" />
</AssemblySkill>
");
            }
        }
    }

    /// <summary>
    /// Copies each child of the macro and sets the named attribute to Value on the copy; the
    /// macro's own children are left untouched.
    /// </summary>
    private static IEnumerable<XElement> ProcessSetAttributeMacro(XElement xMacro)
    {
        var attrib = xMacro.Attribute("Attribute")!.Value;
        var val = xMacro.Attribute("Value")!.Value;
        var elements = xMacro.Elements();
        foreach (var element in elements)
        {
            var xResultElement = new XElement(element);
            var value = val;

            if (attrib == "ShowIf")
            {
                var existingVal = xResultElement.Attribute("ShowIf")?.Value;
                if (existingVal != null)
                {
                    // Both values lose their first and last characters and are joined with &&
                    // inside new braces, e.g. Value "{a}" and existing "{b}" give "{a&&b}". Each
                    // value needs at least two characters.
                    value = $"{{{val[1..(val.Length - 1)]}&&{existingVal[1..(existingVal.Length - 1)]}}}";
                }
            }

            xResultElement.SetAttributeValue(attrib, value);

            yield return xResultElement;
        }
    }

    /// <summary>
    /// Builds one SequenceSkill from a step list such as "pdf;docx;txt": it accepts pdf, produces
    /// txt, and runs "convert to docx" and then "convert to txt".
    /// </summary>
    private static IEnumerable<XElement> ProcessSequenceMacro(XElement xMacro)
    {
        var id = xMacro.AttributeValueOrThrow<string>("Id");
        var xCardinality = xMacro.AttributeValueOrDefault("Cardinality", "1:1", e => e);
        var xCategory = xMacro.AttributeValueOrDefault("Category", "Convert", e => e);
        var xWeight = ParseWeight(xMacro.AttributeValueOrDefault("Weight", "0", e => e));

        // Split on ';' or ',' without trimming or removing empty entries, so spaces and empty
        // steps are kept as written.
        var steps = xMacro.Value.Split([';', ',']);
        // Three is the minimum, meaning a source, at least one intermediate and a target.
        if (steps.Length < 3) throw new Exception("Sequence needs to be at least 3 steps.");
        var fromExt = steps.First();
        var toExt = steps.Last();
        // Only the first step may be a "#" tag, which becomes a Tag accept filter with the "#"
        // stripped.
        if (steps.Skip(1).Any(IsTag)) throw new NotSupportedException("Tags are only supported as the first step of a sequence.");

        var xSkill = new XElement("SequenceSkill",
            new XAttribute("Id", id),
            new XAttribute("Cardinality", xCardinality),
            new XAttribute("Category", xCategory),
            new XAttribute("Weight", xWeight),
            new XAttribute("Produces", toExt),
            new XElement("Accepts", ToXAcceptFilter(fromExt)),
            new XElement("Commands", new XElement("ConvertPattern", new XAttribute("Extension", toExt))),
            new XElement("Sequence", steps.Skip(1).Select(ToXCommand))
        );

        return [xSkill];

        static bool IsTag(string step) => step.StartsWith("#");

        static XElement ToXAcceptFilter(string s) => !IsTag(s) ? new XElement("FileType", s) : new XElement("Tag", s[1..]);

        static XElement ToXCommand(string s) => new XElement("Command", "convert to " + s);
    }
    /// <summary>
    /// Starts with one default entry per produced type and lets each Weights/Set element override
    /// or add entries with weight, skill Id and source list.
    /// </summary>
    private static IDictionary<ConvertWeightKey, ConvertWeight> GetConvertWeights(HashSet<string> macroProduces, XElement xMacro)
    {
        var setWeights = new Dictionary<ConvertWeightKey, ConvertWeight>();
        foreach (var produces in macroProduces)
        {
            // A default entry has no sources, weight or Id and set index -1; it produces a generic
            // "Convert To<type>" style skill.
            setWeights[new ConvertWeightKey(null, produces)] = new ConvertWeight(null, produces, null, null, -1);
        }

        var xWeights = xMacro.Element("Weights")?.Elements("Set");
        var fileTypesArray = macroProduces.ToArray();
        var setIndex = 0;

        if (xWeights != null)
        {
            foreach (var xSetWeight in xWeights)
            {
                var xsWeight = xSetWeight.AttributeValueOrDefault("Weight", (string?)null, x => x);
                // Sets without a Weight attribute are skipped entirely and do not advance
                // setIndex.
                if (xsWeight != null)
                {
                    var weight = ParseWeight(xsWeight);
                    var skillId = xSetWeight.AttributeValueOrDefault("SkillId", (string?)null, x => x);

                    var xsProduces = xSetWeight.AttributeValueOrDefault("Produces", (string?)null, x => x);
                    var xsAccepts = xSetWeight.AttributeValueOrDefault("Accepts", (string?)null, x => x);

                    var xProduces = xSetWeight.Elements("Produces").FirstOrDefault()?.Elements().ToArray();
                    // Targets come from a Produces child element or else a Produces attribute,
                    // limited to the macro's own targets; if neither is given, or the attribute is
                    // "*", all targets apply.
                    var producesFileTypes = fileTypesArray;
                    if (xProduces != null && xProduces.Any())
                    {
                        producesFileTypes = AcceptFilterFactory.GetAcceptedFileTypes(xProduces).Where(macroProduces.Contains).ToArray();
                    }
                    else if (!string.IsNullOrEmpty(xsProduces) && xsProduces != "*")
                    {
                        producesFileTypes = xsProduces.Split([';', ',']).Select(e => e.Trim()).Where(macroProduces.Contains).ToArray();
                    }
                    producesFileTypes = producesFileTypes?.OrderBy(e => e).ToArray();

                    var xAccepts = xSetWeight.Elements("Accepts").FirstOrDefault()?.Elements().ToArray();
                    string[]? acceptsFileTypes = null;
                    // Sources from an Accepts child or attribute; if neither is given, or the
                    // attribute is "*", the list stays null, meaning the set applies to any
                    // source.
                    if (xAccepts != null && xAccepts.Any())
                    {
                        acceptsFileTypes = AcceptFilterFactory.GetAcceptedFileTypes(xAccepts).ToArray();
                    }
                    else if (!string.IsNullOrEmpty(xsAccepts) && xsAccepts != "*")
                    {
                        acceptsFileTypes = xsAccepts.Split([';', ',']).Select(e => e.Trim()).ToArray();
                    }
                    // Sorting both lists makes the SequenceEqual match below independent of the
                    // order the ids were written in.
                    acceptsFileTypes = acceptsFileTypes?.OrderBy(e => e).ToArray();

                    foreach (var fileType in producesFileTypes!)
                    {
                        // Arrays compare by reference in the key, so an earlier entry with the
                        // same target and an equal source list is found by hand here; the default
                        // key, with null ToFileTypeId, means none was found.
                        var key = setWeights.Keys.FirstOrDefault(k => k.ToFileTypeId == fileType && k.FromFileTypeIds != null && acceptsFileTypes != null && k.FromFileTypeIds.SequenceEqual(acceptsFileTypes));
                        if (key.ToFileTypeId == null) key = new ConvertWeightKey(acceptsFileTypes, fileType);
                        // With null sources the new key equals the default (null, type) key, so
                        // the set overwrites the default entry; with sources it adds a separate
                        // entry or overwrites one from an earlier set.
                        setWeights[key] = new ConvertWeight(acceptsFileTypes, fileType, weight, skillId, setIndex);
                    }

                    setIndex++;
                }
            }
        }

        return setWeights;
    }

    /// <summary>
    /// For each type found by both filters of AcceptsAndProduces, emits a copy of the skill that
    /// accepts and produces that same type.
    /// </summary>
    private static IEnumerable<XElement> ProcessTransformMacro(XElement xMacro, string? manifestId, IThroughResolver? producesResolver, IThroughResolver? acceptsResolver)
    {
        var xAcceptsAndProduces = xMacro.Elements("AcceptsAndProduces").Single().Elements();
        // Takes the first AssemblySkill, else the first SequenceSkill; First throws when neither
        // exists.
        var xSkill = xMacro.Elements("AssemblySkill").FirstOrDefault() ?? xMacro.Elements("SequenceSkill").First();

        var skillId = xSkill.Attribute("Id")?.Value ?? "Convert";
        var acceptsFileTypes = AcceptFilterFactory.GetAcceptedFileTypes(xAcceptsAndProduces, manifestId, acceptsResolver);
        var producesFileTypes = AcceptFilterFactory.GetAcceptedFileTypes(xAcceptsAndProduces, manifestId, producesResolver);

        var assemblyElements = acceptsFileTypes.Intersect(producesFileTypes).Select(fileType =>
        {
            var xResult = new XElement(xSkill);
            xResult.SetAttributeValue("Produces", fileType);
            if (xResult.Attribute("Category") == null)
            {
                xResult.SetAttributeValue("Category", "Transform");
            }

            if (xResult.Attribute("Cardinality") == null)
            {
                xResult.SetAttributeValue("Cardinality", "1:1");
            }

            // Id is the template Id (default "Convert") plus the capitalised type.
            var idConvert = skillId + fileType.FirstCharToUpper();
            xResult.SetAttributeValue("Id", idConvert);

            if (xResult.Element("Accepts") == null)
            {
                xResult.Add(new XElement("Accepts"));
            }
            var xAccepts = xResult.Element("Accepts")!;
            xAccepts.RemoveNodes();
            // Accepts is reset to that one type, so each generated transform keeps the file type
            // unchanged.
            xAccepts.Add(new XElement("FileType", fileType));

            ReplaceStrings(FileTypes.Get(fileType), xResult);

            return xResult;
        }).Where(e => e != null);

        return assemblyElements;
    }

    /// <summary>
    /// Expands the skill template into one skill per entry from GetConvertWeights, tailoring Id,
    /// weight, commands, parameters, related items and Accepts to each target type.
    /// </summary>
    private static IEnumerable<XElement> ProcessConvertMacro(XElement xMacro, string? manifestId, IThroughResolver? producesResolver)
    {
        var excludeFilters = xMacro
            .Elements("Exclude")
            .Select(e => ExcludeFilter.Parse(e, manifestId, producesResolver))
            .ToArray();
        var xMacroProduces = xMacro.Elements("Produces").FirstOrDefault()
            ?? throw new Exception("Missing <Produces>.");
        var xMacroProducesElements = xMacroProduces.Elements();
        // Template precedence is AssemblySkill, then SequenceSkill, then OptionsSkill.
        var xSkill = xMacro.Elements("AssemblySkill").FirstOrDefault()
            ?? xMacro.Elements("SequenceSkill").FirstOrDefault()
            ?? xMacro.Elements("OptionsSkill").FirstOrDefault()
            ?? throw new Exception("Missing <AssemblySkill> or <SequenceSkill> or <OptionsSkill>.");

        var skillId = xSkill.Attribute("Id")?.Value ?? "Convert";
        // Targets listed here may also accept their own type; all others exclude it from their
        // accepts.
        var acceptsOwnType = (xMacro.Attribute("AcceptsOwnType")?.Value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
        // Types named by Through elements in Produces are excluded from every generated skill's
        // accepts.
        var removeAccepts = xMacroProduces.Descendants("Through").Select(e => e.Attribute("FileTypeId")?.Value).Where(e => e != null).ToArray();

        var assemblyElements = GetConvertWeights(AcceptFilterFactory.GetAcceptedFileTypes(xMacroProducesElements, manifestId, producesResolver), xMacro)
            .Values.Select(setWeight =>
            {
                var toFileTypeId = setWeight.ToFileTypeId;

                // A set whose single source equals its target yields null, which the final Where
                // drops.
                if (setWeight.FromFileTypeIds is { Length: 1 } && toFileTypeId == setWeight.FromFileTypeIds[0]) return null!;

                var fileType = FileTypes.Get(toFileTypeId);
                var xResult = new XElement(xSkill);
                xResult.SetAttributeValue("Produces", toFileTypeId);
                if (xResult.Attribute("Category") == null)
                {
                    xResult.SetAttributeValue("Category", "Convert");
                }

                if (xResult.Attribute("Cardinality") == null)
                {
                    xResult.SetAttributeValue("Cardinality", "1:1");
                }

                var idPrefix = skillId;
                if (skillId is not null and (not "Convert"))
                {
                    // Avoids a doubled "To": template "ConvertTo" with suffix "ToPng" gives
                    // "ConvertToPng" rather than "ConvertToToPng".
                    if (skillId.EndsWith("To") && setWeight.SkillIdSuffix != null && setWeight.SkillIdSuffix.StartsWith("To"))
                    {
                        idPrefix = skillId[0..(skillId.Length - 2)];
                    }
                }

                var idConvert = idPrefix + setWeight.SkillIdSuffix;
                xResult.SetAttributeValue("Id", idConvert);

                // Weight is written only for entries from a weight set; default entries keep
                // whatever the template carries.
                if (setWeight.Weight != null)
                {
                    xResult.SetAttributeValue("Weight", setWeight.Weight.Value);
                }

                var xEditor = xResult.Element("Action");
                xEditor?.SetAttributeValue("Model.Extension", toFileTypeId);

                var xCommands = xResult.Element("Commands");
                if (xCommands == null)
                {
                    xCommands = new XElement("Commands");
                    xResult.Add(xCommands);
                }

                // A ConvertPattern for the target is added unless the template already has one
                // with that Extension.
                if (!xCommands.Elements().Any(e => e.Name == "ConvertPattern" && e.Attribute("Extension")?.Value == toFileTypeId))
                {
                    xCommands.Add(new XElement("ConvertPattern", new XAttribute("Extension", toFileTypeId)));
                }

                // Parameters with a Produces filter are kept, with the filter stripped, when it
                // covers the target, and removed otherwise; parameters without Produces stay
                // unchanged.
                var xParameters = xResult.Element("Parameters")?.Elements().ToList();
                if (xParameters != null)
                {
                    foreach (var xParameter in xParameters)
                    {
                        var xParameterProduces = xParameter.Element("Produces")?.Elements();
                        if (xParameterProduces != null)
                        {
                            var group = AcceptFilterFactory.GetAcceptedFileTypes(xParameterProduces, manifestId);
                            if (group.Contains(toFileTypeId))
                            {
                                xParameter.Element("Produces")?.Remove();
                            }
                            else
                            {
                                xParameter.Remove();
                            }
                        }
                    }
                }

                if (xResult.Element("Accepts") == null)
                {
                    xResult.Add(new XElement("Accepts"));
                }
                var xAccepts = xResult.Element("Accepts")!;
                var acceptElements = xAccepts.Elements().ToList();
                if (acceptElements != null)
                {
                    // The template's accept children are ORed; an empty Accepts makes AcceptOr
                    // throw on First.
                    var excludingSelf = ManifestUtils.AcceptOr(acceptElements.ToArray());
                    // Result is And(template accepts, Not(Or(Through types plus the target unless
                    // AcceptsOwnType lists it))).
                    var excluding = new XElement("And", excludingSelf,
                        new XElement("Not", new XElement("Or", removeAccepts.Union(acceptsOwnType.Contains(toFileTypeId) ? [] : [toFileTypeId]).Distinct().Select(e => new XElement("FileType", e)))));
                    var excludeElements = excludeFilters
                        .Where(e => e.Exclude(toFileTypeId))
                        .Select(e => e.XNotAccepts)
                        .ToArray();

                    // Exclude filters whose Produces covers this target add their negated Accepts
                    // as further AND terms.
                    if (excludeElements.Any())
                    {
                        excluding = ManifestUtils.AcceptAnd(excludeElements.Union([excluding]).ToArray());
                    }

                    // A set with a source list narrows Accepts to one FileType holding those ids
                    // joined by ";".
                    if (setWeight.FromFileTypeIds != null)
                    {
                        var xResultAccepts = XElement.Parse("<FileType>" + string.Join(";", setWeight.FromFileTypeIds) + "</FileType>");
                        excluding = ManifestUtils.AcceptAnd(excluding, xResultAccepts);
                    }

                    xResult.Element("Accepts")?.ReplaceNodes(excluding);
                }

                // Related items are filtered against the target the same way as Parameters.
                var xRelated = xResult.Element("Related")?.Elements().ToList();
                if (xRelated != null)
                {
                    foreach (var xRelatedElement in xRelated)
                    {
                        var xRelatedElementProduces = xRelatedElement.Element("Produces")?.Elements().ToList();
                        if (xRelatedElementProduces != null)
                        {
                            var group = AcceptFilterFactory.GetAcceptedFileTypes(xRelatedElementProduces, manifestId);
                            if (group.Contains(toFileTypeId))
                            {
                                xRelatedElement.Element("Produces")?.Remove();
                            }
                            else
                            {
                                xRelatedElement.Remove();
                            }
                        }
                    }
                }

                // Fills the %produces% family of placeholders in all attributes and text of the
                // finished skill.
                ReplaceStrings(fileType, xResult);

                return xResult;
            }).Where(e => e != null);

        return assemblyElements;
    }

    private static void ReplaceStrings(FileType? fileType, IEnumerable<XElement> xElements)
    {
        ReplaceStrings(fileType, xElements.ToArray());
    }

    /// <summary>
    /// Case variants pick the form: lower-case names give the raw extension or id, a capitalised
    /// name gives FirstCharToUpper, and all capitals give ToUpper; null input returns null.
    /// </summary>
    private static string? ReplaceStrings(FileType? fileType, string? input)
    {
        if (input == null) return null;
        input = input.Replace("%produces%", fileType.Extension);
        input = input.Replace("%Produces%", fileType.Extension.FirstCharToUpper());
        input = input.Replace("%PRODUCES%", fileType.Extension.ToUpper());
        input = input.Replace("%produces-id%", fileType.Id);
        input = input.Replace("%Produces-id%", fileType.Id.FirstCharToUpper());
        input = input.Replace("%PRODUCES-ID%", fileType.Id.ToUpper());
        input = input.Replace("%convert+to+produces%", "convert+to+" + fileType.Extension);
        return input;
    }

    /// <summary>
    /// Walks each element recursively, rewriting attribute values and text with the placeholder
    /// substitution.
    /// </summary>
    private static void ReplaceStrings(FileType? fileType, params XElement[] xElements)
    {
        if (xElements == null) return;
        if (!xElements.Any()) return;

        foreach (var xElement in xElements)
        {
            if (xElement == null) return;
            foreach (var xAttribute in xElement.Attributes())
            {
                xAttribute.SetValue(ReplaceStrings(fileType, xAttribute.Value));
            }

            // Only an element whose sole node is text has that text rewritten; with mixed content,
            // only the child elements are visited and loose text stays as written.
            if (xElement.Nodes().Count() == 1 && xElement.Nodes().First() is XText)
            {
                var xText = xElement.Nodes().First() as XText;
                xText!.Value = ReplaceStrings(fileType, xText.Value);
            }
            else
            {
                foreach (var xNode in xElement.Nodes())
                {
                    if (xNode is XElement xNodeElement)
                    {
                        ReplaceStrings(fileType, xNodeElement);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Two or more filters are wrapped as copies in Or; a single one is returned as a copy; an
    /// empty array throws on First.
    /// </summary>
    private static XElement AcceptOr(params XElement[] xNodes)
    {
        if (xNodes.Count() > 1)
        {
            return new XElement("Or", xNodes.Select(e => new XElement(e)));
        }
        else
        {
            return new XElement(xNodes.First());
        }
    }

    /// <summary>
    /// Same shape as AcceptOr, using And.
    /// </summary>
    private static XElement AcceptAnd(params XElement[] xNodes)
    {
        if (xNodes.Count() > 1)
        {
            return new XElement("And", xNodes.Select(e => new XElement(e)));
        }
        else
        {
            return new XElement(xNodes.First());
        }
    }

    private static XElement AcceptNot(XElement xNode)
    {
        return new XElement("Not", xNode);
    }

    /// <summary>
    /// Null or "" gives 0, "$max$" gives int.MaxValue and "$min$" gives int.MinValue; any other
    /// text goes to int.Parse, which throws on non-numeric input.
    /// </summary>
    public static int ParseWeight(string? weight)
    {
        if (weight == null) return 0;

        return weight == "" ? 0 : weight == "$max$" ? int.MaxValue : weight == "$min$" ? int.MinValue : int.Parse(weight);
    }
}
