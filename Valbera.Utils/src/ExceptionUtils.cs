/*
 * Follows InnerException links down to the deepest exception.
 */
using System;

namespace Valbera.Utils
{
    public static class ExceptionUtils
    {
        public static Exception GetInnerMostException(this Exception e)
        {
            while (e.InnerException != null)
            {
                e = e.InnerException;
            }
            return e;
        }

        /// <summary>
        /// Returns ToString of the innermost exception, which carries its type name and stack trace
        /// as well as its message.
        /// </summary>
        public static string GetInnerMostMessage(this Exception ex)
        {
            return GetInnerMostException(ex).ToString();
        }
    }
}
