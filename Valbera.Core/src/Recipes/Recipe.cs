/*
 * Builds, reads and writes recipes, which are an ordered list of command steps plus output
 * settings. A recipe comes from one command (FromCommand), from the skill steps of a sequence
 * manifest (FromSequence, ExpandRecipeSequence), or from XML through LoadXml, which the
 * constructors and Load call. SaveAsXml always writes the Sequence/Step form, and Equals compares
 * two recipes by that text. SaveAsScript turns the first step into a valberacli command line,
 * while Command and Subcommand report that step only when the recipe has exactly one step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Valbera.Core.Meta;
using Valbera.Core.Properties;
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration;
using Valbera.Utils;
using static Valbera.Utils.XmlUtils;

namespace Valbera.Core.Recipes
{
    public class Recipe : ICanGetRecipeVersion
    {
        /// <summary>
        /// Used to create a simple recipe from a single command.
        /// This can be returned if only a single command is needed for the operation.
        /// </summary>
        public static Recipe FromCommand(string command, string subcommand, Dictionary<string, object> parameters = null, string skillId = null)
        {
            // A single step means IsSimple is true, so Command and Subcommand return the values
            // given here; AddSequence and the default template are set because this path reads no
            // XML.
            return new Recipe
            {
                Verb = MetaHelper.Verb(command),
                OutputFileNameConflictStrategy = OutputFileNameConflictStrategies.AddSequence,
                OutputPathTemplate = Resources.DefaultPathTemplate,
                Sequence = new List<IRecipeStep> {
                    new RecipeStep { Command = command, Subcommand = subcommand, Parameters = parameters, SkillId = skillId }
                }
            };
        }

        public static Recipe FromSequence(SequenceSkillManifest sequenceManifest, string verb)
        {
            // Only SkillStep entries become steps, and other step kinds are dropped. SkillId takes
            // the first of SkillIds, or null when there are none. Output settings keep their
            // defaults, so callers copy them in the way ExpandRecipeSequence does.
            return new Recipe
            {
                Verb = verb,
                Sequence = sequenceManifest.SequenceSteps.OfType<SkillStep>().Select(e => new RecipeStep()
                {
                    Command = e.Command,
                    Subcommand = e.Subcommand,
                    SkillId = e.SkillIds.FirstOrDefault(),
                    Parameters = e.ParameterDefaults,
                    IsSelected = e.IsSelected,
                    HideNotice = e.HideNotice,
                    HideHelp = e.HideHelp,
                    Category = e.Category,
                    Title = e.Title,
                    Description = e.Description,
                    Help = e.Help,
                    ToFileType = e.ToFileType
                }).Cast<IRecipeStep>().ToList()
            };
        }

        public Recipe ExpandRecipeSequence(string alternativeFullId, AbstractSkillManifest manifest)
        {
            // Expansion applies only to a one-step recipe whose manifest is a sequence; otherwise
            // null tells the caller to keep this recipe as it is.
            if (RecipeSequence.Count != 1 || manifest is not SequenceSkillManifest sequenceManifest)
                return null;

            // A null id makes the left side null, and null != true holds, so with no id the
            // manifest's IsRecipe flag decides alone.
            if (alternativeFullId?.StartsWith("Recipe") != true && !sequenceManifest.IsRecipe)
                return null;

            var recipe = FromSequence(sequenceManifest, Verb);
            // A manifest with no SkillStep entries gives an empty sequence, and null is returned
            // rather than an empty recipe.
            if (recipe.Sequence.Count == 0)
                return null;

            // The expanded recipe takes the original's name, version, output settings and log id,
            // so only the steps change.
            recipe.Name = Name;
            recipe.Version = Version;
            recipe.OutputDirectory = OutputDirectory;
            recipe.OutputFileNameConflictStrategy = OutputFileNameConflictStrategy;
            recipe.OutputPathTemplate = OutputPathTemplate;

            recipe.RecipeParserServiceLogId = RecipeParserServiceLogId;

            return recipe;
        }

        public Recipe()
        {
        }

        /// <summary>
        /// Malformed text makes XElement.Parse throw, and LoadXml throws ArgumentException when
        /// neither a Command nor a usable Sequence is present; name is used only when the XML has
        /// no Name element.
        /// </summary>
        public Recipe(string xml, string name)
        {
            LoadXml(XElement.Parse(xml), name);
        }

        public Recipe(XElement xml)
        {
            LoadXml(xml);
        }


        public string Name { get; set; }

        /// <summary>
        /// This default matches the one LoadXml uses when the Verb element is missing.
        /// </summary>
        public string Verb { get; set; } = "Run";

        /// <summary>
        /// If the user created a recipe with a single step then get returns the first <see cref="RecipeStep.Command"/>
        /// </summary>
        public string Command
        {
            get
            {
                // Null whenever there are zero steps or more than one, not only when the first
                // step lacks a command.
                if (!IsSimple())
                    return null;

                return RecipeSequence.FirstOrDefault()?.Command;
            }
        }

        /// <summary>
        /// If the user created a recipe with a single step then get returns the first <see cref="RecipeStep.Subcommand"/>
        /// </summary>
        public string Subcommand
        {
            get
            {
                if (!IsSimple())
                    return default;

                return RecipeSequence.FirstOrDefault()?.Subcommand;
            }
        }

        /// <summary>"1", as LoadXml reads a recipe without one; a recipe made from a command is saved with it.</summary>
        public string Version { get; set; } = "1";
        
        public string OutputDirectory { get; set; }
        
        public OutputFileNameConflictStrategies OutputFileNameConflictStrategy { get; set; }

        public string OutputPathTemplate { get; set; }

        public String RecipeParserServiceLogId { get; set; }

        public List<IRecipeStep> Sequence = new List<IRecipeStep>();

        /// <summary>
        /// A new list is built on each access, and Cast throws InvalidCastException if Sequence
        /// holds an IRecipeStep that is not a RecipeStep.
        /// </summary>
        public IReadOnlyList<RecipeStep> RecipeSequence => Sequence.Cast<RecipeStep>().ToList();

        public bool IsVersion(string xml)
        {
            // This reads the given text, not this recipe. A root with no version attribute returns
            // false here, while LoadXml treats the same input as version "1".
            XDocument xd = XDocument.Parse(xml);

            // This checks the "Version" attribute used by LoadXml and SaveAsXml, or a lowercase
            // "version" attribute.
            return (xd.Root.Attribute("Version") ?? xd.Root.Attribute("version"))?.Value == "1";
        }

        public bool IsExporter()
        {
            // The comparison is exact and case-sensitive, and an empty sequence or a null Category
            // gives false.
            return RecipeSequence?.LastOrDefault()?.Category?.Equals("Export") ?? false;
        }

        private void LoadXml(XElement xRecipe, string name = null)
        {
            Version = xRecipe.Attribute("Version")?.Value ?? "1";
            Name = xRecipe.Element("Name")?.Value ?? name ?? "Recipe";
            Verb = xRecipe.Element("Verb")?.Value ?? "Run";
            OutputDirectory = xRecipe.Element("OutputDirectory")?.Value;
            // OutputFileNameTemplate is read only when OutputPathTemplate is absent.
            OutputPathTemplate = xRecipe.Element("OutputPathTemplate")?.Value ?? xRecipe.Element("OutputFileNameTemplate")?.Value;

            var outputPath = xRecipe.Element("OutputPath")?.Value;

            // A non-empty OutputPath replaces both the directory and the template with the two
            // parts that OutputParser returns, with the process's current directory passed as the
            // last argument.
            if (!string.IsNullOrEmpty(outputPath))
            {
                var (pathPart, fileName) = OutputParser.Parse(OutputDirectory, OutputPathTemplate, outputPath, null, Environment.CurrentDirectory);
                
                OutputDirectory = pathPart;
                OutputPathTemplate = fileName;
            }

            // Enum.Parse accepts a member name or a number string. A missing element gives "0",
            // the enum's zero value, and an unknown name throws ArgumentException.
            OutputFileNameConflictStrategy =
                (OutputFileNameConflictStrategies)Enum.Parse(typeof(OutputFileNameConflictStrategies),
                    xRecipe.Element("OutputFileNameConflictStrategy")?.Value ?? "0");

            // Precedence is a top-level Command element, then Sequence/Step children, then
            // Sequence/Command children. In the first form, parameters come from the recipe-level
            // Parameters element.
            var xCommand = xRecipe.Element("Command");
            if (xCommand != null)
            {
                Sequence = new List<IRecipeStep>
                {
                    new RecipeStep
                    {
                        Command = xCommand.Value,
                        Subcommand = xCommand.AttributeValueOrDefault<string>("Subcommand", null),
                        Parameters = RecipeStep.ReadParameterXml(xRecipe.Element("Parameters")?.Elements()),
                        IsSelected = xCommand.AttributeValueOrDefault<bool>("IsSelected", false)
                    }
                };
            }
            else
            {
                var xSequence = xRecipe.Element("Sequence");
                if (xSequence != null)
                {
                    var steps = xSequence.Elements("Step")?.ToList();
                    if (steps != null && steps.Any())
                    {
                        Sequence = steps.Select(RecipeStep.FromXml).Cast<IRecipeStep>().ToList();
                    }
                    else
                    {
                        var commands = xSequence.Elements("Command")?.ToList();
                        if (commands != null && commands.Any())
                        {
                            // Steps in this form get no Parameters, Category or ToFileType, so
                            // SaveAsScript emits no -p for them and IsExporter returns false.
                            Sequence = commands.Select(e => new RecipeStep
                            {
                                Command = e.Value,
                                Subcommand = e.Attribute("Subcommand")?.Value,
                                SkillId = e.Attribute("SkillId")?.Value,
                                IsSelected = e.AttributeValueOrDefault<bool>("IsSelected", false),
                                Title = e.AttributeValueOrDefault<string>("Title", null),
                                Description = e.AttributeValueOrDefault<string>("Description", null),
                                Help = e.AttributeValueOrDefault<string>("Help", null),
                                HideHelp = e.AttributeValueOrDefault<bool>("HideHelp", false),
                                HideNotice = e.AttributeValueOrDefault<bool>("HideNotice", false)
                            }).Cast<IRecipeStep>().ToList();
                        }
                        else
                        {
                            // A Sequence with neither Step nor Command children is rejected, and
                            // the message is left empty.
                            throw new ArgumentException();
                        }
                    }
                }
                else
                {
                    throw new ArgumentException();
                }
            }
        }

        public string SaveAsXml()
        {
            // Every recipe is written in the Step form, including one loaded from a Command
            // element. RecipeParserServiceLogId is not written. A null OutputDirectory becomes an
            // empty element and reads back as "".
            var xRecipe = new XElement("Recipe",
                new XAttribute("Version", Version),
                new XElement("Name", Name),
                new XElement("Verb", Verb),
                new XElement("OutputDirectory", OutputDirectory),
                new XElement("OutputPathTemplate", OutputPathTemplate),
                new XElement("OutputFileNameConflictStrategy", OutputFileNameConflictStrategy.ToString()),
                new XElement("Sequence", RecipeSequence.Select(RecipeStep.ToXml))
            );

            return xRecipe.ToString();
        }

        public static Recipe Load(string path)
        {
            // A missing file gives an empty recipe with no steps and default Version and Verb; the
            // file name, extension included, becomes the fallback Name.
            if (!File.Exists(path))
                return new Recipe();

            return new Recipe(File.ReadAllText(path), Path.GetFileName(path));
        }

        public bool IsSimple()
        {
            return RecipeSequence.Count() == 1;
        }

        public string SaveAsScript()
        {
            var result = new System.Text.StringBuilder();

            // With Command "resize" and Subcommand "fit" this yields -c "resize:fit"; a command
            // beginning with "@" yields --command="@resize:fit" instead, and with no subcommand
            // the form stays -c "resize".
            var c = $"-c \"{Command}\"";
            if (!string.IsNullOrEmpty(Subcommand) && Command.StartsWith("@"))
            {
                c = $"--command=\"{Command}:{Subcommand}\"";
            }
            else if (!string.IsNullOrEmpty(Subcommand))
            {
                c = $"-c \"{Command}:{Subcommand}\"";
            }

            // First throws InvalidOperationException when the sequence is empty.
            var step = RecipeSequence.First();

            result.Append("valberacli -i <INPUT>");

            // An Export step writes its own output, so the script gets no -o placeholder.
            if (step.Category != "Export")
                result.Append(" -o <OUTPUT>");

            result.Append($" {c}");

            // A first step whose Parameters is null gets no -p.
            if (step.Parameters?.Any() == true)
            {
                result.Append($" -p");

                foreach (var kv in step.Parameters)
                {
                    // The Extension entry is never written to the command line.
                    if (kv.Key == "Extension")
                        continue;

                    result.Append($" {kv.Key}:");
                    // Parameters Width=800 and Mode=fit give " -p Width:800 Mode:"fit"". A bool is
                    // written unquoted as True or False.
                    bool isNumeric = kv.Value is bool or int or double or long;
                    if (!isNumeric)
                        result.Append('"');
                    result.Append(kv.Value);
                    if (!isNumeric)
                        result.Append('"');
                }
            }

            return result.ToString();
        }

        public override bool Equals(object obj)
        {
            if (obj is not Recipe recipe)
                return false;

            // Two recipes are equal when every field that SaveAsXml writes matches, so a
            // difference only in RecipeParserServiceLogId still counts as equal.
            var thisXml = this.SaveAsXml();
            var otherXml = recipe.SaveAsXml();

            return thisXml == otherXml;
        }

        public static bool IsRecipe(string path)
        {
            try
            {
                // A missing file or malformed XML gives false. A file whose root holds only a
                // Command element also gives false here, although LoadXml accepts it.
                XDocument xd = XDocument.Load(path);
                return xd.Root?.Name?.LocalName == "Recipe" &&
                         xd.Root.Element("Sequence") != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
