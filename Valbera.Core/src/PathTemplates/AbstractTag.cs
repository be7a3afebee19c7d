/*
 * Base for leaf fragments, which take no children and may carry optional prefix and suffix
 * attributes.
 */
using System.Collections.Generic;

namespace Valbera.Core.PathTemplates
{
    public abstract class AbstractTag : AbstractFragment
    {
        public string Prefix { get; set; }
        
        public string Suffix { get; set; }

        protected AbstractTag(Dictionary<string, string> args) : base(args)
        {
            // args may be null here, and an absent key leaves the property null.
            if (args != null && args.ContainsKey("prefix"))
            {
                Prefix = args["prefix"];
            }

            if (args != null && args.ContainsKey("suffix"))
            {
                Suffix = args["suffix"];
            }
        }
    }
}
