using System.Collections.Generic;

namespace JalreTix
{
    /// <summary>One job of a CLI run, as the CLI writes it in its Jobs document.</summary>
    public class CliJobResult
    {
        public int Order { get; set; }
        public JobStates State { get; set; }
        public string ExceptionMessage { get; set; }
        public List<string> InputFiles { get; set; } = new List<string>();
        public List<string> OutputFiles { get; set; } = new List<string>();
        public string OutputLabel { get; set; }
        public OutputDisplayTypes OutputDisplayType { get; set; }
    }
}
