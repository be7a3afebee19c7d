/*
 * Answer to a verify request: the customer's name and email, referral key, anonymous and test
 * flags, the current product with its dates and feature flags, and the CLI allowance, on top of
 * the ActivationId and RequestId from ApiResponse.
 */
using System;

namespace Valbera.License.Client
{
    public class ApiVerifyResponse : ApiResponse
    {
        public string CustomerName { get; set; }
        public string Email { get; set; }
        public string ReferralKey { get; set; }
        public bool IsAnonymous { get; set; }
        public bool IsTest { get; set; }

        public Product CurrentProduct { get; set; }
        public ApiCliAllowance CliAllowance { get; set; }

        public class Product
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Key { get; set; }
            /// <summary>
            /// Nullable, so either date may be missing from the reply.
            /// </summary>
            public DateTime? Expires { get; set; }
            public DateTime? Renews { get; set; }
            public bool Unlimited { get; set; }
            public bool Perpetual { get; set; }
            public int UnlimitedSkillJobCreditLimit { get; set; }
            public bool AllowBatchProcessing { get; set; }
            public bool AllowConcierge { get; set; }
            public bool AllowCli { get; set; }
            public bool AllowCommercialUse { get; set; }
            public bool Deprecated { get; set; }

        }
    }
}
