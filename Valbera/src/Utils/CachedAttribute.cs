/*
 * A method attribute, allowed once per method and not inherited, that carries an optional
 * MethodName string.
 */
using System;

namespace Valbera.Utils
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class CachedAttribute : Attribute
    {
        public CachedAttribute()
        {}

        public string MethodName { get; set; }
    }
}
