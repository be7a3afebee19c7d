/*
 * Holds one credit amount with its currency id, returned in balance arrays.
 */
namespace Valbera.License.Client;

public class CurrencyBalance
{
    public int Credits { get; set; }
    public int CreditCurrencyId { get; set; }
}
