/*
 * Lists the products on offer, each with its credit grants and currency id, unlimited-use flag and
 * credit limit, allowed features, USD price, purchase URL and counts of file types, skills and
 * devices.
 */
using System;
using System.Collections.Generic;

namespace Valbera.License.Client
{
    public class ApiGetProductsResponse
    {
        public List<Product> Products { get; set; }

        public class Product
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Key { get; set; }
            public int RecurringCredits { get; set; }
            public int Credits { get; set; }
            public int CreditCurrencyId { get; set; }
            public bool Unlimited { get; set; }
            public int UnlimitedSkillJobCreditLimit { get; set; }
            public bool AllowBatchProcessing { get; set; }
            public bool AllowConcierge { get; set; }
            public bool AllowCli { get; set; }
            public bool AllowCommercialUse { get; set; }
            public double PriceInUsd { get; set; }
            public string PurchaseUrl { get; set; }
            /// <summary>
            /// Nullable, so a product may come without a validity length in months.
            /// </summary>
            public int? ProductValidForMonths { get; set; }
            public int FileTypes { get; set; }
            public int Skills { get; set; }
            public int Devices { get; set; }
        }
    }
}
