/*
 * Lets a request carry a hash of its RequestId keyed by a shared secret; LicenseService's Post
 * sets it before sending.
 */
using Valbera.Integration.Utils;

namespace Valbera.License.Client;

public interface ISignedRequest
{
    Guid RequestId { get; set; }
    string Hash { get; set; }

    public void UpdateHash(string secret)
        => Hash = CryptUtils.HashForInput([RequestId], secret);

    internal bool IsValid(string secret)
        => CryptUtils.ValidateInput([RequestId], secret, Hash);
}
