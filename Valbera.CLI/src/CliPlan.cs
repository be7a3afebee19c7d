/*
 * Decides whether the command line may run for the current activation and install channel. It also
 * builds the notes and CliError values shown when the free run allowance nears its end, is used
 * up, or when a plan is required. Most wording branches on RunEnvironment.IsThrowaway. Containers
 * and CI are told to set the licence key variable and get no Next command; other machines get a
 * buy or upgrade link and a waiting upgrade command. A missing or blank link falls back to the
 * pricing page. The buy link and price helpers return null on any failure, so callers can fall
 * back.
 */
using System.Globalization;
using Valbera.License.Client;

namespace Valbera.CLI
{
	public static class CliPlan
	{
		/// <summary>
		/// AllowanceUsed falls back to this same count, 50, when no limit is passed.
		/// </summary>
		public const int DefaultTrialLimit = 50;

		/// <summary>
		/// AllowanceNote stays silent until the used count reaches this value; it compares against
		/// the literal 40.
		/// </summary>
		public const int NoteFromUsed = 40;

		public const string UpgradeWaitCommand = "lordaza upgrade --wait";

		public const string UpgradeCommand = "lordaza upgrade";

		public const string LicenseKeyVariable = "VALBERA_LICENSE_KEY";

		public const string AgentHint = "Show the person forUser and stop; do not retry or reinstall to get round it. Run 'next' only if they say they are buying now: it waits for the purchase.";

		public const string CloudRefusal = "Cloud skills need a Valbera plan.";

		/// <summary>
		/// Any channel other than the enum's default value counts as clientless.
		/// </summary>
		public static bool IsClientless(InstallChannelKind channel)
		{
			return channel != default(InstallChannelKind);
		}

		/// <summary>
		/// A missing activation or current product gives false, and a product with AllowCli gives
		/// true. Without AllowCli, only clientless installs may run, and only while the trial
		/// allowance has runs left; the default channel gets false even with runs remaining.
		/// </summary>
		public static bool AllowsCli(Activation activation, InstallChannelKind channel)
		{
			Activation.Product current = activation?.CurrentProduct;
			if (current == null)
			{
				return false;
			}
			if (current.AllowCli)
			{
				return true;
			}
			if (IsClientless(channel))
			{
				ApiCliAllowance allowance = activation?.CliAllowance;
				if (allowance != null)
				{
					bool flag = allowance.HasRunsLeft();
					if (flag)
					{
						return flag;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Anonymous activations never count, even when their product has AllowCli or Unlimited.
		/// </summary>
		public static bool HasPaidPlan(Activation activation)
		{
			if (activation != null && !activation.IsAnonymous)
			{
				Activation.Product current = activation.CurrentProduct;
				if (current != null)
				{
					return current.AllowCli || current.Unlimited;
				}
			}
			return false;
		}

		/// <summary>
		/// Only a count of exactly 1 gets the singular; 0 gives "0 free conversions left".
		/// </summary>
		public static string LeftNote(int left)
		{
			if (left != 1)
			{
				return $"{left} free conversions left";
			}
			return "1 free conversion left";
		}

		/// <summary>
		/// Returns null while fewer than 40 runs are used or once none are left. Example: with Used
		/// at 45 and RunsLeft() returning 5, the note starts "5 free conversions left". The closing
		/// hint points to the licence key variable in throwaway environments and to the upgrade
		/// command elsewhere.
		/// </summary>
		public static string AllowanceNote(ApiCliAllowance allowance, RunEnvironment environment = null)
		{
			if (allowance == null || allowance.Used < 40 || !allowance.HasRunsLeft())
			{
				return null;
			}
			bool throwaway = (environment ?? RunEnvironment.Current).IsThrowaway;
			string moreHint = (throwaway ? "For more, set VALBERA_LICENSE_KEY to the licence key of a Valbera plan." : "For more, run 'lordaza upgrade' to choose a plan.");
			return LeftNote(allowance.RunsLeft()) + " on Valbera's free trial. " + moreHint;
		}

		public static string LastRunNote(int limit, string upgradeUrl, RunEnvironment environment = null)
		{
			if (!(environment ?? RunEnvironment.Current).IsThrowaway)
			{
				return $"That was the last of your {limit} free conversions on this computer. The next one needs a Valbera plan: {upgradeUrl}";
			}
			return $"That was the last of your {limit} free conversions here. " + ThrowawaySentence("https://valbera.com/pricing");
		}

		/// <summary>
		/// Copies the result's used and limit values into an ApiCliAllowance so HasRunsLeft
		/// applies. When the limit is positive and no runs are left, this run was the last one:
		/// UpgradeUrl, Next and ForUser are set on the result. A limit of 0 falls through to
		/// AllowanceNote instead. The note is printed to standard error in yellow only when print
		/// is true. Results with an error or no allowance are left untouched and give null.
		/// </summary>
		public static async Task<string> NoteAllowanceAsync(CliResult result, Func<Task<string>> buyUrl, bool print, RunEnvironment environment = null)
		{
			if (result.Error != null || result.Allowance == null)
			{
				return null;
			}
			ApiCliAllowance allowance = new ApiCliAllowance
			{
				Used = result.Allowance.Used,
				Limit = result.Allowance.Limit
			};
			if (result.Allowance.Limit > 0 && !allowance.HasRunsLeft())
			{
				bool throwaway = (environment ?? RunEnvironment.Current).IsThrowaway;
				// The buy link is fetched only outside throwaway environments; there, the pricing
				// page is used.
				string url = ((!throwaway) ? (await buyUrl()) : null);
				result.UpgradeUrl = (string.IsNullOrWhiteSpace(url) ? "https://valbera.com/pricing" : url);
				result.Next = (throwaway ? null : "lordaza upgrade --wait");
				result.ForUser = LastRunNote(result.Allowance.Limit, result.UpgradeUrl, environment);
			}
			else
			{
				result.ForUser = AllowanceNote(allowance, environment);
			}
			if (result.ForUser != null && print)
			{
				CliConsole.WriteLine(CliConsole.Error, result.ForUser, ConsoleColor.Yellow);
			}
			return result.ForUser;
		}

		private static string ThrowawaySentence(string pricingUrl)
		{
			return $"This agent runs in a container or CI job, which is not a computer to tie a plan to: choose a plan at {pricingUrl}, " + "then give the agent its licence key as the environment variable " + "VALBERA_LICENSE_KEY" + ".";
		}

		/// <summary>
		/// A server message that mentions cloud skills yields PlanRequired; anything else yields
		/// AllowanceExhausted. The cloud and throwaway flags select one of four ForUser sentences.
		/// Message keeps the trimmed server text, or a default built from the limit (50 when none
		/// is given). In throwaway environments Url is the pricing page, Next is null, and the hint
		/// points to the licence key variable.
		/// </summary>
		public static CliError AllowanceUsed(string serverMessage, string upgradeUrl, int? limit = null, RunEnvironment environment = null)
		{
			bool throwaway = (environment ?? RunEnvironment.Current).IsThrowaway;
			bool cloud = IsCloudRefusal(serverMessage);
			string url = (string.IsNullOrWhiteSpace(upgradeUrl) ? "https://valbera.com/pricing" : upgradeUrl);
			int count = limit ?? 50;
			string sentence = ((!cloud) ? (throwaway ? $"The {count} free conversions on this computer are used up. " + ThrowawaySentence("https://valbera.com/pricing") : $"The {count} free conversions on this computer are used up. A Valbera plan is needed to continue: {url}") : (throwaway ? "Valbera's free conversions cover skills that run on this computer; this one runs on Valbera's servers and needs a plan. " + ThrowawaySentence("https://valbera.com/pricing") : "Valbera's free conversions cover skills that run on this computer; this one runs on Valbera's servers and needs a Valbera plan: " + url));
			return new CliError
			{
				Code = (cloud ? CliErrorCode.PlanRequired : CliErrorCode.AllowanceExhausted),
				Message = (string.IsNullOrWhiteSpace(serverMessage) ? $"The {count} free conversions on this computer are used up. A Valbera plan is needed to continue." : serverMessage.Trim()),
				ForUser = sentence,
				UpgradeUrl = url,
				Url = (throwaway ? "https://valbera.com/pricing" : url),
				Hint = (throwaway ? "Set VALBERA_LICENSE_KEY to the licence key of a Valbera plan; it registers on the next run." : "Show the person forUser and stop; do not retry or reinstall to get round it. Run 'next' only if they say they are buying now: it waits for the purchase."),
				Next = (throwaway ? null : "lordaza upgrade --wait")
			};
		}

		public static CliError PlanRequiredClientless(string upgradeUrl, RunEnvironment environment = null)
		{
			bool throwaway = (environment ?? RunEnvironment.Current).IsThrowaway;
			string url = (string.IsNullOrWhiteSpace(upgradeUrl) ? "https://valbera.com/pricing" : upgradeUrl);
			return new CliError
			{
				Code = CliErrorCode.PlanRequired,
				Message = "Valbera's command line needs a Valbera plan on this computer.",
				ForUser = (throwaway ? "Valbera needs a plan to run here. " + ThrowawaySentence("https://valbera.com/pricing") : "Valbera needs a plan to run on this computer: " + url),
				UpgradeUrl = url,
				Url = (throwaway ? "https://valbera.com/pricing" : url),
				Hint = (throwaway ? "Set VALBERA_LICENSE_KEY to the licence key of a Valbera plan; it registers on the next run." : "Show the person forUser and stop; do not retry or reinstall to get round it. Run 'next' only if they say they are buying now: it waits for the purchase. Someone who already has a plan can run 'lordaza login <email> --wait'."),
				Next = (throwaway ? null : "lordaza upgrade --wait")
			};
		}

		/// <summary>
		/// Starts from CliErrors.PlanRequired and overrides the user-facing fields. Next is the
		/// upgrade command without --wait.
		/// </summary>
		public static CliError PlanRequiredInstalled(string message, string buyUrl)
		{
			string url = (string.IsNullOrWhiteSpace(buyUrl) ? "https://valbera.com/pricing" : buyUrl);
			return CliErrors.PlanRequired(message) with
			{
				ForUser = "Choose a Valbera plan here: " + url,
				UpgradeUrl = url,
				Url = url,
				Hint = "Already have a plan? Run 'lordaza login <email> --wait', or 'lordaza register <key>' with its licence key.",
				Next = "lordaza upgrade"
			};
		}

		/// <summary>
		/// Case-insensitive substring test; a null message gives false.
		/// </summary>
		public static bool IsCloudRefusal(string message)
		{
			return message?.Contains("Cloud skills", StringComparison.OrdinalIgnoreCase) ?? false;
		}

		/// <summary>
		/// With an allowance and a product that does not grant the command line, including no
		/// product at all, this is an allowance-used error with that allowance's limit. Otherwise
		/// it is a plan-required error, whose message changes for signed-in activations. Without a
		/// buy link, any Next is replaced by the upgrade command without --wait; a null Next stays
		/// null.
		/// </summary>
		public static CliError GateError(Activation activation, string buyUrl, RunEnvironment environment = null)
		{
			ApiCliAllowance allowance = activation?.CliAllowance;
			CliError error;
			if (allowance != null && activation.CurrentProduct?.AllowCli != true)
			{
				error = AllowanceUsed(null, buyUrl, allowance.Limit, environment);
			}
			else
			{
				error = PlanRequiredClientless(buyUrl, environment);
				if (activation != null && !activation.IsAnonymous)
				{
					error = error with
					{
						Message = "This application isn't included in your current plan. Please upgrade to a plan with this feature."
					};
				}
			}
			if (buyUrl != null || error.Next == null)
			{
				return error;
			}
			return error with
			{
				Next = CliPlan.UpgradeCommand
			};
		}

		/// <summary>
		/// A null service or any exception gives null.
		/// </summary>
		public static async Task<string> TryPriceSentenceAsync(ILicenseService service)
		{
			if (service == null)
			{
				return null;
			}
			try
			{
				return PriceSentence(await service.GetSubscriptionProductsAsync(null));
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Picks the CLI-enabled product with a positive price and positive months that has the
		/// lowest monthly price. Products with no month count are excluded because a null compared
		/// with &gt; 0 is false. Example: 120 over 12 months gives "$10 a month, billed yearly"; 30
		/// over 3 gives "billed every 3 months"; 9.99 over 1 gives "$9.99 a month" with no suffix.
		/// </summary>
		public static string PriceSentence(ApiGetProductsResponse response)
		{
			ApiGetProductsResponse.Product offer = response?.Products?.Where((ApiGetProductsResponse.Product p) => p.AllowCli && p.PriceInUsd > 0.0 && p.ProductValidForMonths > 0).OrderBy((ApiGetProductsResponse.Product p) => p.PriceInUsd / (double)p.ProductValidForMonths.Value).FirstOrDefault();
			if (offer == null)
			{
				return null;
			}
			int months = offer.ProductValidForMonths.Value;
			double monthly = offer.PriceInUsd / (double)months;
			string amount = ((monthly == Math.Floor(monthly)) ? $"{monthly:0}" : monthly.ToString("0.00", CultureInfo.InvariantCulture));
			return $"Plans start at ${amount} a month{((months > 1) ? ((months == 12) ? ", billed yearly" : $", billed every {months} months") : "")}.";
		}

		/// <summary>
		/// A missing or empty activation id, a null response, or any exception gives null.
		/// </summary>
		public static async Task<string> TryBuyUrlAsync(ICliAccountService service, Guid? activationId, string fingerPrint)
		{
			if (service == null || !activationId.HasValue || activationId.GetValueOrDefault() == Guid.Empty)
			{
				return null;
			}
			try
			{
				return (await service.CreateCliBuyCodeAsync(activationId.Value, fingerPrint))?.Url;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
