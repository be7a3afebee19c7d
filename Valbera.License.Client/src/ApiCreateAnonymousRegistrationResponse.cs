/*
 * Extends ApiResponse with the LicenseKey Guid of an anonymous registration.
 */
using System;

namespace Valbera.License.Client
{
    public class ApiCreateAnonymousRegistrationResponse : ApiResponse
    {
        public Guid LicenseKey { get; set; }
    }
}
