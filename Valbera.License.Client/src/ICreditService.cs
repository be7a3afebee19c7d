using System.Threading;
using System.Threading.Tasks;

namespace Valbera.License.Client
{
    /// <summary>
    /// Metering contract: each job leaf is created once, then reported once with the same
    /// activation and session ids plus the nodeId that creation returned. Cost and balance come
    /// only from the report, and Balance is nullable, so callers must cope with its absence.
    /// GetSolutionCostAsync only quotes a cost.
    /// </summary>
    public interface ICreditService
    {
        /// <summary>
        ///     Begin a skill leaf for metering. Returns the nodeId the caller holds onto and later echoes
        ///     into <see cref="ReportSkillJobNodeAsync" /> when the leaf reaches a terminal state.
        /// </summary>
        Task<int> CreateSkillJobNodeAsync(System.Guid activationId, System.Guid sessionId, int index, int depth,
            string path,
            string skillId, string pluginId, string solutionId, string pluginVersion, string fromFileType,
            string toFileType, int fileCount, double fileSizeInMb, long? units, double multiplier,
            string clientName, string clientVersion, string clientKey, string command, bool debug,
            CancellationToken ct);

        /// <summary>
        ///     Report the terminal state of a leaf. Returns the cost and the new balance.
        /// </summary>
        Task<(int Cost, int? Balance)> ReportSkillJobNodeAsync(System.Guid activationId, System.Guid sessionId, int nodeId, int state,
            string toFileTypes, string failedMessage, string failedFile, long? duration,
            CancellationToken ct);

        /// <summary>
        ///     Dry-run rating for a solution. See <see cref="ApiGetSolutionCostRequest" />.
        /// </summary>
        Task<ApiGetSolutionCostResponse> GetSolutionCostAsync(ApiGetSolutionCostRequest body, CancellationToken ct);
    }
}
