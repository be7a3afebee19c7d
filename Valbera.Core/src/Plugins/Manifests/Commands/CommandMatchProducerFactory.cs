/*
 * Maps one child element of a manifest's Commands to its producer: Command and ConvertPattern each
 * yield one producer, and any other name throws an ArgumentException naming the plugin and the
 * manifest.
 */
using System.Xml.Linq;

namespace Valbera.Core.Plugins.Manifests.Commands;

/// <summary>
/// Builds the producers for one child of a manifest's Commands element.
/// </summary>
public static class CommandMatchProducerFactory
{
    public static IEnumerable<AbstractCommandMatchProducer> Build(XElement xElement, AbstractSkillManifest manifest, string defaultSubcommand)
    {
        // Because the method is an iterator, an unknown element throws only when the result is
        // enumerated, not when Build is called.
        switch (xElement.Name.LocalName)
        {
            case "Command":
                yield return new CommandProducer(xElement, manifest, defaultSubcommand);
                break;
            case "ConvertPattern":
                yield return new ConvertPatternProducer(xElement, manifest, defaultSubcommand);
                break;
            default:
                throw new ArgumentException($"Invalid command '{xElement.Name}' in {manifest.PluginId}.{manifest.Id}.");
        }
    }
}
