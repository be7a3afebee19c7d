/*
 * Reply holding a code, a URL and an expiry time, plus an immutable CliBuyCode record carrying the
 * same three values.
 */
using System;

namespace Valbera.License.Client
{
    public sealed class ApiCliBuyCodeResponse : ApiResponse
    {
        public string Code { get; set; }
        public string Url { get; set; }
        public DateTime Expires { get; set; }
    }

    public sealed record CliBuyCode(string Code, string Url, DateTime ExpiresUtc);
}
