/*
 * Extends ApiResponse with the ConfirmCode string of a CLI login.
 */
namespace Valbera.License.Client
{
    public sealed class ApiCliLoginResponse : ApiResponse
    {
        public string ConfirmCode { get; set; }
    }
}
