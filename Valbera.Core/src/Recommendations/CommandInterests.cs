/*
 * Newtonsoft deserializes interest responses into this list of entries, each with text, category
 * and file type id.
 */
using System.Collections.Generic;

namespace Valbera.Core.Recommendations;

public class CommandInterests
{
    public List<CommandInterest> Interests;

    public class CommandInterest
    {
        public string Text { get; set; }
        public string Category { get; set; }
        public string FileTypeId { get; set; }
    }
}
