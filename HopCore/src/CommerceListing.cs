/*
 * Turns raw text fields into an immutable product listing, checking each one, and derives revenue
 * and gross profit for all units in stock.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hop.Core;

public sealed record CommerceListing(string Sku, string Currency, decimal UnitPrice, decimal UnitCost, int Stock)
{
    public decimal InventoryRevenue => UnitPrice * Stock;
    /// <summary>
    /// Goes negative when cost exceeds price, e.g. price 10, cost 12, stock 5 gives -10.
    /// </summary>
    public decimal InventoryGrossProfit => (UnitPrice - UnitCost) * Stock;

    public static CommerceListing Parse(string sku, string currency, string price, string cost, string stock, CultureInfo culture)
    {
        var code = currency.Trim().ToUpperInvariant();
        // Any failed check throws one combined exception; stock uses NumberStyles.None, so "1,000"
        // or "+5" is rejected.
        if (sku.Trim().Length is < 1 or > 120 || code.Length != 3 || !code.All(char.IsAsciiLetterUpper)
            || !decimal.TryParse(price, NumberStyles.Number, culture, out var unitPrice) || unitPrice < 0 || unitPrice > 1_000_000_000
            || !decimal.TryParse(cost, NumberStyles.Number, culture, out var unitCost) || unitCost < 0 || unitCost > 1_000_000_000
            || !int.TryParse(stock, NumberStyles.None, culture, out var units) || units < 0 || units > 1_000_000)
            throw new ArgumentException("Invalid SKU, currency, unit price, unit cost, or stock.");
        // The trimmed SKU is stored, matching the length that was checked.
        return new(sku.Trim(), code, unitPrice, unitCost, units);
    }
}
