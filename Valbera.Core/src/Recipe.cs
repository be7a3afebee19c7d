/*
 * Models a processing recipe: output settings plus an ordered list of steps, each a command with
 * named parameters. A recipe is read from XML either as one Command with Parameters or as a
 * Sequence of steps. SaveAsXml always writes the Sequence form, with each step as a Step element.
 * Parameters loaded from XML stay as XElement values and are written back as they are, while
 * dictionaries and plain values set in code are turned into elements by ToXml.
 */
using Valbera.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Valbera.Core
{
    public class RecipeStep
    {
        public string Command { get; set; }

        public Dictionary<string, dynamic> Parameters { get; set; }
    }

    public class Recipe : ICanGetRecipeVersion
	{
		/// <summary>
		/// This stays null for a recipe built with the empty constructor, including the one Load
		/// returns for a missing file, and SaveAsXml needs it set.
		/// </summary>
		public List<RecipeStep> Sequence;

		/// <summary>
		/// The single step has no parameters; ToXml treats that null as empty, so it saves as an
		/// empty Parameters element.
		/// </summary>
		public static Recipe FromCommand(string command)
		{
			return new Recipe()
			{
				Sequence = new List<RecipeStep>()
				{
					new RecipeStep()
					{
						Command = command
					}
				}
			};
		}

		private readonly string _xml;

		public Recipe()
		{

		}

		public Recipe(string xml, string name)
		{
			_xml = xml;
			LoadXml(name);
		}

		public string Name { get; set; }

		public string Version { get; set; }

		public string OutputDirectory { get; set; }
		
		public OutputFileNameConflictStrategies OutputFileNameConflictStrategy { get; set; }

		public string OutputPathTemplate { get; set; }

		public bool IsVersion(string xml)
		{
			// Reads the "Version" attribute that LoadXml and SaveAsXml use, or a lowercase "version"
			// attribute. It returns true only for "1".
			var root = XDocument.Parse(xml).Root;
			return (root.Attribute("Version") ?? root.Attribute("version"))?.Value == "1";
		}

		public void LoadXml(string name)
		{
			var xml = XDocument.Parse(_xml);

			// Only the capitalized Version attribute is read here, although IsVersion also accepts
			// a lowercase version attribute.
			Version = xml.Root.Attribute("Version")?.Value;
			// The Name element takes precedence over the name argument, which Load passes as the
			// file name.
			Name = xml.Root.Element("Name")?.Value ?? name;
			OutputDirectory = xml.Root.Element("OutputDirectory")?.Value;

			OutputPathTemplate = xml.Root.Element("OutputPathTemplate")?.Value ?? xml.Root.ElementOrThrow("OutputFileNameTemplate")?.Value;
			// A missing element parses as 0; Enum.Parse accepts the member names SaveAsXml writes
			// as well as numbers, and throws on unknown text.
			OutputFileNameConflictStrategy = (OutputFileNameConflictStrategies)Enum.Parse(typeof(OutputFileNameConflictStrategies), (xml.Root.Element("OutputFileNameConflictStrategy")?.Value ?? "0"));

            var command = xml.Root.Element("Command");
            if (command != null)
            {
				// ToDictionary throws if two parameter elements share a name, and each value is
				// the element itself, with its attributes and children.
				Sequence = new List<RecipeStep>()
				{
					new RecipeStep()
					{
						Command = command.Value,
                        Parameters = xml.Root.Element("Parameters")?.Elements().ToDictionary(e => e.Name.ToString(), e => (dynamic)e)
					}
				};
            }
            else
            {
                var sequence = xml.Root.Element("Sequence");
                if (sequence != null)
                {
                    // Every child element of Sequence is taken as a step, whatever its name.
                    Sequence = sequence.Elements().Select(e => new RecipeStep
                    {
                        Command = e.Element("Command")?.Value,
                        Parameters = e.Element("Parameters")?.Elements().ToDictionary(e2 => e2.Name.ToString(), e2 => (dynamic)e2)
                    }).ToList();
                }
                else
                {
                    // A recipe with neither Command nor Sequence is rejected.
                    throw new ArgumentException();
                }
            }
		}

		public string SaveAsXml()
		{
			return new XElement("Recipe",
					Version != null ? new XAttribute("Version", Version) : null,
					new XElement("Name", Name),
					new XElement("OutputDirectory", OutputDirectory),
					new XElement("OutputPathTemplate", OutputPathTemplate),
					new XElement("OutputFileNameConflictStrategy", OutputFileNameConflictStrategy.ToString()),
					new XElement("Sequence", Sequence.Select(step => new XElement("Step",
						new XElement("Command", step.Command),
						new XElement("Parameters", ToXml(step.Parameters))
					))
				)).ToString();
		}

		private IEnumerable<XElement> ToXml(Dictionary<string, dynamic> parameters)
		{
			foreach (var parameter in parameters ?? new Dictionary<string, dynamic>())
			{
                //XElements are used in parameters to also handle elements with attributes
                if (parameter.Value is XElement)
                {
                    yield return parameter.Value;
                }
                //Favor nested elements when possible
                else if (parameter.Value is Dictionary<string, dynamic>)
                {
                    yield return new XElement(parameter.Key, ToXml(parameter.Value));
                }
                else
                {
                    yield return new XElement(parameter.Key, parameter.Value.ToString());
                }
            }
		}

		public static Recipe Load(string path)
		{
			if (!File.Exists(path))
			{
				return new Recipe();
			}

			return new Recipe(File.ReadAllText(path), Path.GetFileName(path));
		}
	}
}
