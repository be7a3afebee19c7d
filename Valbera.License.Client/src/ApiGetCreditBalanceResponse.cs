/*
 * Credit balance reply: a Credits count and an array of CurrencyBalance entries.
 */
namespace Valbera.License.Client
{
    public class ApiGetCreditBalanceResponse
    {
        public int Credits { get; set; }
        public CurrencyBalance[] Balances { get; set; }
    }
}
