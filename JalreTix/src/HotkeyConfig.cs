/*
 * Reads hotkey bindings from an XML file, turning each Hotkey child element of its root into a
 * HotkeyConfig and dropping entries whose Recipe file does not exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JalreTix
{
    public class HotkeyConfig
    {
        public string Name { get; set; }
        public string Hotkey { get; set; }
        public string Recipe { get; set; }
        public bool RunInAgent { get; set; }

        public static HotkeyConfig[] ReadXml(string path)
        {
            if (!File.Exists(path))
            {
                return Array.Empty<HotkeyConfig>();
            }

            try
            {
                // A missing RunInAgent attribute means true; an unparsable value such as "yes"
                // throws, and the whole result then falls back to the empty array.
                return XElement.Load(path).Elements("Hotkey")?
                    .Select(e => new HotkeyConfig()
                    {
                        Name = e.Attribute("Name")?.Value,
                        Hotkey = e.Attribute("Hotkey")?.Value,
                        Recipe = e.Attribute("Recipe")?.Value,
                        RunInAgent = bool.Parse(e.Attribute("RunInAgent")?.Value ?? "true"),
                    })
                    .Where(e => File.Exists(e.Recipe))
                    .ToArray();
            }
            catch (Exception)
            {

            }
            return Array.Empty<HotkeyConfig>();
        }
    }
}
