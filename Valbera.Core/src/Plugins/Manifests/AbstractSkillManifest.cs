/*
 * Builds a skill's configuration from its XML definition and answers questions about it: the
 * commands it matches, the file types it accepts and produces, its cardinality and its parameters.
 * The constructor stores the fallback values first and then hands the XML to LoadConfig, which
 * reads attributes and child elements into the properties and private flags. Most later queries,
 * such as GetCommandMatch, GetParameters, GetProduces and AcceptsFileType, read only what
 * LoadConfig left behind. A static GetCardinality combines the per-step cardinalities of a recipe.
 * Derived classes supply GetSkill to create the runnable skill.
 */
using Valbera.Core.Plugins.Manifests.AcceptFilters;
using Valbera.Core.Plugins.Manifests.Commands;
using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Core.Properties;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Valbera.Core.Plugins.Manifests
{
    /// <summary>
    /// Represents the skill's configuration.
    /// </summary>
    [DebuggerDisplay("{FullId}")]
    public abstract class AbstractSkillManifest
    {
        /// <summary>
        /// Fallbacks that LoadConfig uses when the XML omits the matching attribute, so they must
        /// be set before it runs.
        /// </summary>
        private readonly string _defaultRequireClientVersion;
        private readonly string _defaultManifestCategory;
        private readonly int _defaultManifestWeight;
        private readonly bool _defaultIsPriced;
        /// <summary>
        /// Raw children of the Parameters element; they are kept unparsed, and GetParameters builds
        /// IParameter objects from them on each call.
        /// </summary>
        private XElement[] xParameters;
        /// <summary>
        /// True only when some parameter element has Id "Cardinality"; it lets the instance
        /// GetCardinality read a per-run value.
        /// </summary>
        private bool _hasCardinalityParameter;
        private bool _isCloudSkill;
        private bool _isAi;
        protected bool _isPriced;
        /// <summary>
        /// Nullable so that GetPlatform can tell a skill that was never loaded from one that has a
        /// platform.
        /// </summary>
        private Platform? _platform;
        private readonly Platform? _defaultPlatform;

        /// <summary>
        /// Creates the skill object.
        /// </summary>
        public abstract Task<AbstractSkill> GetSkill(CancellationToken ct, IProgress<int> progress = null);

        /// <summary>
        /// Creates default manifest
        /// </summary>
        /// <param name="defaultManifestWeight">Used when the XML does not configure a weight.</param>
        protected AbstractSkillManifest(XElement xmlDefinition, string pluginId, string pluginVersion, int defaultManifestWeight, string defaultManifestCategory, string defaultRequireClientVersion, Platform defaultPlatform, bool defaultIsPriced, Blueprint blueprint)
        {
            // The defaults are stored before LoadConfig because it reads them as fallbacks.
            this._defaultRequireClientVersion = defaultRequireClientVersion;
            this._defaultManifestCategory = defaultManifestCategory;
            this._defaultManifestWeight = defaultManifestWeight;
            this._defaultPlatform = defaultPlatform;
            this._defaultIsPriced = defaultIsPriced;
            this.Blueprint = blueprint;
            PluginId = pluginId;
            PluginVersion = pluginVersion;
            // Help and Notices must exist before LoadConfig, which only appends to them.
            Help = new();
            Notices = new();
            ParameterDefaults = new Dictionary<string, object>();

            // With null XML, LoadConfig does not run, so Accepts, CommandMatchProducers and
            // Related stay null and Id is unset.
            if (xmlDefinition != null)
                LoadConfig(xmlDefinition);
        }

        public Blueprint Blueprint { get; set; }

        public string Id { get; set; }
        /// <summary>
        /// For example, plugin "Img" and id "Resize" give "Img.Resize".
        /// </summary>
        public string FullId => PluginId + "." + Id;
        public string PluginId { get; set; }
        public string PluginPath { get; set; }
        public string Title { get; set; }
        public string Verb { get; set; }
        public string Description { get; set; }
        public string PluginVersion { get; set; }

        public string RequireClientVersion { get; set; }

        public string Url { get; set; }

        public string Category { get; set; }
        public string Icon { get; set; }

        public int DefaultCommandWeight { get; set; }

        public int? ConcurrentJobs { get; set; }

        public string FallbackSkillId { get; set; }
        public string FallbackOnException { get; set; }
        public bool FallbackToAlternative { get; set; }

        public List<IAcceptFilter> Accepts { get; set; }

        public string Produces { get; set; }

        public List<AbstractCommandMatchProducer> CommandMatchProducers { get; set; }

        public IReadOnlyList<XElement> ParameterElements => xParameters ?? [];

        public Dictionary<string, object> ParameterDefaults { get; set; }

        public Cardinality DefaultCardinality { get; set; }

        /// <summary>
        /// Uses the run's "Cardinality" value only when the manifest declares that parameter and
        /// the model holds it; otherwise it falls back to the value read from the XML, which is
        /// "1:1" when the attribute is absent.
        /// </summary>
        public virtual Cardinality GetCardinality(ParameterModel model)
        {
            if (_hasCardinalityParameter && model.Dictionary.ContainsKey("Cardinality"))
                return Cardinality.Parse(model.Dictionary["Cardinality"] as string);

            return DefaultCardinality;
        }

        /// <summary>
        /// The default output file path template.
        /// </summary>
        public string DefaultPathTemplate { get; set; }

        public List<ConditionalText> Help { get; set; }
        public List<ConditionalText> Notices { get; set; }
        public bool ShowAdvancedOutput { get; set; }
        public bool IsLazyPreview { get; set; }
        public bool IsLlmGenerated { get; set; }
        public bool IsOptions { get; set; }
        public bool DisablePreview { get; set; }
        public List<SkillReference> Related { get; set; }

        /// <summary>
        /// Reads scalar attributes first, then help and notices, then filters, commands, parameters
        /// and related skills; Id is the only attribute whose absence throws.
        /// </summary>
        public virtual void LoadConfig(XElement xmlDefinition)
        {
            Id                      = xmlDefinition.AttributeValueOrThrow<string>("Id");
            DefaultCardinality      = Cardinality.Parse(xmlDefinition.AttributeValueOrDefault("Cardinality", "1:1"));
            FallbackSkillId         = xmlDefinition.AttributeValueOrDefault("Fallback", (string)null)?.Trim();
            FallbackToAlternative   = xmlDefinition.AttributeValueOrDefault("FallbackToAlternative", false);
            FallbackOnException     = xmlDefinition.AttributeValueOrDefault("FallbackOnException", (string)null);
            ShowAdvancedOutput      = xmlDefinition.AttributeValueOrDefault("ShowAdvancedOutput", false);
            Description             = xmlDefinition.AttributeValueOrDefault("Description", (string)null, null, true)?.Trim().NullIfWhiteSpace();
            IsLazyPreview           = xmlDefinition.AttributeValueOrDefault("IsLazyPreview", false);
            IsLlmGenerated          = xmlDefinition.AttributeValueOrDefault("IsLlmGenerated", false);
            DisablePreview          = xmlDefinition.AttributeValueOrDefault("DisablePreview", false);
            
            // Only the first non-empty HelpText or Help attribute is used, and it is stored with
            // no display condition.
            string helpAttrValue = xmlDefinition.Attributes("HelpText").Union(xmlDefinition.Attributes("Help")).Select(e => e.Value).FirstOrDefault(e => !string.IsNullOrEmpty(e));
            if (helpAttrValue != null)
                Help.Add(new(helpAttrValue, null));

            // Each Help or HelpText element becomes its own entry; text that is empty or only
            // whitespace after trimming is skipped.
            foreach (var element in xmlDefinition.Elements("HelpText").Union(xmlDefinition.Elements("Help")))
            {
                string helpValue = element.Value?.Trim().NullIfWhiteSpace();
                if (helpValue != null)
                {
                    string showIf = element.AttributeValueOrDefault("ShowIf", (string)null);
                    // A ShowIf that is not an expression is dropped, so the entry always shows; an
                    // expression of length 7 keeps the 5 characters between its first and last.
                    showIf = showIf == null || !ExpressionEvaluator.IsExpression(showIf) ? null : showIf.Substring(1, showIf.Length - 2); // Cut the expression border markers out

                    Help.Add(new(helpValue, showIf));
                }
            }

            // Notices follow the same rules as help elements, including the ShowIf trimming.
            foreach (var element in xmlDefinition.Elements("Notice"))
            {
                string helpValue = element.Value?.Trim().NullIfWhiteSpace();
                if (helpValue != null)
                {
                    string showIf = element.AttributeValueOrDefault("ShowIf", (string)null);
                    showIf = showIf == null || !ExpressionEvaluator.IsExpression(showIf) ? null : showIf.Substring(1, showIf.Length - 2); // Cut the expression border markers out

                    Notices.Add(new(helpValue, showIf));
                }
            }

            Url                     = xmlDefinition.AttributeValueOrDefault("Url", (string)null)?.Trim();
            DefaultPathTemplate     = xmlDefinition.AttributeValueOrDefault("PathTemplate", Resources.DefaultPathTemplate, null, true)?.Trim();
            _isCloudSkill            = xmlDefinition.AttributeValueOrDefault("IsCloudSkill", false);
            _isAi                   = xmlDefinition.AttributeValueOrDefault("IsAi", false);
            RequireClientVersion    = xmlDefinition.AttributeValueOrDefault("RequireClientVersion", _defaultRequireClientVersion);

            var platformStr = xmlDefinition.AttributeValueOrDefault("Platform", (string)null);
            // An empty or missing Platform attribute falls back to the constructor's default
            // platform.
            _platform = !string.IsNullOrEmpty(platformStr) ? PlatformConverter.Convert(platformStr) : _defaultPlatform;

            // Each child of Accepts becomes one filter; with no Accepts element the list is empty,
            // so AcceptsFileType returns false.
            Accepts         = xmlDefinition.Element("Accepts")?.Elements().Select(e => AcceptFilterFactory.Build(e, PluginId, null)).ToList() ?? new();
            Produces        = xmlDefinition.AttributeValueOrDefault("Produces", (string)null);
            Category        = xmlDefinition.AttributeValueOrDefault("Category", _defaultManifestCategory);
            Icon            = xmlDefinition.AttributeValueOrDefault("Icon", (string)null);
            _isPriced        = xmlDefinition.AttributeValueOrDefault("IsPriced", _defaultIsPriced);

            // Weight cascades: the Commands element's Weight, else the skill's Weight, else the
            // constructor default.
            int sharedWeight = ManifestUtils.ParseWeight(xmlDefinition.AttributeValueOrDefault("Weight", _defaultManifestWeight.ToString()));
            
            var xmlCommands = xmlDefinition.Element("Commands");
            if (xmlCommands != null)
            {
                DefaultCommandWeight = ManifestUtils.ParseWeight(xmlCommands.AttributeValueOrDefault("Weight", sharedWeight.ToString()));

                // A Subcommand on the Commands element takes precedence over one on the skill
                // element.
                var defaultSubcommand = xmlCommands.AttributeValueOrDefault("Subcommand", (string)null) ?? xmlDefinition.AttributeValueOrDefault("Subcommand", (string)null);

                // One XML command element may yield several producers. Build receives this
                // manifest before Title, Verb and the parameter elements are assigned below.
                CommandMatchProducers = xmlCommands.Elements().SelectMany(e => CommandMatchProducerFactory.Build(e, this, defaultSubcommand)).ToList();
            }
            else
            {
                CommandMatchProducers = new();
                DefaultCommandWeight = sharedWeight;
            }

            Title           = xmlDefinition.AttributeValueOrDefault("Title", (string)null);
            Verb = xmlDefinition.AttributeValueOrDefault("Verb", (string)null);

            // Children of every Parameters element are taken in order; that position becomes the
            // index GetParameters passes to the factory.
            xParameters = xmlDefinition.GetElements("Parameters.*").ToArray();
            _hasCardinalityParameter = xParameters.Any(e => e.Attribute("Id")?.Value == "Cardinality");
            // References without a Command are dropped, and the rest are sorted by Command text.
            Related = xmlDefinition.GetElements("Related.*").Select(BuildSkillReference).Where(e => e != null).OrderBy(e => e.Command).ToList();
            ConcurrentJobs = xmlDefinition.AttributeValueOrDefault<int?>("ConcurrentJobs");
        }

        /// <summary>
        /// A new factory is made per call and elements it returns null for are skipped, so the list
        /// can be shorter than ParameterElements.
        /// </summary>
        public List<IParameter> GetParameters()
        {
            if (xParameters == null)
                return new ();

            var pFactory = new ParameterFactory();
            return xParameters.Select((e, i) => pFactory.Create(e, i)).Where(e => e != null).ToList();
        }


        public event Action<string, string> SkillEvent;
        protected virtual void OnSkillEvent(string eventName, string data = "")
        {
            SkillEvent?.Invoke(eventName, data);
        }

        public CommandMatch GetCommandMatch(string command, Dictionary<string, object> commandMatchOptions)
        {
            // Generated matches from all producers are scanned in producer order, and the first
            // wins. Match must equal command exactly. Options match when either side is null;
            // otherwise SequenceEqual compares the dictionaries' key/value pairs in enumeration
            // order.
            return CommandMatchProducers.SelectMany(e => e.Generate()).FirstOrDefault(e => e.Match == command && (e.Options == null || commandMatchOptions == null || e.Options.SequenceEqual(commandMatchOptions)));
        }
        
        /// <summary>
        /// Gets the presentation match for viewer command generation.
        /// </summary>
        public CommandMatch GetPresentationMatch(Dictionary<string, object> commandMatchOptions)
        {
            // Same scan as GetCommandMatch, but it selects by the IsPresentation flag instead of
            // the command text.
            return CommandMatchProducers.SelectMany(e => e.Generate()).FirstOrDefault(e => e.IsPresentation && (e.Options == null || commandMatchOptions == null || e.Options.SequenceEqual(commandMatchOptions)));
        }

        public virtual bool GetIsCloudSkill()
        {
            return _isCloudSkill;
        }

        /// <summary>
        /// Returns true if this skill is categorized as an Export skill.
        /// </summary>
        public virtual bool GetIsExportSkill()
        {
            // Compares the Category value ignoring case, so "export" also counts.
            return string.Equals(Category, "Export", StringComparison.OrdinalIgnoreCase);
        }

        public virtual bool GetIsAi()
        {
            return _isAi;
        }
        
        public virtual bool GetIsPriced()
        {
            return _isPriced;
        }

        public virtual Platform GetPlatform()
        {
            // Only an unloaded manifest has a null platform; it then reports the enum's default
            // value.
            return _platform ?? default;
        }

        public string[] GetProduces(string[] inputFileTypes, ParameterModel model)
        {
            // "@" means the output keeps the input types, returned as given.
            if (Produces == "@")
            {
                return inputFileTypes;
            }

            // With a model, the order is: OutputFormat parameter, then the Produces attribute,
            // then Produces and Extension parameters. Without a model, the Produces attribute is
            // not consulted.
            if (model != null)
            {
                string produces = null;

                if (model.Dictionary.ContainsKey("OutputFormat"))
                {
                    produces = model.Dictionary["OutputFormat"].ToString();
                }
                else if (!string.IsNullOrEmpty(Produces))
                {
                    produces = Produces;
                }
                else if (model.Dictionary.ContainsKey("Produces"))
                {
                    produces = model.Dictionary["Produces"].ToString();
                }
                else if (model.Dictionary.ContainsKey("Extension"))
                {
                    produces = model.Dictionary["Extension"].ToString();
                }

                if (!string.IsNullOrEmpty(produces))
                    return produces.Split(';', '|');
            }

            // "*" stands for any type when nothing names an output.
            return new[] { "*" };
        }

        public virtual int? GetConcurrentJobs()
        {
            return ConcurrentJobs;
        }

        public SkillReference BuildSkillReference(XElement xElement)
        {
            var command = xElement.AttributeValueOrDefault("Command", (string)null);
            var showIf = xElement.AttributeValueOrDefault("ShowIf", (string)null, null, true);

            // A reference with no command cannot be invoked, so null is returned, and LoadConfig
            // filters it out.
            if (string.IsNullOrEmpty(command))
            {
                return null;
            }

            var result = new SkillReference
            {
                Command = command,
                ShowIfExpression = showIf == null || !ExpressionEvaluator.IsExpression(showIf) ? null : showIf.Substring(1, showIf.Length - 2), // Cut the expression border markers out
                Text = xElement.AttributeValueOrDefault("Text", (string)null),
            };

            return result;
        }

        public bool AcceptsFileType(string fileTypeId)
        {
            // True when any filter accepts the type.
            return Accepts.Any(e => e.Accepts(fileTypeId));
        }

        public static Cardinality GetCardinality(AbstractSkillManifest manifest, Recipes.Recipe recipe)
        {
            // A single-step recipe for an ordinary plugin takes its cardinality from that one
            // step's parameter values.
            if (recipe.RecipeSequence.Count() == 1  && manifest.PluginId != "Recipe")
            {
                    return manifest.GetCardinality(recipe.RecipeSequence.First().GetParameterModel(manifest.GetParameters()));
            }
            if (manifest.PluginId == "Recipe")
            {
                // A sequence manifest pairs each of its step manifests with the recipe step at the
                // same position.
                if(manifest is SequenceSkillManifest blueprint)
                {
                    if(recipe.RecipeSequence.Count() != blueprint.SequenceSteps.Count())
                    {
                        throw new ArgumentException("Number of blueprint steps doesn't match number of recipe steps.");
                    }
                    // Each step's cardinality uses its own parameters and defaults, and the
                    // results are folded left to right with Cardinality.Join, so three steps give
                    // Join(Join(a, b), c). If the zipped sequence is empty, Aggregate throws
                    // InvalidOperationException.
                    return blueprint.SequenceManifests.Value.Zip(recipe.RecipeSequence, (x, recipeStep) => x.Manifest.GetCardinality(recipeStep.GetParameterModel(x.Manifest.GetParameters(), x.Defaults))).Aggregate(Cardinality.Join);
                }
            }
            // Reached by multi-step recipes for ordinary plugins and by "Recipe" manifests that
            // are not sequence manifests.
            throw new NotImplementedException("GetCardinality:No cardinality for " + manifest?.FullId);
        }
    }
}
