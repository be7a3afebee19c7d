/*
 * One job's outcome: its order, state, output files and, on failure, the message, file and
 * exception.
 */
using Valbera.Integration.Cloud;

namespace Valbera.Integration;

public interface IJobResult
{
    int Order { get; set; }
    JobStates State { get; set; }
    public List<JobResultFile> OutputFiles { get; set; }
    string? FailedMessage { get; set; }
    string? FailedFile { get; set; }
    Exception? Exception { get; set; }
}
