/*
 * Base class for nodes of a parsed path template. Each node renders itself to a string from a
 * RenderContext and reads its settings through Attribute.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valbera.Integration;
using Valbera.Integration.Utils;

namespace Valbera.Core.PathTemplates
{
    public abstract class AbstractFragment
    {
        private readonly Dictionary<string, string> _args;

        public abstract Task<string> Render(RenderContext context);

        protected AbstractFragment(Dictionary<string, string> args)
        {
            _args = args;
        }

        /// <summary>
        /// Given id "$width", a model value "800" and T int, this yields 800. Without the "$" or a
        /// matching model entry, the id is looked up as given in the element's attributes, and
        /// defaultValue is returned if it is not there.
        /// </summary>
        protected T Attribute<T>(string id, ParameterModel? model, T defaultValue)
        {
            if (id.StartsWith("$") && model is not null)
            {
                var key = id[1..];

                if (model.Dictionary.ContainsKey(key))
                {
                    return (T) Convert.ChangeType(model.Dictionary[key], typeof(T));
                }
            }
            
            if (_args.ContainsKey(id))
            {
                return (T) Convert.ChangeType(_args[id], typeof(T));
            }

            return defaultValue;
        }

        protected T Attribute<T>(string id, ParameterModel? model)
        {
            return Attribute(id, model, default(T));
        }

        public virtual bool Contains(Type type)
        {
            // Only an exact runtime type match counts, so a subclass of type returns false.
            return GetType() == type;
        }
    }
}
