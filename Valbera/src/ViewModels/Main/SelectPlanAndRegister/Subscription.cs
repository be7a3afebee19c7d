/*
 * Plain data holder for one purchasable plan: its name, price in USD, limits on file types, skills
 * and devices, recurring credit amounts, and the license API product it is built from.
 */
using Valbera.License.Client;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister
{
    public class Subscription
    {
        public string Name { get; set; } = null!;
        public double PriceInUsd { get; set; }
        public bool Unlimited { get; set; }
        public string PurchaseUrl { get; set; } = null!;
        public int FileTypes { get; set; }
        public int Skills { get; set; }
        public int Devices { get; set; }
        public int CreditCurrencyId { get; set; }
        public int RecurringJobCredits { get; set; }
        public int RecurringConsumptionCredits { get; set; }
        public ApiGetProductsResponse.Product Product { get; set; } = null!;
    }
}
