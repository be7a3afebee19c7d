/*
 * Signals a plugin dependency failure, tagging its error report with kind "dependency" and marking
 * it fatal.
 */
namespace Valbera.Core.Plugins;

public class PluginDependencyException : Exception, IDescribesItsReport
{
    public PluginDependencyException(string message) : base(message) { }

    public void Describe(ErrorReport report) {
        report.Tag("kind", "dependency").Fatal();
    }
}
