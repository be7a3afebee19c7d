/*
 * A field attribute, allowed once per field and not inherited, that carries an optional
 * PropertyName string.
 */
using System;

namespace Valbera.Utils
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    internal sealed class LocateAttribute : Attribute
    {
        public LocateAttribute()
        {}

        public string PropertyName { get; set; }
    }
}
