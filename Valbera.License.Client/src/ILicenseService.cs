/*
 * Adds asynchronous calls for registration, activation, credit balances, product listings and
 * billing to the credit-metering contract, most of them keyed by an activation id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valbera.License.Client
{
    public interface ILicenseService : ICreditService
    {
        Task<string> GetBillingUrlAsync(Guid activationId);
        Task<bool> CreateRegistrationAsync(string email, string profession, string clientKey);
        Task<ApiCreateAnonymousRegistrationResponse> CreateAnonymousRegistrationAsync(
            ApiCreateAnonymousRegistrationRequest body);
        Task<Activation> VerifyAsync(Guid activationId, string fingerPrint, string userAgent, string machineName, string clientKey);
        /// <summary>
        /// Starts from a license key, while VerifyAsync starts from an activation id; both return
        /// an Activation.
        /// </summary>
        Task<Activation> RegisterAsync(Guid licenseKey, string fingerPrint, string userAgent, string machineName, string clientKey);
        Task<CurrencyBalance[]> GetCreditBalanceAsync(Guid activationId, CancellationToken ct);
        /// <summary>
        /// The key parameter defaults to null, so callers can leave it out.
        /// </summary>
        Task<ApiGetProductsResponse> GetSubscriptionProductsAsync(string key = null);
        Task<ApiGetProductsResponse> GetCreditProductsAsync(string key = null);
        Task<bool> UnregisterAsync(Guid activationId);
        Task<bool> RegisterEmailAsync(Guid activationId, string email);
    }
}
