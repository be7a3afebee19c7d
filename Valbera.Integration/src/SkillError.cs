/*
 * Pairs an error message with the exception behind it, if any.
 */
using System;

namespace Valbera.Integration
{
    public class SkillError
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }
}
