/*
 * Extends ApiResponse with a single Url string for billing.
 */
namespace Valbera.License.Client
{
    public class ApiBillingResponse : ApiResponse
    {
        public string Url { get; set; }
    }
}
