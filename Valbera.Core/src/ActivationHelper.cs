/*
 * Registers and verifies this machine's license activation through the license service, creating a
 * fresh LicenseService from resource values on each call. Requests carry the client key,
 * fingerprint, machine name and user agent. Only VerifyRegistrationAsync writes anything back: it
 * stores the verified activation through SettingsHelper.Activation, or resets the stored one when
 * verification fails.
 */
using Exceptionless;
using Valbera.Analytics;
using Valbera.Core.Properties;
using Valbera.License.Client;
using Polly;
using System;
using System.Threading.Tasks;

namespace Valbera.Core
{
    public static class ActivationHelper
	{
		public static async Task<Guid> GetOrRequestActivationId()
		{
			var activationId = SettingsHelper.Activation?.ActivationId;
            var licenseService = GetLicenseService();

			// A stored activation is returned without contacting the service; otherwise a new
			// anonymous registration is created and its id is returned unverified.
			if (activationId != null)
			{
				return activationId.Value;
			}

			var activation = await licenseService.CreateAnonymousRegistrationAsync(new ApiCreateAnonymousRegistrationRequest
			{
				ClientKey = CoreUtils.ClientKey.Value,
				FingerPrint = SettingsHelper.FingerPrint.Value,
				MachineName = CoreUtils.GetMachineName(),
				UserAgent = CoreUtils.GetUserAgent(),
				RequestId = Guid.NewGuid()
			});
			return activation.ActivationId;
		}

		public static async Task<Activation> RequestAnonymousActivation()
		{
			var licenseService = GetLicenseService();
			var response = await licenseService.CreateAnonymousRegistrationAsync(new ApiCreateAnonymousRegistrationRequest
			{
				ClientKey = CoreUtils.ClientKey.Value,
				FingerPrint = SettingsHelper.FingerPrint.Value,
				MachineName = CoreUtils.GetMachineName(),
				UserAgent = CoreUtils.GetUserAgent(),
				RequestId = Guid.NewGuid()
			});

			// The new id is verified at once, and the verified activation is returned rather than
			// stored.
			var activation = await licenseService.VerifyAsync(
				response.ActivationId,
				SettingsHelper.FingerPrint.Value,
				CoreUtils.GetUserAgent(),
				CoreUtils.GetMachineName(),
				CoreUtils.ClientKey.Value);

			return activation;
		}

        public static LicenseService GetLicenseService()
        {
            return new LicenseService(Resources.LicenseUrl, Resources.LicenseSecret);
        }

        public static async Task VerifyRegistrationAsync(Guid? activationId = null)
		{
			//Use passed activation id (for activating) or default to current
			var _activationId = activationId ?? SettingsHelper.Activation.ActivationId;
            var licenseService = GetLicenseService();
            try
			{
				// Only ApiException is retried, with three more attempts after 2, 4 and 8 seconds;
				// any other exception, or a fourth failure, reaches the catch below.
				var retryPolicy = Policy.Handle<ApiException>()
					.WaitAndRetryAsync(3, retryCount => TimeSpan.FromSeconds(Math.Pow(2, retryCount)));

				await retryPolicy.ExecuteAsync(async () =>
				{
					// A non-null result assigned here goes through the setter, which saves it to
					// settings and the registry and raises ActivationChanged.
					SettingsHelper.Activation = await licenseService.VerifyAsync(
						_activationId,
						SettingsHelper.FingerPrint.Value,
						CoreUtils.GetUserAgent(),
						CoreUtils.GetMachineName(),
						CoreUtils.ClientKey.Value);
				});
			}
			catch (Exception e)
			{
				// Any failure clears the stored activation before the exception is reported.
				SettingsHelper.ResetActivation();

				//Log exception
				e.ToExceptionless().Submit();
			}
		}
	}
}
