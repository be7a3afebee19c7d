/*
 * Cost quote for running a solution: the Unlimited flag with a per-node credit limit, an array of
 * CurrencyCost entries, one per credit currency, and the free-tier CLI trial fields.
 */
namespace Valbera.License.Client
{
    public class ApiGetSolutionCostResponse
    {
        public bool Unlimited { get; set; }

        public int UnlimitedNodeCreditLimit { get; set; }

        public CurrencyCost[] CurrencyCosts { get; set; }

        /// <summary>
        /// Read-only and computed from Unlimited, so the two can never disagree.
        /// </summary>
        public bool HasSubscription => this.Unlimited;

        /// <summary>
        /// True when the free-tier CLI allowance covers this request.
        /// </summary>
        public bool CoveredByCliTrial { get; set; }

        /// <summary>
        /// Free-tier CLI allowance for this ActivationId.
        /// </summary>
        public ApiCliAllowance CliAllowance { get; set; }

        public class CurrencyCost
        {
            public bool IsEstimate { get; set; }
            public int MinCredits { get; set; }
            public int MaxCredits { get; set; }
            public int MinCreditsPerJob { get; set; }
            public int MaxCreditsPerNode { get; set; }
            public int CreditBalance { get; set; }
            public int CreditCurrencyId { get; set; }
            public double CreditValueInUsd { get; set; }
            public string DescriptionMarkdown { get; set; }
            public int UnitType { get; set; }
            public string UnitPlural { get; set; }
            public string UnitSingular { get; set; }
            public double UnitFactor { get; set; }
            public bool PricedAfter { get; set; }
            public bool RequireSubscription { get; set; }
            /// <summary>
            /// Nullable, so an entry may carry no unit count.
            /// </summary>
            public long? Units { get; set; }
            /// <summary>
            /// Defaults to 1, so an entry whose JSON omits Multiplier still holds 1 rather than 0.
            /// </summary>
            public double Multiplier { get; set; } = 1;
        }
    }
}
