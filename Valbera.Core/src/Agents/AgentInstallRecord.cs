using System.Collections.Generic;

namespace Valbera.Core.Agents
{
    /// <summary>
    /// What the installer did for one file, kept in agents.json so removal can reverse
    /// exactly that and nothing else: whether it created the file, whether it added its
    /// container, and which folders it created.
    /// </summary>
    public sealed class AgentInstallRecord
    {
        /// <summary>The file itself was created by the install.</summary>
        public bool CreatedFile { get; set; }
        /// <summary>The install added its Valbera container to the file.</summary>
        public bool AddedContainer { get; set; }
        /// <summary>Folders the install had to make, deepest first, so removal can take exactly what is now empty.</summary>
        public List<string> CreatedFolders { get; set; } = new();
        /// <summary>Backups made for this file.</summary>
        public List<string> Backups { get; set; } = new();
    }
}
