/*
 * Registration request whose Hash covers only Email and RequestId, leaving Profession and
 * ClientKey outside it. UpdateHash fills Hash and IsValid checks it from the same two fields in
 * the same order, so both lists must change together.
 */
using System;
using Valbera.Integration.Utils;

namespace Valbera.License.Client
{
    public class ApiCreateRegistrationRequest : ISignedRequest
    {
        public Guid RequestId { get; set; }
        public string Email { get; set; }
        public string Hash { get; set; }
        public string Profession { get; set; }
        public string ClientKey { get; set; }

        public void UpdateHash(string secret)
        {
            this.Hash = CryptUtils.HashForInput(new object[] { this.Email, this.RequestId }, secret);
        }

        internal bool IsValid(string secret)
        {
            return CryptUtils.ValidateInput(new object[] { this.Email, this.RequestId }, secret, this.Hash);
        }
    }
}
