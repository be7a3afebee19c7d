using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace JalreTix
{
    /// <summary>
    /// One recipe run on some files. Read with XmlSerializer from the message folder, or made by a
    /// hotkey or the virtual printer.
    /// </summary>
    public class AgentMessage
    {
        public string RecipePath { get; set; }
        public List<string> FileInputPaths { get; set; } = new List<string>();

        /// <summary>The file the message was read from; none for hotkeys and printers.</summary>
        [XmlIgnore]
        public string MessageFilePath { get; set; }

        /// <summary>Called by the Scheduler with whether the run succeeded.</summary>
        [XmlIgnore]
        public Action<bool> Completed { get; set; }
    }
}
