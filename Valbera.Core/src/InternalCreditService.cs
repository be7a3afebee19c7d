/*
 * Adapts a licence service to ICreditService: the constructor casts it to the credit interface
 * once and keeps it, and each of the three methods passes its arguments straight to that instance
 * and returns its task unchanged.
 */
using Valbera.License.Client;

namespace Valbera.Core;

/// <summary>
/// The credit service the background executor uses: it meters and rates through the licence
/// service the host was set up with, like a foreground run.
/// </summary>
public class InternalCreditService : ICreditService
{
	private readonly ICreditService _inner;

	public InternalCreditService(ILicenseService licenseService)
	{
		// A null service also fails this cast, so null raises this ArgumentException rather than a
		// null-reference error on a later call; because the check runs once at construction, every
		// call finds a credit service in place.
		_inner = licenseService as ICreditService
			?? throw new ArgumentException("The licence service does not meter credits.", nameof(licenseService));
	}

	/// <summary>
	/// No argument is checked or changed here, and the cancellation token is passed along as given.
	/// </summary>
	public Task<int> CreateSkillJobNodeAsync(Guid activationId, Guid sessionId, int index, int depth, string path,
		string skillId, string pluginId, string solutionId, string pluginVersion, string fromFileType,
		string toFileType, int fileCount, double fileSizeInMb, long? units, double multiplier,
		string clientName, string clientVersion, string clientKey, string command, bool debug,
		CancellationToken ct)
		=> _inner.CreateSkillJobNodeAsync(activationId, sessionId, index, depth, path, skillId, pluginId, solutionId,
			pluginVersion, fromFileType, toFileType, fileCount, fileSizeInMb, units, multiplier, clientName,
			clientVersion, clientKey, command, debug, ct);

	public Task<(int Cost, int? Balance)> ReportSkillJobNodeAsync(Guid activationId, Guid sessionId, int nodeId, int state,
		string toFileTypes, string failedMessage, string failedFile, long? duration, CancellationToken ct)
		=> _inner.ReportSkillJobNodeAsync(activationId, sessionId, nodeId, state, toFileTypes, failedMessage, failedFile, duration, ct);

	public Task<ApiGetSolutionCostResponse> GetSolutionCostAsync(ApiGetSolutionCostRequest body, CancellationToken ct)
		=> _inner.GetSolutionCostAsync(body, ct);
}
