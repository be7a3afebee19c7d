using System;

namespace Valbera.Core.Utils
{
    /// <summary>
    /// Decides, for an exception, whether it matches an operator-configured pattern.
    /// The pattern is matched against the full type name, walking up the inner-exception
    /// chain so wrapped exceptions still match.
    /// </summary>
    public static class ExceptionMatcher
    {
        /// <summary>
        /// True when the exception (or anything it wraps) matches the pattern.
        ///
        /// A pattern is a list of ';' or ',' separated entries, each compared against the
        /// exception's full type name:
        ///   "*"          - matches everything
        ///   "*PdfSharp*" - contains "PdfSharp" (so does "*PdfSharp" or "PdfSharp*")
        ///   "System*Exception" - starts with "System" and ends with "Exception"
        ///   "System.IO.IOException" - the plain name means ends with
        /// </summary>
        public static bool IsMatch(Exception exception, string pattern)
        {
            if (exception == null) return false;

            var typeName = exception.GetType().FullName;

            // Empty entries and surrounding spaces are ignored, so "a; ;b," is two rules.
            foreach (var rule in pattern.Split(
                [';', ','],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (rule == "*") return true;

                if (rule.Contains('*'))
                {
                    // Stars are only separators here: one non-empty part means contains, two mean
                    // starts with and ends with, and three or more parts never match.
                    var parts = rule.Split(
                        ['*'],
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                    if (parts.Length == 1)
                    {
                        if (typeName.Contains(parts[0])) return true;
                    }
                    else if (parts.Length == 2 && typeName.StartsWith(parts[0]) && typeName.EndsWith(parts[1]))
                    {
                        return true;
                    }
                }
                else if (typeName.EndsWith(rule))
                {
                    return true;
                }
            }

            // Recursion follows only InnerException; the inner exceptions of an aggregate beyond
            // the first are not visited.
            return IsMatch(exception.InnerException, pattern);
        }
    }
}
