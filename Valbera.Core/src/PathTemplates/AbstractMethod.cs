/*
 * Base for fragments that wrap child fragments, such as concat or trim, and extends the type
 * search into every child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valbera.Integration;

namespace Valbera.Core.PathTemplates
{
    public abstract class AbstractMethod : AbstractFragment
    {
        public AbstractFragment[] Children { get; set; }

        protected AbstractMethod(Dictionary<string, string> args, AbstractFragment[] children) : base(args)
        {
            Children = children;
        }
        
        public override bool Contains(Type type)
        {
            // Recursive: true if any descendant, or this node itself, has exactly the given type.
            return Children.Any(f => f.Contains(type)) || base.Contains(type);
        }
    }
}
