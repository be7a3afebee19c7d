/*
 * Declares the asynchronous calls that request a CLI login and create a buy code for an
 * activation.
 */
using System;
using System.Threading.Tasks;

namespace Valbera.License.Client
{
    public interface ICliAccountService
    {
        Task<string> RequestCliLoginAsync(Guid activationId, string fingerPrint, string email);
        Task<CliBuyCode> CreateCliBuyCodeAsync(Guid activationId, string fingerPrint);
    }
}
