/*
 * Exception for failed API calls, classed by ApiExceptionType and able to carry an HTTP status
 * code, response body and upgrade URL.
 */
using System;

namespace Valbera.License.Client
{
    public class ApiException : Exception
    {
        public const int MaxResponseBodyLength = 2000;

        public ApiExceptionType Type { get; set; }

        public int? StatusCode { get; set; }

        public string ResponseBody { get; set; }

        public string UpgradeUrl { get; set; }

        public ApiException(ApiExceptionType type, string message = null) : base(message)
        {
            this.Type = type;
        }

        public ApiException(string type, string message = null) : base(message)
        {
            // Parsing ignores case; text naming no member falls back to Unknown, while numeric
            // text parses to that number.
            this.Type = Enum.TryParse(type, true, out ApiExceptionType apiException)
                ? apiException
                : ApiExceptionType.Unknown;
        }
    }
}
