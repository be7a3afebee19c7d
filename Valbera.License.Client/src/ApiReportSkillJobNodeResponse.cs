/*
 * Reply to a node report: a credit total and its currency id.
 */
namespace Valbera.License.Client
{
    public class ApiReportSkillJobNodeResponse
    {
        public int TotalCredits { get; set; }
        public int CreditCurrencyId { get; set; }
    }
}
