/*
 * Records the outcome of each job and serialises a batch of them as one compact XML string. Each
 * job becomes a Job element carrying its order and state as attributes, an exception message when
 * one is set, its input and output files, and its output label and display type. Text values pass
 * through ToXmlSafe first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.CLI;

/// <summary>
/// InputFiles has no default, unlike OutputFiles, so it must be set before serialising.
/// </summary>
public class CliJobResult
{
    public int Order { get; set; }
    public List<string> InputFiles { get; set; }
    public List<string> OutputFiles { get; set; } = [];
    public JobStates State { get; set; }
    public Exception Exception { get; set; }
    public string FailedMessage { get; set; }
    public string Step { get; set; }
    public string OutputLabel { get; set; }
    public OutputDisplayTypes OutputDisplayType { get; set; }
}

public static class CliJobResultSerializer
{
    public static string Serialize(IEnumerable<CliJobResult> results)
    {
        // A null exception yields null content, which XElement skips, so the ExceptionMessage
        // attribute is simply absent.
        XElement xml = new("Jobs", results.Select(e => new XElement("Job",
            new XAttribute("Order", e.Order),
            new XAttribute("State", e.State.ToString()),
            e.Exception is not null ? new XAttribute("ExceptionMessage", XmlUtils.ToXmlSafe(SkillFailureMessage.For(e.Exception))) : null,
            new XElement("InputFiles", e.InputFiles.Select(f => new XElement("File", XmlUtils.ToXmlSafe(f)))),
            new XElement("OutputFiles", e.OutputFiles.Select(f => new XElement("File", XmlUtils.ToXmlSafe(f)))),
            new XElement("OutputLabel", XmlUtils.ToXmlSafe(e.OutputLabel)),
            new XElement("OutputDisplayType", e.OutputDisplayType))));
        // DisableFormatting writes the whole document on one line with no indentation.
        return xml.ToString(SaveOptions.DisableFormatting);
    }
}
